// Stand-in for ArchiveTools.Shared (the maker's library): painting a stroke as it is drawn, written from DiskScan's calls.
using ArchiveTools.Shared.Processing.Imaging;

namespace ArchiveTools.Shared.Processing;

/// <summary>
/// A brush, eraser, clone or heal stroke painted into BGR pixels (and alpha) as the pointer moves. Each pixel keeps the most
/// coverage the stroke gave it and is worked out again from <c>before</c>, so a stroke crossing itself does not build up.
/// The levelled and grounded flags are not used: DiskScan passes false, and no levels or ground are given to apply.
/// </summary>
public sealed class LiveStroke
{
    private readonly RetouchTool _tool;
    private readonly double _radius, _hardness, _opacity;
    private readonly byte[] _pixels, _before;
    private readonly int _width, _height, _stride;
    private readonly Bgr _colour;
    private readonly (int X, int Y)? _offset;
    private readonly byte[]? _alpha, _alphaBefore;
    private readonly bool _clearing;
    private readonly Func<Bgr, Bgr>? _keep;
    private readonly float[]? _within;
    private readonly byte[] _cover;
    private (int X0, int Y0, int X1, int Y1)? _touched;

    private LiveStroke(RetouchTool tool, double size, double hardness, double opacity, byte[] pixels, byte[] before, int width, int height,
        int stride, Bgr colour, (double X, double Y)? offset, (byte[] Alpha, byte[] Before)? alpha, bool clearing, ColourSnap? snap, float[]? within)
    {
        (_tool, _radius, _hardness, _opacity) = (tool, Math.Max(0.5, size / 2), Math.Clamp(hardness, 0, 1), Math.Clamp(opacity, 0, 1));
        (_pixels, _before, _width, _height, _stride, _colour, _within) = (pixels, before, width, height, stride, colour, within);
        _offset = offset is { } o ? ((int)Math.Round(o.X * width), (int)Math.Round(o.Y * height)) : null;
        (_alpha, _alphaBefore, _clearing) = (alpha?.Alpha, alpha?.Before, clearing);
        _keep = Keeper(snap);
        _cover = new byte[width * height];
    }

    /// <summary>A stroke begun on the pixels; <paramref name="before"/> holds them as they were. The clone offset is in 0..1 of the picture.
    /// Given <paramref name="clearing"/> the stroke takes alpha away; given <paramref name="alpha"/> it makes what it paints show.</summary>
    public static LiveStroke Of(RetouchTool tool, RetouchPen pen, byte[] pixels, byte[] before, int width, int height, int stride, Bgr colour,
        (double X, double Y)? cloneOffset, bool levelled, bool grounded, (byte[] Alpha, byte[] Before)? clearing, ColourSnap? snap,
        float[]? within, (byte[] Alpha, byte[] Before)? alpha)
        => new(tool, pen.Size, pen.Hardness, pen.Opacity, pixels, before, width, height, stride, colour, cloneOffset,
            clearing ?? alpha, clearing is not null, snap, within);

    /// <summary>Paints from one pixel position to the next; the rectangle changed.</summary>
    public (int X, int Y, int Width, int Height) Add((double X, double Y) from, (double X, double Y) to)
    {
        double r = _radius, dx = to.X - from.X, dy = to.Y - from.Y, length2 = dx * dx + dy * dy;
        int x0 = Math.Max(0, (int)Math.Floor(Math.Min(from.X, to.X) - r - 1)), x1 = Math.Min(_width, (int)Math.Ceiling(Math.Max(from.X, to.X) + r + 1));
        int y0 = Math.Max(0, (int)Math.Floor(Math.Min(from.Y, to.Y) - r - 1)), y1 = Math.Min(_height, (int)Math.Ceiling(Math.Max(from.Y, to.Y) + r + 1));
        if (x1 <= x0 || y1 <= y0)
            return (0, 0, 0, 0);
        for (int y = y0; y < y1; y++)
            for (int x = x0; x < x1; x++)
            {
                // The distance from the pixel's centre to the segment: a row of dabs with no gaps.
                double px = x + 0.5 - from.X, py = y + 0.5 - from.Y;
                double t = length2 > 0 ? Math.Clamp((px * dx + py * dy) / length2, 0, 1) : 0;
                double ex = px - t * dx, ey = py - t * dy;
                byte cover = (byte)Math.Round(Cover(Math.Sqrt(ex * ex + ey * ey)) * 255);
                int i = y * _width + x;
                if (cover <= _cover[i])
                    continue;
                _cover[i] = cover;
                Put(x, y, i, null);
            }
        _touched = _touched is { } was ? (Math.Min(was.X0, x0), Math.Min(was.Y0, y0), Math.Max(was.X1, x1), Math.Max(was.Y1, y1)) : (x0, y0, x1, y1);
        return (x0, y0, x1 - x0, y1 - y0);
    }

