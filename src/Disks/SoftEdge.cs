namespace DiskScan.Disks;

/// <summary>
/// A cut's edge softened: opacity fades over the last fraction of a millimetre before the
/// clear ground, so an outline does not stand jagged. The picture's own border is no edge.
/// The cut itself is softened in SoftEdge.Cut.cs.
/// </summary>
public static partial class SoftEdge
{
    /// <summary>How far in from the clear ground the fade reaches.</summary>
    private const double FadeMm = 0.2;

    /// <summary>
    /// For each pixel, how much of its opacity it keeps (255 all of it): nothing on the clear
    /// ground, rising with the distance from it to all beyond <see cref="FadeMm"/> (at least a pixel).
    /// </summary>
    public static byte[] Factors(byte[] alpha, int width, int height, double dpi)
    {
        var distance = DiskFinder.Distances(Array.ConvertAll(alpha, a => a == 0), width, height);
        var fade = Math.Max(1, FadeMm * dpi / 25.4) + 1;
        return Array.ConvertAll(distance, d => (byte)Math.Round(255 * Math.Min(1, Math.Sqrt(d) / fade)));
    }

    /// <summary>An opacity with its factor taken.</summary>
    public static byte Of(byte alpha, byte factor) => (byte)((alpha * factor + 127) / 255);
}
