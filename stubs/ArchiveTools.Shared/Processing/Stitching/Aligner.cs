// Stand-in for ArchiveTools.Shared (the maker's library): finding how stitch pieces overlap, written from DiskScan's calls.
using ArchiveTools.Shared.Processing.Imaging;

namespace ArchiveTools.Shared.Processing.Stitching;

/// <summary>The pieces, the pairs found to overlap, and where each placed piece goes (by its index).</summary>
public sealed record Alignment(IReadOnlyList<StitchInput> Inputs, IReadOnlyList<(int A, int B)> Matches, IReadOnlyDictionary<int, Similarity> Places);

/// <summary>Matches pieces pairwise by normalised correlation of grey levels, searched over shift and a small turn on a
/// reduced picture and refined down a pyramid, then places them along the best matches from a first piece.</summary>
public static class Aligner
{
    private const int Coarsest = 64;      // longest side of the largest piece where the full search is made
    private const int Finest = 2048;      // longest side of the largest piece at the finest level refined on
    private const double Turn = 6;        // degrees searched either side of the turn the placements give
    private const double Enough = 0.85;   // correlation a pair must reach to count as a match
    private const double Overlap = 0.06;  // share of the smaller piece that must overlap

    /// <summary>Finds the overlaps between the pieces and places them; <paramref name="keepPlaced"/> keeps the given placements, <paramref name="partial"/> allows a match of only some.</summary>
    /// <remarks>Places map a piece's pixels (from its corner) into one frame. Without <paramref name="partial"/> every piece is
    /// placed: each group of matching pieces hangs from its first piece, which keeps its given placement. With it only the group of
    /// the first piece that matches anything is placed.</remarks>
    public static Alignment Align(IReadOnlyList<StitchInput> pieces, IProgress<(string Msg, double Fraction)>? progress, CancellationToken token,
        bool keepPlaced, bool partial)
    {
        var matches = new List<(int A, int B)>();
        var places = new Dictionary<int, Similarity>();
        if (keepPlaced)
        {
            for (int i = 0; i < pieces.Count; i++)
            {
                if (pieces[i].Placed is { } p)
                    places[i] = p;
                for (int j = 0; j < i; j++)
                    if (pieces[i].Placed is not null && pieces[j].Placed is not null && Overlaps(pieces[j], pieces[i]))
                        matches.Add((j, i));
            }
            return new Alignment(pieces, matches, places);
        }
        int longest = pieces.Max(p => Math.Max(p.Image.Width, p.Image.Height));
        int fine = 0, coarse;
        while ((longest >> fine) > Finest) fine++;
        for (coarse = fine; (longest >> coarse) > Coarsest; coarse++) { }
        progress?.Report(("Reducing the pieces", 0));
        var pyramids = new Level[pieces.Count][];
        Parallel.For(0, pieces.Count, n => pyramids[n] = Pyramid(pieces[n], fine, coarse));
        var edges = new List<(int I, int J, Similarity T, double Score)>();
        int pairs = pieces.Count * (pieces.Count - 1) / 2, done = 0;
        for (int i = 0; i < pieces.Count; i++)
            for (int j = i + 1; j < pieces.Count; j++)
            {
                token.ThrowIfCancellationRequested();
                progress?.Report(("Matching the pieces", (double)done++ / Math.Max(1, pairs)));
                var prior = pieces[i].Placed is { } pi && pieces[j].Placed is { } pj ? pj.Degrees - pi.Degrees : 0;
                if (Match(pyramids[i], pyramids[j], prior, fine, coarse, token) is { } m)
                {
                    edges.Add((i, j, m.T, m.Score));
                    matches.Add((i, j));
                }
            }
        progress?.Report(("Matching the pieces", 1));
        // Each group grows from its root along the strongest match to a piece not yet placed.
        var roots = Enumerable.Range(0, pieces.Count).Where(n => !partial || edges.Any(e => e.I == n || e.J == n)).Take(partial ? 1 : int.MaxValue);
        foreach (var root in roots)
        {
            if (places.ContainsKey(root))
                continue;
            places[root] = pieces[root].Placed ?? Similarity.Of(0, 1, 0, 0);
            while (edges.Where(e => places.ContainsKey(e.I) != places.ContainsKey(e.J)).OrderByDescending(e => e.Score).FirstOrDefault() is { T: not null } e)
                if (places.TryGetValue(e.I, out var at))
                    places[e.J] = Then(at, e.T);
                else
                    places[e.I] = Then(places[e.J], Inverse(e.T));
        }
        return new Alignment(pieces, matches, places);
    }