    /// <summary>How much of a pixel the pen covers at a distance from its centre: full inside the hard core, easing out to the rim.</summary>
    private double Cover(double d)
    {
        double edge = Math.Clamp(_radius + 0.5 - d, 0, 1), inner = _radius * _hardness;
        if (edge <= 0 || d <= inner || _radius - inner < 1e-6)
            return edge;
        double t = Math.Clamp((_radius - d) / (_radius - inner), 0, 1);
        return Math.Min(edge, t * t * (3 - 2 * t));
    }

    /// <summary>Works pixel (x, y) out again from before: the colour (or for clone and heal the source, or the given one) laid at its cover.</summary>
    private void Put(int x, int y, int i, Bgr? given)
    {
        double a = _cover[i] / 255.0 * _opacity * (_within?[i] ?? 1);
        Bgr colour = _colour;
        if (_tool is RetouchTool.Clone or RetouchTool.Heal)
        {
            if (_offset is not { } o || x + o.X < 0 || y + o.Y < 0 || x + o.X >= _width || y + o.Y >= _height)
                return;
            int s = (y + o.Y) * _stride + (x + o.X) * 3;
            colour = given ?? new Bgr(_before[s], _before[s + 1], _before[s + 2]);
            if (_alphaBefore is not null)
                a *= _alphaBefore[(y + o.Y) * _width + x + o.X] / 255.0;
        }
        Blend(_pixels, _before, y * _stride + x * 3, _alpha, _alphaBefore, i, colour, a, _clearing, _keep);
    }

    /// <summary>
    /// Heals the whole stroke once it is drawn: the source's detail is kept, and the difference between the picture and the source
    /// just outside the stroke is spread smoothly over it, so the patch takes the shade of its surroundings. The rectangle changed.
    /// </summary>
    public (int X, int Y, int Width, int Height) Heal()
    {
        if (_touched is not { } t || _offset is not { } o)
            return (0, 0, 0, 0);
        int x0 = Math.Max(0, t.X0 - 2), y0 = Math.Max(0, t.Y0 - 2), x1 = Math.Min(_width, t.X1 + 2), y1 = Math.Min(_height, t.Y1 + 2);
        int w = x1 - x0, h = y1 - y0;
        var values = new float[w * h * 3];
        var weights = new float[w * h];
        for (int y = y0; y < y1; y++)
            for (int x = x0; x < x1; x++)
            {
                // The known differences lie on the ring of unpainted pixels touching the stroke.
                if (_cover[y * _width + x] > 0 || !Touches(x, y) || x + o.X < 0 || y + o.Y < 0 || x + o.X >= _width || y + o.Y >= _height)
                    continue;
                int p = y * _stride + x * 3, s = (y + o.Y) * _stride + (x + o.X) * 3, k = (y - y0) * w + x - x0;
                for (int c = 0; c < 3; c++)
                    values[k * 3 + c] = _before[p + c] - _before[s + c];
                weights[k] = 1;
            }
        Spread(values, weights, w, h);
        for (int y = y0; y < y1; y++)
            for (int x = x0; x < x1; x++)
            {
                int i = y * _width + x;
                if (_cover[i] == 0 || x + o.X < 0 || y + o.Y < 0 || x + o.X >= _width || y + o.Y >= _height)
                    continue;
                int s = (y + o.Y) * _stride + (x + o.X) * 3, k = ((y - y0) * w + x - x0) * 3;
                Put(x, y, i, new Bgr(Channel(_before[s] + values[k]), Channel(_before[s + 1] + values[k + 1]), Channel(_before[s + 2] + values[k + 2])));
            }
        return (x0, y0, w, h);
    }

    private bool Touches(int x, int y)
    {
        for (int v = Math.Max(0, y - 1); v <= Math.Min(_height - 1, y + 1); v++)
            for (int u = Math.Max(0, x - 1); u <= Math.Min(_width - 1, x + 1); u++)
                if (_cover[v * _width + u] > 0)
                    return true;
        return false;
    }

    /// <summary>Fills the unweighted values from the weighted ones (pull-push: averaged down a pyramid, then eased back up).</summary>
    private static void Spread(float[] values, float[] weights, int w, int h)
    {
        if (w <= 1 && h <= 1)
            return;
        int cw = (w + 1) / 2, ch = (h + 1) / 2;
        var coarse = new float[cw * ch * 3];
        var coarseWeights = new float[cw * ch];
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
            {
                int k = y * w + x, c = y / 2 * cw + x / 2;
                coarseWeights[c] += weights[k];
                for (int n = 0; n < 3; n++)
                    coarse[c * 3 + n] += values[k * 3 + n] * weights[k];
            }
        for (int c = 0; c < cw * ch; c++)
        {
            for (int n = 0; n < 3 && coarseWeights[c] > 0; n++)
                coarse[c * 3 + n] /= coarseWeights[c];
            coarseWeights[c] = Math.Min(1, coarseWeights[c]);
        }
        Spread(coarse, coarseWeights, cw, ch);
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
            {
                int k = y * w + x;
                if (weights[k] >= 1)
                    continue;
                // The coarser level is read bilinearly, so the filled values have no blocks.
                double fx = Math.Clamp((x + 0.5) / 2 - 0.5, 0, cw - 1), fy = Math.Clamp((y + 0.5) / 2 - 0.5, 0, ch - 1);
                int ax = (int)fx, ay = (int)fy, bx = Math.Min(cw - 1, ax + 1), by = Math.Min(ch - 1, ay + 1);
                double tx = fx - ax, ty = fy - ay;
                for (int n = 0; n < 3; n++)
                {
                    double up = (coarse[(ay * cw + ax) * 3 + n] * (1 - tx) + coarse[(ay * cw + bx) * 3 + n] * tx) * (1 - ty)
                        + (coarse[(by * cw + ax) * 3 + n] * (1 - tx) + coarse[(by * cw + bx) * 3 + n] * tx) * ty;
                    values[k * 3 + n] = (float)(values[k * 3 + n] * weights[k] + up * (1 - weights[k]));
                }
            }
    }

