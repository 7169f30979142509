// Stand-in for ArchiveTools.Shared (the maker's library): painting a stroke as it is drawn, written from DiskScan's calls.
using ArchiveTools.Shared.Processing.Imaging;

namespace ArchiveTools.Shared.Processing;

/// <summary>A brush, eraser, clone or heal stroke painted into BGR pixels (and alpha) as the pointer moves.</summary>
public sealed class LiveStroke
{
    /// <summary>A stroke begun on the pixels; <paramref name="before"/> holds them as they were. The clone offset is in 0..1 of the picture.</summary>
    public static LiveStroke Of(RetouchTool tool, RetouchPen pen, byte[] pixels, byte[] before, int width, int height, int stride, Bgr colour,
        (double X, double Y)? cloneOffset, bool levelled, bool grounded, (byte[] Alpha, byte[] Before)? clearing, ColourSnap? snap,
        float[]? within, (byte[] Alpha, byte[] Before)? alpha)
        => throw new NotImplementedException("issue 5");

    /// <summary>Paints from one pixel position to the next; the rectangle changed.</summary>
    public (int X, int Y, int Width, int Height) Add((double X, double Y) from, (double X, double Y) to) => throw new NotImplementedException("issue 5");

    /// <summary>Heals the whole stroke once it is drawn; the rectangle changed.</summary>
    public (int X, int Y, int Width, int Height) Heal() => throw new NotImplementedException("issue 5");

    /// <summary>Paints a recorded stroke again through its pixel points, showing each change.</summary>
    public static void Replay(RetouchStroke stroke, List<(double X, double Y)> points, (double X, double Y)? offset, double dpi, Bgr colour,
        byte[] pixels, byte[] before, int width, int height, int stride, bool levelled, bool grounded,
        Action<(int X, int Y, int Width, int Height)> show, (byte[] Alpha, byte[] Before) alpha, ColourSnap? snap, float[]? within)
        => throw new NotImplementedException("issue 5");

    /// <summary>The end of a line from <paramref name="from"/> towards <paramref name="to"/>, turned to the nearest multiple of <paramref name="degrees"/>, its length kept.</summary>
    public static (double X, double Y) Snapped((double X, double Y) from, (double X, double Y) to, double degrees)
    {
        double dx = to.X - from.X, dy = to.Y - from.Y, length = Math.Sqrt(dx * dx + dy * dy);
        double step = degrees * Math.PI / 180, angle = Math.Round(Math.Atan2(dy, dx) / step) * step;
        return (from.X + length * Math.Cos(angle), from.Y + length * Math.Sin(angle));
    }
}