    /// <summary>Whether any used pixel of one placed piece lies on a used pixel of the other.</summary>
    private static bool Overlaps(StitchInput a, StitchInput b)
    {
        var into = Then(Inverse(a.Placed!), b.Placed!);
        int step = Math.Max(1, Math.Max(b.Image.Width, b.Image.Height) / 200);
        for (int y = step / 2; y < b.Image.Height; y += step)
            for (int x = step / 2; x < b.Image.Width; x += step)
            {
                if (b.Unused?[y * b.Image.Width + x] == true)
                    continue;
                var p = into.Apply(x + 0.5, y + 0.5);
                int ax = (int)Math.Floor(p.X), ay = (int)Math.Floor(p.Y);
                if (ax >= 0 && ay >= 0 && ax < a.Image.Width && ay < a.Image.Height && a.Unused?[ay * a.Image.Width + ax] != true)
                    return true;
            }
        return false;
    }

    /// <summary>The transform that applies <paramref name="second"/> and then <paramref name="first"/>.</summary>
    private static Similarity Then(Similarity first, Similarity second)
    {
        var t = first.Apply(second.Tx, second.Ty);
        return Similarity.Of(first.Degrees + second.Degrees, first.Scale * second.Scale, t.X, t.Y);
    }

    private static Similarity Inverse(Similarity s)
    {
        double a = -s.Degrees * Math.PI / 180, k = 1 / s.Scale;
        return Similarity.Of(-s.Degrees, k, -k * (Math.Cos(a) * s.Tx - Math.Sin(a) * s.Ty), -k * (Math.Sin(a) * s.Tx + Math.Cos(a) * s.Ty));
    }

    /// <summary>A reduced grey picture: pixel (x, y) covers [x, x+1) × [y, y+1) at this level, whose pixels are
    /// <see cref="Factor"/> full pixels wide.</summary>
    private sealed class Level(int width, int height, float[] grey, bool[] used, int factor)
    {
        public readonly int Width = width, Height = height, Factor = factor;
        public readonly float[] Grey = grey;
        public readonly bool[] Used = used;
        public readonly int Count = used.Count(u => u);

        /// <summary>The grey at a point (pixel centres at +0.5), bilinear over four used neighbours.</summary>
        public bool Sample(double x, double y, out double value)
        {
            value = 0;
            double gx = x - 0.5, gy = y - 0.5;
            int x0 = (int)Math.Floor(gx), y0 = (int)Math.Floor(gy);
            if (x0 < 0 || y0 < 0 || x0 + 1 >= Width || y0 + 1 >= Height)
                return false;
            int i = y0 * Width + x0;
            if (!Used[i] || !Used[i + 1] || !Used[i + Width] || !Used[i + Width + 1])
                return false;
            double fx = gx - x0, fy = gy - y0;
            value = (Grey[i] * (1 - fx) + Grey[i + 1] * fx) * (1 - fy) + (Grey[i + Width] * (1 - fx) + Grey[i + Width + 1] * fx) * fy;
            return true;
        }
    }

    /// <summary>The levels from <paramref name="fine"/> to <paramref name="coarse"/> (indexed by level), each half the last;
    /// a reduced pixel is used when at least half of what it covers is.</summary>
    private static Level[] Pyramid(StitchInput piece, int fine, int coarse)
    {
        var image = piece.Image;
        int f = 1 << fine, w = (image.Width + f - 1) / f, h = (image.Height + f - 1) / f, ch = image.Channels;
        var grey = new float[w * h];
        var used = new bool[w * h];
        Parallel.For(0, h, y =>
        {
            for (int x = 0; x < w; x++)
            {
                double sum = 0;
                int count = 0, all = 0;
                for (int sy = y * f; sy < Math.Min(image.Height, (y + 1) * f); sy++)
                    for (int sx = x * f; sx < Math.Min(image.Width, (x + 1) * f); sx++)
                    {
                        all++;
                        int i = sy * image.Width + sx;
                        if (piece.Unused?[i] == true)
                            continue;
                        count++;
                        for (int c = 0; c < Math.Min(ch, 3); c++)
                            sum += image.Pixels[i * ch + c];
                    }
                used[y * w + x] = count * 2 >= all;
                grey[y * w + x] = count > 0 ? (float)(sum / count / Math.Min(ch, 3)) : 0;
            }
        });
        var levels = new Level[coarse + 1];
        levels[fine] = new Level(w, h, grey, used, f);
        for (int k = fine + 1; k <= coarse; k++)
        {
            var last = levels[k - 1];
            int lw = (last.Width + 1) / 2, lh = (last.Height + 1) / 2;
            var g = new float[lw * lh];
            var u = new bool[lw * lh];
            for (int y = 0; y < lh; y++)
                for (int x = 0; x < lw; x++)
                {
                    float sum = 0;
                    int count = 0, all = 0;
                    for (int n = 0; n < 4; n++)
                    {
                        int sx = 2 * x + (n & 1), sy = 2 * y + (n >> 1);
                        if (sx >= last.Width || sy >= last.Height)
                            continue;
                        all++;
                        if (!last.Used[sy * last.Width + sx])
                            continue;
                        count++;
                        sum += last.Grey[sy * last.Width + sx];
                    }
                    u[y * lw + x] = count * 2 >= all;
                    g[y * lw + x] = count > 0 ? sum / count : 0;
                }
            levels[k] = new Level(lw, lh, g, u, 1 << k);
        }
        return levels;
    }

