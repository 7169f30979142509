// Stand-in for ArchiveTools.Shared (the maker's library): selections made into coverage and filled, written from DiskScan's calls.
using ArchiveTools.Shared.Processing.Imaging;

namespace ArchiveTools.Shared.Processing;

/// <summary>
/// Selection shapes (rings in 0..1 of the picture, filled by the non-zero rule) made into a coverage of 0..1 a pixel: each shape
/// antialiased or not, feathered by its own width (times the scale), then added, taken away or intersected in order.
/// </summary>
public static class RegionCoverage
{
    /// <summary>The selection's coverage (0..1) of every pixel of a width by height picture.</summary>
    public static float[] Everywhere(List<SelectionShape> shapes, int width, int height, double scale)
    {
        var all = new float[width * height];
        var (coverage, x, y, w, h) = Of(shapes, width, height, scale);
        for (int row = 0; row < h; row++)
            Array.Copy(coverage, row * w, all, (y + row) * width + x, w);
        return all;
    }

    /// <summary>The selection's coverage over the rectangle it touches.</summary>
    public static (float[] Coverage, int X, int Y, int Width, int Height) Of(List<SelectionShape> shapes, int width, int height, double scale)
    {
        // Only added shapes can cover anything; the rectangle is theirs, widened by their feather.
        double left = double.MaxValue, top = double.MaxValue, right = double.MinValue, bottom = double.MinValue;
        foreach (var shape in shapes.Where(s => s.Op == SelectionOp.Add))
        {
            double reach = Reach(shape, scale) + 1;
            foreach (var p in shape.Rings.SelectMany(r => r))
            {
                left = Math.Min(left, p.X * width - reach);
                right = Math.Max(right, p.X * width + reach);
                top = Math.Min(top, p.Y * height - reach);
                bottom = Math.Max(bottom, p.Y * height + reach);
            }
        }
        int x0 = (int)Math.Max(0, Math.Floor(left)), y0 = (int)Math.Max(0, Math.Floor(top));
        int x1 = (int)Math.Min(width, Math.Ceiling(right)), y1 = (int)Math.Min(height, Math.Ceiling(bottom));
        if (x1 <= x0 || y1 <= y0)
            return ([], 0, 0, 0, 0);
        int w = x1 - x0, h = y1 - y0;
        var coverage = new float[w * h];
        foreach (var shape in shapes)
        {
            var own = Filled(shape.Rings, width, height, x0, y0, w, h, shape.Antialias);
            Feathered(own, w, h, Reach(shape, scale) / 3);
            for (int i = 0; i < coverage.Length; i++)
                coverage[i] = shape.Op switch
                {
                    SelectionOp.Add => Math.Max(coverage[i], own[i]),
                    SelectionOp.Subtract => Math.Min(coverage[i], 1 - own[i]),
                    _ => Math.Min(coverage[i], own[i]),
                };
        }
        return (coverage, x0, y0, w, h);
    }

    /// <summary>How far a shape's feather reaches past its edge, in pixels: three box blurs of radius half the feather.</summary>
    private static double Reach(SelectionShape shape, double scale) => shape.Feather * scale >= 1 ? 3 * Math.Round(shape.Feather * scale / 2) : 0;

    /// <summary>
    /// The rings filled into the rectangle (x0, y0, w, h) of the picture: each edge adds the exact area it bounds to the cells it
    /// crosses, and a sum along each row gives the winding; any winding covers. Not antialiased, a pixel is in or out at half.
    /// </summary>
    private static float[] Filled(IReadOnlyList<IReadOnlyList<NormPoint>> rings, int width, int height, int x0, int y0, int w, int h, bool antialias)
    {
        int row = w + 2;
        var sums = new float[row * h];
        foreach (var ring in rings)
            for (int i = 0; i < ring.Count; i++)
            {
                var (a, b) = (ring[i], ring[(i + 1) % ring.Count]);
                double ax = a.X * width - x0, ay = a.Y * height - y0, bx = b.X * width - x0, by = b.Y * height - y0;
                // Left of the rectangle only the winding counts, right of it nothing: the edge is cut where it leaves it, and held inside.
                double t1 = ax * bx < 0 ? -ax / (bx - ax) : 1, t2 = (ax - w) * (bx - w) < 0 ? (w - ax) / (bx - ax) : 1;
                Span<double> cuts = [0, Math.Min(t1, t2), Math.Max(t1, t2), 1];
                for (int c = 0; c < 3; c++)
                    Edge(sums, row, h, Math.Clamp(ax + (bx - ax) * cuts[c], 0, w), ay + (by - ay) * cuts[c],
                        Math.Clamp(ax + (bx - ax) * cuts[c + 1], 0, w), ay + (by - ay) * cuts[c + 1]);
            }
        var filled = new float[w * h];
        for (int y = 0; y < h; y++)
        {
            double sum = 0;
            for (int x = 0; x < w; x++)
            {
                sum += sums[y * row + x];
                double cover = Math.Min(1, Math.Abs(sum));
                filled[y * w + x] = antialias ? cover < 1.0 / 512 ? 0 : (float)cover : cover >= 0.5 ? 1 : 0;
            }
        }
        return filled;
    }

