// Stand-in for ArchiveTools.Shared (the maker's library): laying aligned pieces onto one sheet, written from DiskScan's calls.
using ArchiveTools.Shared.Processing.Imaging;

namespace ArchiveTools.Shared.Processing.Stitching;

/// <summary>The sheet, which of its pixels a piece covers, and where each piece went on it.</summary>
public sealed record Composition(Raster Sheet, bool[] Covered, IReadOnlyDictionary<int, Similarity> Places);

public static class Compositor
{
    /// <summary>Lays every placed piece on a sheet just big enough for them all, its places moved to the sheet's corner;
    /// each sheet pixel is sampled back into the piece (bilinear over its used pixels), later pieces over earlier ones.</summary>
    public static Composition Compose(Alignment alignment, StitchEdges edges, IProgress<(string Msg, double Fraction)>? progress, CancellationToken token)
    {
        var placed = alignment.Places.OrderBy(p => p.Key).ToList();
        if (placed.Count == 0)
            throw new InvalidOperationException("No piece was placed, so there is nothing to lay out.");
        var corners = placed.SelectMany(p => Corners(alignment.Inputs[p.Key].Image, p.Value)).ToList();
        // A corner a rounding error past a whole pixel adds no column.
        double left = Math.Floor(corners.Min(c => c.X) + 1e-6), top = Math.Floor(corners.Min(c => c.Y) + 1e-6);
        int width = Math.Max(1, (int)Math.Ceiling(corners.Max(c => c.X) - 1e-6 - left));
        int height = Math.Max(1, (int)Math.Ceiling(corners.Max(c => c.Y) - 1e-6 - top));
        var first = alignment.Inputs[placed[0].Key].Image;
        int channels = placed.Any(p => alignment.Inputs[p.Key].Image.Channels >= 3) ? 3 : 1;
        var sheet = new byte[width * height * channels];
        var covered = new bool[width * height];
        var places = new Dictionary<int, Similarity>();
        for (int n = 0; n < placed.Count; n++)
        {
            token.ThrowIfCancellationRequested();
            progress?.Report(("Laying out the pieces", (double)n / placed.Count));
            var (key, at) = (placed[n].Key, placed[n].Value with { Tx = placed[n].Value.Tx - left, Ty = placed[n].Value.Ty - top });
            places[key] = at;
            var piece = alignment.Inputs[key];
            var image = piece.Image;
            int w = image.Width, h = image.Height, ch = image.Channels;
            double r = at.Degrees * Math.PI / 180, cos = Math.Cos(r) / at.Scale, sin = Math.Sin(r) / at.Scale;
            var box = Corners(image, at).ToList();
            int y0 = Math.Max(0, (int)Math.Floor(box.Min(c => c.Y))), y1 = Math.Min(height, (int)Math.Ceiling(box.Max(c => c.Y)));
            int x0 = Math.Max(0, (int)Math.Floor(box.Min(c => c.X))), x1 = Math.Min(width, (int)Math.Ceiling(box.Max(c => c.X)));
            Parallel.For(y0, y1, new ParallelOptions { CancellationToken = token }, y =>
            {
                Span<double> sum = stackalloc double[3];
                for (int x = x0; x < x1; x++)
                {
                    // The sheet pixel's centre taken back into the piece.
                    double qx = x + 0.5 - at.Tx, qy = y + 0.5 - at.Ty, px = cos * qx + sin * qy, py = -sin * qx + cos * qy;
                    if (px < 0 || py < 0 || px >= w || py >= h || piece.Unused?[(int)py * w + (int)px] == true)
                        continue;
                    // Bilinear over the used neighbours; a sample within a hair of a pixel is taken from it alone.
                    double gx = px - 0.5, gy = py - 0.5;
                    int sx0 = (int)Math.Floor(gx), sy0 = (int)Math.Floor(gy);
                    double fx = gx - sx0, fy = gy - sy0, weights = 0;
                    if (fx < 1e-6) fx = 0; else if (fx > 1 - 1e-6) { sx0++; fx = 0; }
                    if (fy < 1e-6) fy = 0; else if (fy > 1 - 1e-6) { sy0++; fy = 0; }
                    sum.Clear();
                    for (int k = 0; k < 4; k++)
                    {
                        int sx = sx0 + (k & 1), sy = sy0 + (k >> 1);
                        double weight = ((k & 1) == 0 ? 1 - fx : fx) * ((k >> 1) == 0 ? 1 - fy : fy);
                        if (weight <= 0 || sx < 0 || sy < 0 || sx >= w || sy >= h || piece.Unused?[sy * w + sx] == true)
                            continue;
                        for (int c = 0; c < channels; c++)
                            sum[c] += image.Pixels[(sy * w + sx) * ch + Math.Min(c, ch - 1)] * weight;
                        weights += weight;
                    }
                    if (weights <= 0)
                        continue;
                    int o = y * width + x;
                    for (int c = 0; c < channels; c++)
                        sheet[o * channels + c] = (byte)Math.Clamp(Math.Round(sum[c] / weights), 0, 255);
                    covered[o] = true;
                }
            });
        }
        progress?.Report(("Laying out the pieces", 1));
        return new Composition(new Raster(width, height, channels, sheet, first.DpiX, first.DpiY) { Kind = first.Kind }, covered, places);
    }

    private static IEnumerable<PointD> Corners(Raster image, Similarity at)
        => [at.Apply(0, 0), at.Apply(image.Width, 0), at.Apply(0, image.Height), at.Apply(image.Width, image.Height)];
}
