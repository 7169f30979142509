// Stand-in for ArchiveTools.Shared (the maker's library): resampling, widening and levelling a raster, written from DiskScan's calls.
namespace ArchiveTools.Shared.Processing.Imaging;

public sealed partial class Raster
{
    /// <summary>Shrinks the raster in place so its longer side is at most <paramref name="longest"/> pixels, each new pixel the average of the area it covers.</summary>
    public void ShrinkToFit(int longest)
    {
        int most = Math.Max(Width, Height);
        if (most <= longest) return;
        double scale = (double)longest / most;
        int width = Math.Max(1, (int)Math.Round(Width * scale)), height = Math.Max(1, (int)Math.Round(Height * scale));
        var across = Shrink(Pixels, Width, Height, width, true);
        Pixels = Shrink(across, width, Height, height, false);
        (DpiX, DpiY) = (DpiX * width / Width, DpiY * height / Height);
        (Width, Height) = (width, height);
    }

    /// <summary>One direction of the area average: each of the <paramref name="to"/> new columns (or rows) weighs the old ones by how much of each it covers.</summary>
    byte[] Shrink(byte[] source, int width, int height, int to, bool alongX)
    {
        int from = alongX ? width : height, lines = alongX ? height : width, c = Channels;
        int newWidth = alongX ? to : width;
        var result = new byte[(alongX ? to * height : width * to) * c];
        double step = (double)from / to;
        Parallel.For(0, lines, line =>
        {
            var sum = new double[c];
            for (int n = 0; n < to; n++)
            {
                double start = n * step, end = start + step;
                Array.Clear(sum);
                for (int k = (int)start; k < Math.Min(from, (int)Math.Ceiling(end)); k++)
                {
                    double weight = Math.Min(end, k + 1) - Math.Max(start, k);
                    int at = (alongX ? line * width + k : k * width + line) * c;
                    for (int j = 0; j < c; j++) sum[j] += source[at + j] * weight;
                }
                int put = (alongX ? line * newWidth + n : n * newWidth + line) * c;
                for (int j = 0; j < c; j++) result[put + j] = (byte)Math.Clamp(Math.Round(sum[j] / step), 0, 255);
            }
        });
        return result;
    }

    /// <summary>Widens a grey raster to three channels in place; a colour one is left as it is.</summary>
    public void ToColour()
    {
        if (Channels == 3) return;
        var wide = new byte[Pixels.Length * 3];
        for (int i = 0; i < Pixels.Length; i++)
            wide[i * 3] = wide[i * 3 + 1] = wide[i * 3 + 2] = Pixels[i];
        (Pixels, Channels) = (wide, 3);
    }

    /// <summary>Applies levels in place: black and white points in percent, and the gamma (above 1 lightens the middle).</summary>
    public void Level(double blackPct, double whitePct, double gamma)
    {
        var curve = new byte[256];
        for (int v = 0; v < 256; v++) curve[v] = PictureLevels.Apply(v, blackPct, whitePct, gamma);
        for (int i = 0; i < Pixels.Length; i++) Pixels[i] = curve[Pixels[i]];
    }
}