    /// <summary>Adds one edge's signed area to the cells of each row it crosses (and the rest of its winding to the next cell).</summary>
    private static void Edge(float[] sums, int row, int h, double ax, double ay, double bx, double by)
    {
        if (ay == by)
            return;
        double dir = 1;
        if (ay > by)
            (ax, ay, bx, by, dir) = (bx, by, ax, ay, -1);
        double slope = (bx - ax) / (by - ay), x = ax + Math.Max(0, -ay) * slope;
        for (int y = Math.Max(0, (int)ay); y < Math.Min(h, (int)Math.Ceiling(by)); y++)
        {
            double dy = Math.Min(y + 1, by) - Math.Max(y, ay), next = x + slope * dy, d = dy * dir;
            double left = Math.Min(x, next), right = Math.Max(x, next);
            int l = (int)left, r = (int)Math.Ceiling(right), at = y * row;
            if (r <= l + 1)
            {
                // Within one cell: the part right of the edge's middle is this cell's, the rest carries on.
                double middle = (x + next) / 2 - l;
                sums[at + l] += (float)(d * (1 - middle));
                sums[at + l + 1] += (float)(d * middle);
            }
            else
            {
                double s = 1 / (right - left), lf = left - l, first = 0.5 * s * (1 - lf) * (1 - lf), rf = right - r + 1, last = 0.5 * s * rf * rf;
                sums[at + l] += (float)(d * first);
                double done = first;
                for (int c = l + 1; c < r - 1; c++)
                {
                    double upTo = c == l + 1 ? s * (1.5 - lf) : done + s;
                    sums[at + c] += (float)(d * (upTo - done));
                    done = upTo;
                }
                sums[at + r - 1] += (float)(d * (1 - done - last));
                sums[at + r] += (float)(d * last);
            }
            x = next;
        }
    }

    /// <summary>Three box blurs of the given radius across and down (edges held), near enough a Gaussian.</summary>
    private static void Feathered(float[] values, int w, int h, double radius)
    {
        int r = (int)Math.Round(radius);
        if (r < 1)
            return;
        var line = new float[w];
        var copy = new float[values.Length];
        var sums = new double[w];
        for (int pass = 0; pass < 3; pass++)
        {
            for (int y = 0; y < h; y++)
            {
                Array.Copy(values, y * w, line, 0, w);
                double sum = 0;
                for (int i = -r; i <= r; i++)
                    sum += line[Math.Clamp(i, 0, w - 1)];
                for (int x = 0; x < w; x++)
                {
                    values[y * w + x] = (float)(sum / (2 * r + 1));
                    sum += line[Math.Min(w - 1, x + r + 1)] - line[Math.Max(0, x - r)];
                }
            }
            // Down the columns a row at a time, a running sum for each column.
            Array.Copy(values, copy, values.Length);
            Array.Clear(sums);
            for (int i = -r; i <= r; i++)
                for (int x = 0; x < w; x++)
                    sums[x] += copy[Math.Clamp(i, 0, h - 1) * w + x];
            for (int y = 0; y < h; y++)
            {
                int add = Math.Min(h - 1, y + r + 1) * w, take = Math.Max(0, y - r) * w;
                for (int x = 0; x < w; x++)
                {
                    values[y * w + x] = (float)(sums[x] / (2 * r + 1));
                    sums[x] += copy[add + x] - copy[take + x];
                }
            }
        }
    }

    /// <summary>Fills three-channel pixels through a coverage at the opacity; the rectangle changed. Given the alpha, a clearing fill
    /// takes it away and any other raises it (what it lays shows); a snap keeps the colours among its own.
    /// The levelled and grounded flags are not used: DiskScan passes false, and no levels or ground are given to apply.</summary>
    public static (int X, int Y, int Width, int Height) Lay(byte[] pixels, int stride, (float[] Coverage, int X, int Y, int Width, int Height) coverage,
        Bgr colour, double opacity, bool levelled, bool grounded, ColourSnap? snap, byte[]? alpha, bool clearing)
    {
        var keep = LiveStroke.Keeper(snap);
        int width = stride / 3;
        for (int y = 0; y < coverage.Height; y++)
            for (int x = 0; x < coverage.Width; x++)
            {
                double a = coverage.Coverage[y * coverage.Width + x] * Math.Clamp(opacity, 0, 1);
                if (a <= 0)
                    continue;
                int px = coverage.X + x, py = coverage.Y + y;
                LiveStroke.Blend(pixels, pixels, py * stride + px * 3, alpha, alpha, py * width + px, colour, a, clearing, keep);
            }
        return (coverage.X, coverage.Y, coverage.Width, coverage.Height);
    }
}