    /// <summary>Normalised correlation of the used pixels both share, or null when there are too few or nothing varies.</summary>
    private static double? Correlation(double sa, double sb, double saa, double sbb, double sab, int n, int least)
    {
        if (n < least)
            return null;
        double va = saa - sa * sa / n, vb = sbb - sb * sb / n;
        if (va < n || vb < n)
            return null;
        return (sab - sa * sb / n) / Math.Sqrt(va * vb);
    }

    /// <summary>How piece B lies on piece A (B's full pixels into A's), with the correlation it was judged by, or null when
    /// nothing matches well enough.</summary>
    private static (Similarity T, double Score)? Match(Level[] a, Level[] b, double prior, int fine, int coarse, CancellationToken token)
    {
        var (ac, bc) = (a[coarse], b[coarse]);
        int least = Math.Max(16, (int)(Overlap * Math.Min(ac.Count, bc.Count)));
        double step = 180 / Math.PI / Math.Max(Math.Max(ac.Width, ac.Height), Math.Max(bc.Width, bc.Height));
        int turns = (int)Math.Ceiling(Turn / step);
        var best = new (double Degrees, double Tx, double Ty, double Score)[2 * turns + 1];
        // Every whole shift of B, turned, over A at the coarsest level.
        Parallel.For(0, best.Length, new ParallelOptions { CancellationToken = token }, k =>
        {
            double deg = prior + (k - turns) * step, r = deg * Math.PI / 180, cos = Math.Cos(r), sin = Math.Sin(r);
            var corners = new[] { (0.0, 0.0), (bc.Width, 0.0), (0.0, bc.Height), (bc.Width, bc.Height) }
                .Select(c => (X: cos * c.Item1 - sin * c.Item2, Y: sin * c.Item1 + cos * c.Item2)).ToList();
            double ox = -corners.Min(c => c.X), oy = -corners.Min(c => c.Y);
            int rw = (int)Math.Ceiling(corners.Max(c => c.X) + ox), rh = (int)Math.Ceiling(corners.Max(c => c.Y) + oy);
            var grey = new double[rw * rh];
            var used = new bool[rw * rh];
            for (int y = 0; y < rh; y++)
                for (int x = 0; x < rw; x++)
                {
                    double qx = x + 0.5 - ox, qy = y + 0.5 - oy;
                    used[y * rw + x] = bc.Sample(cos * qx + sin * qy, -sin * qx + cos * qy, out grey[y * rw + x]);
                }
            best[k] = (deg, 0, 0, double.MinValue);
            for (int dy = 1 - rh; dy < ac.Height; dy++)
                for (int dx = 1 - rw; dx < ac.Width; dx++)
                {
                    double sa = 0, sb = 0, saa = 0, sbb = 0, sab = 0;
                    int n = 0;
                    for (int y = Math.Max(0, -dy); y < Math.Min(rh, ac.Height - dy); y++)
                        for (int x = Math.Max(0, -dx), i = (y + dy) * ac.Width + x + dx, j = y * rw + x; x < Math.Min(rw, ac.Width - dx); x++, i++, j++)
                        {
                            if (!used[j] || !ac.Used[i])
                                continue;
                            double va = ac.Grey[i], vb = grey[j];
                            sa += va; sb += vb; saa += va * va; sbb += vb * vb; sab += va * vb;
                            n++;
                        }
                    if (Correlation(sa, sb, saa, sbb, sab, n, least) is { } c && c > best[k].Score)
                        best[k] = (deg, (ox + dx) * bc.Factor, (oy + dy) * bc.Factor, c);
                }
        });
        // The strongest few places, apart from one another, are refined down the levels; the best of them is kept.
        var starts = new List<(double Degrees, double Tx, double Ty, double Score)>();
        foreach (var s in best.Where(s => s.Score > double.MinValue).OrderByDescending(s => s.Score))
            if (starts.Count < 3 && starts.All(o => Math.Abs(o.Tx - s.Tx) + Math.Abs(o.Ty - s.Ty) > 2.5 * bc.Factor))
                starts.Add(s);
        // Each is refined down to a middle level and judged there, as finer levels carry print screens and grain; the best
        // is refined on to the finest.
        int judge = Math.Clamp(coarse - 3, fine, coarse);
        double turn = step / 2;
        (double Degrees, double Tx, double Ty, double Score) top = default;
        foreach (var s in starts)
        {
            var at = s;
            for (int k = coarse; k >= judge; k--)
                at = Climb(a[k], b[k], at.Degrees, at.Tx, at.Ty, a[k].Factor, turn / (1 << (coarse - k)), token);
            if (at.Score > top.Score)
                top = at;
        }
        var judged = top.Score;
        if (judged < Enough)
            return null;
        turn /= 1 << (coarse - judge);
        for (int k = judge - 1; k >= fine; k--)
            top = Climb(a[k], b[k], top.Degrees, top.Tx, top.Ty, a[k].Factor, turn /= 2, token);
        top = Climb(a[fine], b[fine], top.Degrees, top.Tx, top.Ty, a[fine].Factor / 2.0, turn / 2, token);
        top = Climb(a[fine], b[fine], top.Degrees, top.Tx, top.Ty, a[fine].Factor / 4.0, turn / 4, token);
        return (Similarity.Of(top.Degrees, 1, top.Tx, top.Ty), judged);
    }

