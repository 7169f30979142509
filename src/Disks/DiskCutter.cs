using System.Text.Json;
using ArchiveTools.Shared.Scanning;

namespace DiskScan.Disks;

/// <summary>
/// Cuts frames out of their scans, turned upright, at the scan's resolution: a cut's pixel is
/// the one <see cref="CutMapping"/> maps there, the frame (and its quarter turns) in the middle
/// with the margin round it.
/// </summary>
public static class DiskCutter
{
    /// <summary>The version of the cuts kept, raised when the cutting changes.</summary>
    internal const int CutVersion = 1;

    /// <summary>Gaps in a disk's outline against the glass this wide are closed.</summary>
    private const double CloseMm = 1;

    /// <summary>Less of the frame than this standing off the glass, and the frame itself is cut.</summary>
    private const double LeastShare = 0.3;

    private static readonly Stored<CutOut> Cuts = TempStore.Cut("cut", CutVersion);
    private static readonly Stored<CutOut> Framed = TempStore.Cut("framed", CutVersion);

    /// <summary>
    /// A frame cut out with the ground round the disk made clear, unless the frame keeps its
    /// background. Where the disk cannot be told from the ground, the frame itself is cut.
    /// </summary>
    public static CutOut Cut(string path, string? glass, ScanArea? area, DiskFrame frame, double margin = 0)
        => frame.KeepBackground
            ? AsFramed(path, glass, area, frame, margin)
            : ScanMemory.Remember(Key("cut", path, glass, area, frame, margin),
                () => CutFresh(path, glass, area, frame.Copy(), margin), c => c.Pixels.Length, path, Cuts);

    /// <summary>A frame cut out just as it lies, ground and all; beyond the scan's edge, the empty glass's colour.</summary>
    public static CutOut AsFramed(string path, string? glass, ScanArea? area, DiskFrame frame, double margin = 0)
        => ScanMemory.Remember(Key("framed", path, glass, area, frame, margin), () =>
        {
            var (colour, _, width, height, dpi) = Sample(path, DiskFinder.Measure(path, glass, area), frame, margin, null);
            var alpha = new byte[width * height];
            Array.Fill(alpha, (byte)255);
            return Join(colour, alpha, width, height, dpi);
        }, c => c.Pixels.Length, path, Framed);

    private static string Key(string kind, string path, string? glass, ScanArea? area, DiskFrame frame, double margin)
        => $"{kind}|{ScanMemory.Stamp(path)}|{ScanMemory.Stamp(glass)}|{area}|{JsonSerializer.Serialize(frame)}|{margin:R}";

    private static CutOut CutFresh(string path, string? glass, ScanArea? area, DiskFrame frame, double margin)
    {
        var ground = DiskFinder.Measure(path, glass, area);
        var (colour, grey, width, height, dpi) = Sample(path, ground, frame, margin, null);
        var perMm = dpi / 25.4;
        // The difference is smoothed to the finder's resolution, where the ground was measured,
        // so the scan's grain does not stand out of it.
        var smooth = Smoothed(grey, width, height, Math.Max(1, (int)Math.Round(dpi / DiskFinder.FindDpi / 2)));
        var mask = DiskFinder.Close(Array.ConvertAll(smooth, d => d >= ground.Grow), width, height,
            Math.Max(1, (int)Math.Round(CloseMm * perMm)));
        DiskFinder.FillHoles(mask, width, height);
        // Only pieces reaching into the frame itself are the disk: another's corner in the margin is not.
        var room = (int)Math.Round(margin * perMm);
        bool InFrame(int i) => i % width >= room && i % width < width - room && i / width >= room && i / width < height - room;
        var kept = new bool[mask.Length];
        foreach (var piece in DiskFinder.Pieces(mask, width, height, DiskFinder.SmallestMm2 * perMm * perMm).Where(p => p.Any(InFrame)))
            foreach (var i in piece) kept[i] = true;
        var inFrame = Enumerable.Range(0, kept.Length).Count(InFrame);
        if (Enumerable.Range(0, kept.Length).Count(i => kept[i] && InFrame(i)) < LeastShare * inFrame)
            for (var i = 0; i < kept.Length; i++) kept[i] = InFrame(i);
        // One pixel of smoothing gives the outline its in-between pixels.
        var alpha = Smoothed(Array.ConvertAll(kept, k => k ? (byte)255 : (byte)0), width, height, 1);
        return Join(colour, alpha, width, height, dpi);
    }

