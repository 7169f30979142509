namespace DiskScan.Disks;

public static partial class SoftEdge
{
    /// <summary>The cut with its edge softened; the cut itself is left as it is.</summary>
    public static CutOut Applied(CutOut cut)
    {
        var alpha = new byte[cut.Width * cut.Height];
        for (var i = 0; i < alpha.Length; i++) alpha[i] = cut.Pixels[i * 4 + 3];
        var factors = Factors(alpha, cut.Width, cut.Height, cut.Dpi);
        var pixels = (byte[])cut.Pixels.Clone();
        for (var i = 0; i < alpha.Length; i++) pixels[i * 4 + 3] = Of(alpha[i], factors[i]);
        return cut with { Pixels = pixels };
    }
}