    /// <summary>Moves by the given steps of shift (full pixels) and turn, the turn about the middle of the overlap, while that
    /// raises the correlation at one level.</summary>
    private static (double Degrees, double Tx, double Ty, double Score) Climb(Level a, Level b, double deg, double tx, double ty,
        double shift, double turn, CancellationToken token)
    {
        int stride = Math.Max(1, (int)Math.Sqrt(b.Count / 20000.0));
        int least = Math.Max(16, (int)(Overlap * Math.Min(a.Count, b.Count) / (stride * stride)));
        var here = Score(a, b, deg, tx, ty, stride, least, out var mx, out var my);
        for (int round = 0; round < 8; round++)
        {
            token.ThrowIfCancellationRequested();
            var pivot = Similarity.Of(deg, 1, tx, ty).Apply(mx, my);
            var tries = new (double Degrees, double Tx, double Ty, double Score, double Mx, double My)[27];
            Parallel.For(0, 27, n =>
            {
                double d = deg + (n % 3 - 1) * turn, r = d * Math.PI / 180;
                double x = pivot.X - (Math.Cos(r) * mx - Math.Sin(r) * my) + (n / 3 % 3 - 1) * shift;
                double y = pivot.Y - (Math.Sin(r) * mx + Math.Cos(r) * my) + (n / 9 - 1) * shift;
                tries[n] = (d, x, y, Score(a, b, d, x, y, stride, least, out var cx, out var cy), cx, cy);
            });
            var top = tries.MaxBy(t => t.Score);
            if (top.Score <= here + 1e-9)
                break;
            (deg, tx, ty, here, mx, my) = top;
        }
        return (deg, tx, ty, here);
    }

    /// <summary>The correlation with B turned by the degrees and moved by (tx, ty) full pixels, over every stride-th pixel of B,
    /// and the middle of the overlap in B's full pixels.</summary>
    private static double Score(Level a, Level b, double deg, double tx, double ty, int stride, int least, out double mx, out double my)
    {
        double r = deg * Math.PI / 180, cos = Math.Cos(r), sin = Math.Sin(r), ox = tx / a.Factor, oy = ty / a.Factor;
        double sa = 0, sb = 0, saa = 0, sbb = 0, sab = 0;
        int n = 0;
        (mx, my) = (0, 0);
        for (int y = stride / 2; y < b.Height; y += stride)
            for (int x = stride / 2; x < b.Width; x += stride)
            {
                if (!b.Used[y * b.Width + x] || !a.Sample(cos * (x + 0.5) - sin * (y + 0.5) + ox, sin * (x + 0.5) + cos * (y + 0.5) + oy, out var va))
                    continue;
                double vb = b.Grey[y * b.Width + x];
                sa += va; sb += vb; saa += va * va; sbb += vb * vb; sab += va * vb;
                n++;
                mx += x + 0.5;
                my += y + 0.5;
            }
        (mx, my) = (mx / Math.Max(1, n) * b.Factor, my / Math.Max(1, n) * b.Factor);
        return Correlation(sa, sb, saa, sbb, sab, n, least) ?? -1;
    }
}