    /// <summary>
    /// A frame with <paramref name="roomMm"/> round it, read off the scan upright: the colours (B, G, R)
    /// and how far each stands off the ground (0 beyond the scan's edge, where the ground's own
    /// colour is given), at <paramref name="dpi"/> (null: the scan's own).
    /// </summary>
    public static (byte[] Colour, byte[] Grey, int Width, int Height, double Dpi) Sample(
        string scan, DiskFinder.Ground ground, DiskFrame frame, double roomMm, double? dpi)
    {
        var full = ScanMemory.Full(scan);
        var at = dpi ?? full.Dpi;
        double perMm = at / 25.4, scanPerMm = full.Dpi / 25.4;
        // As CutMapping has it: an odd number of quarter turns stands the frame on its side.
        var sideways = frame.Turns % 2 == 1;
        var widthMm = (sideways ? frame.Height : frame.Width) + 2 * roomMm;
        var heightMm = (sideways ? frame.Width : frame.Height) + 2 * roomMm;
        int width = Math.Max(1, (int)Math.Round(widthMm * perMm)), height = Math.Max(1, (int)Math.Round(heightMm * perMm));
        var map = frame.Mapping();
        var colour = new byte[width * height * 3];
        var grey = new byte[width * height];
        var pixels = full.Pixels;
        Parallel.For(0, height, y =>
        {
            for (var x = 0; x < width; x++)
            {
                var o = y * width + x;
                var (sx, sy) = map.UprightToScan((x + 0.5) / perMm - widthMm / 2, (y + 0.5) / perMm - heightMm / 2);
                // Bilinear between the four scan pixels about the point, their centres at half pixels.
                double fx = sx * scanPerMm - 0.5, fy = sy * scanPerMm - 0.5;
                if (fx < -0.5 || fy < -0.5 || fx > full.Width - 0.5 || fy > full.Height - 0.5)
                {
                    var under = ground.Glass is { } glass ? DiskFinder.GlassAt(glass, ground.LeftMm + sx, ground.TopMm + sy) : ground.Lid;
                    (colour[o * 3], colour[o * 3 + 1], colour[o * 3 + 2]) = (under.B, under.G, under.R);
                    continue;
                }
                int x0 = Math.Clamp((int)Math.Floor(fx), 0, full.Width - 1), y0 = Math.Clamp((int)Math.Floor(fy), 0, full.Height - 1);
                int x1 = Math.Min(full.Width - 1, x0 + 1), y1 = Math.Min(full.Height - 1, y0 + 1);
                double dx = Math.Clamp(fx - x0, 0, 1), dy = Math.Clamp(fy - y0, 0, 1);
                for (var c = 0; c < 3; c++)
                {
                    double top = pixels[(y0 * full.Width + x0) * 3 + c] * (1 - dx) + pixels[(y0 * full.Width + x1) * 3 + c] * dx;
                    double bottom = pixels[(y1 * full.Width + x0) * 3 + c] * (1 - dx) + pixels[(y1 * full.Width + x1) * 3 + c] * dx;
                    colour[o * 3 + c] = (byte)Math.Round(top * (1 - dy) + bottom * dy);
                }
                grey[o] = DiskFinder.Off(ground, colour, o * 3, sx, sy);
            }
        });
        return (colour, grey, width, height, at);
    }

    /// <summary>Each value the mean of the square of <paramref name="radius"/> about it, as much of it as lies on the picture.</summary>
    public static byte[] Smoothed(byte[] values, int width, int height, int radius)
    {
        var across = new float[values.Length];
        Parallel.For(0, height, y =>
        {
            int row = y * width, sum = 0, count = 0;
            for (var x = -radius; x < width; x++)
            {
                if (x + radius < width) { sum += values[row + x + radius]; count++; }
                if (x - radius - 1 >= 0) { sum -= values[row + x - radius - 1]; count--; }
                if (x >= 0) across[row + x] = (float)sum / count;
            }
        });
        var smoothed = new byte[values.Length];
        Parallel.For(0, width, x =>
        {
            float sum = 0;
            var count = 0;
            for (var y = -radius; y < height; y++)
            {
                if (y + radius < height) { sum += across[(y + radius) * width + x]; count++; }
                if (y - radius - 1 >= 0) { sum -= across[(y - radius - 1) * width + x]; count--; }
                if (y >= 0) smoothed[y * width + x] = (byte)Math.Clamp(Math.Round(sum / count), 0, 255);
            }
        });
        return smoothed;
    }

    /// <summary>Colours (B, G, R) and an alpha put together into a cut.</summary>
    public static CutOut Join(byte[] bgr, byte[] alpha, int width, int height, double dpi)
    {
        var pixels = new byte[width * height * 4];
        for (var i = 0; i < width * height; i++)
        {
            pixels[i * 4] = bgr[i * 3];
            pixels[i * 4 + 1] = bgr[i * 3 + 1];
            pixels[i * 4 + 2] = bgr[i * 3 + 2];
            pixels[i * 4 + 3] = alpha[i];
        }
        return new CutOut(pixels, width, height, dpi);
    }
}