    /// <summary>Paints a recorded stroke again through its pixel points, showing each change; <paramref name="before"/> and the alpha's
    /// Before are filled first, so the stroke can be undone from them.</summary>
    public static void Replay(RetouchStroke stroke, List<(double X, double Y)> points, (double X, double Y)? offset, double dpi, Bgr colour,
        byte[] pixels, byte[] before, int width, int height, int stride, bool levelled, bool grounded,
        Action<(int X, int Y, int Width, int Height)> show, (byte[] Alpha, byte[] Before) alpha, ColourSnap? snap, float[]? within)
    {
        if (points.Count == 0)
            return;
        Buffer.BlockCopy(pixels, 0, before, 0, pixels.Length);
        if (alpha.Alpha is not null)
            Buffer.BlockCopy(alpha.Alpha, 0, alpha.Before, 0, alpha.Alpha.Length);
        bool clone = stroke.Tool is RetouchTool.Clone or RetouchTool.Heal;
        // A stroke that neither clears nor shows leaves the alpha as it is.
        var live = new LiveStroke(stroke.Tool, stroke.Size * dpi / Math.Max(1, stroke.Dpi), stroke.Hardness, stroke.Opacity, pixels, before,
            width, height, stride, colour, clone ? offset : null, alpha.Alpha is not null && (stroke.Clearing || stroke.Shows) ? alpha : null,
            stroke.Clearing, snap, within);
        show(live.Add(points[0], points[0]));
        for (int i = 1; i < points.Count; i++)
            show(live.Add(points[i - 1], points[i]));
        if (stroke.Tool == RetouchTool.Heal)
            show(live.Heal());
    }

    /// <summary>The end of a line from <paramref name="from"/> towards <paramref name="to"/>, turned to the nearest multiple of <paramref name="degrees"/>, its length kept.</summary>
    public static (double X, double Y) Snapped((double X, double Y) from, (double X, double Y) to, double degrees)
    {
        double dx = to.X - from.X, dy = to.Y - from.Y, length = Math.Sqrt(dx * dx + dy * dy);
        double step = degrees * Math.PI / 180, angle = Math.Round(Math.Atan2(dy, dx) / step) * step;
        return (from.X + length * Math.Cos(angle), from.Y + length * Math.Sin(angle));
    }

    /// <summary>
    /// Lays a colour over pixel p (alpha index i) at cover <paramref name="a"/>, worked from <paramref name="from"/>: clearing takes the
    /// alpha away; with alpha the colour goes over what shows and raises it; without, it is mixed in. A snap keeps the result among its colours.
    /// </summary>
    internal static void Blend(byte[] pixels, byte[] from, int p, byte[]? alpha, byte[]? alphaFrom, int i, Bgr colour, double a, bool clearing, Func<Bgr, Bgr>? keep)
    {
        if (alpha is not null && clearing)
        {
            alpha[i] = (byte)Math.Round(alphaFrom![i] * (1 - a));
            return;
        }
        double under = alpha is null ? 1 : alphaFrom![i] / 255.0, shows = a + under * (1 - a), k = shows > 0 ? a / shows : 0;
        var mixed = new Bgr(Channel(from[p] + (colour.B - from[p]) * k), Channel(from[p + 1] + (colour.G - from[p + 1]) * k),
            Channel(from[p + 2] + (colour.R - from[p + 2]) * k));
        if (keep is not null)
            mixed = keep(mixed);
        (pixels[p], pixels[p + 1], pixels[p + 2]) = (mixed.B, mixed.G, mixed.R);
        if (alpha is not null)
            alpha[i] = (byte)Math.Round(shows * 255);
    }

    internal static byte Channel(double value) => (byte)Math.Clamp(Math.Round(value), 0, 255);

    /// <summary>The snap's Keep, remembered per colour (a stroke lays few distinct colours over many pixels).</summary>
    internal static Func<Bgr, Bgr>? Keeper(ColourSnap? snap)
    {
        if (snap is null)
            return null;
        var kept = new Dictionary<Bgr, Bgr>();
        return colour => kept.TryGetValue(colour, out var k) ? k : kept[colour] = snap.Keep(colour);
    }
}
