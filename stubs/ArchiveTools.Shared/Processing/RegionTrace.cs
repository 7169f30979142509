// Stand-in for ArchiveTools.Shared (the maker's library): tracing a selection's outline, written from DiskScan's calls.
namespace ArchiveTools.Shared.Processing;

public static class RegionTrace
{
    /// <summary>The outline of the selection on a width by height picture (along the edges of the pixels it half covers or more), as rings in 0..1.</summary>
    public static List<List<NormPoint>> Outline(List<SelectionShape> shapes, int width, int height)
    {
        var (coverage, x, y, w, h) = RegionCoverage.Of(shapes, width, height, 1);
        return [.. Rings([.. coverage.Select(c => c >= 0.5f)], w, h, false, false)
            .Select(ring => ring.Select(p => new NormPoint((x + p.X) / width, (y + p.Y) / height)).ToList())];
    }

    /// <summary>
    /// The boundaries of the pixels inside, as rings along the pixels' edges with the inside on the right (clockwise on screen), holes
    /// turning the other way. Where two inside pixels meet only at a corner, <paramref name="diagonal"/> joins them into one ring.
    /// Smooth cuts every corner to the middles of its edges (a staircase becomes a slope).
    /// </summary>
    internal static List<List<(double X, double Y)>> Rings(bool[] inside, int w, int h, bool diagonal, bool smooth)
    {
        // The pixels with a border of outside round them, so no step needs to look whether it is off the picture.
        int row = w + 2;
        var padded = new bool[row * (h + 2)];
        for (int y = 0; y < h; y++)
            Array.Copy(inside, y * w, padded, (y + 1) * row + 1, w);
        // Moving right, down, left, up: the pixel on the right of the edge from vertex (x, y), and the one on its left.
        (int X, int Y)[] step = [(1, 0), (0, 1), (-1, 0), (0, -1)];
        (int X, int Y)[] right = [(0, 0), (-1, 0), (-1, -1), (0, -1)], left = [(0, -1), (0, 0), (-1, 0), (-1, -1)];
        int[] onRight = [.. right.Select(r => (r.Y + 1) * row + r.X + 1)], onLeft = [.. left.Select(l => (l.Y + 1) * row + l.X + 1)];
        bool Edge(int x, int y, int d) => padded[y * row + x + onRight[d]] && !padded[y * row + x + onLeft[d]];
        int[] turns = diagonal ? [3, 0, 1] : [1, 0, 3];
        var done = new byte[w * h];
        var rings = new List<List<(double X, double Y)>>();
        for (int sy = 0; sy < h; sy++)
            for (int sx = 0; sx < w; sx++)
            {
                if ((done[sy * w + sx] & 1) != 0 || !Edge(sx, sy, 0))
                    continue;
                var corners = new List<(int X, int Y, int In, int Out)>();
                int x = sx, y = sy, d = 0;
                do
                {
                    done[(y + right[d].Y) * w + x + right[d].X] |= (byte)(1 << d);
                    x += step[d].X;
                    y += step[d].Y;
                    int was = d;
                    foreach (int turn in turns)
                        if (Edge(x, y, (was + turn) % 4))
                        {
                            d = (was + turn) % 4;
                            break;
                        }
                    if (d != was)
                        corners.Add((x, y, was, d));
                } while (x != sx || y != sy || d != 0);
                var ring = new List<(double X, double Y)>();
                foreach (var c in corners)
                    if (!smooth)
                        ring.Add((c.X, c.Y));
                    else
                    {
                        // Half a pixel back along the edge in and forward along the edge out; the same middle is not added twice.
                        (double X, double Y) a = (c.X - step[c.In].X * 0.5, c.Y - step[c.In].Y * 0.5), b = (c.X + step[c.Out].X * 0.5, c.Y + step[c.Out].Y * 0.5);
                        if (ring.Count == 0 || ring[^1] != a)
                            ring.Add(a);
                        ring.Add(b);
                    }
                if (smooth && ring.Count > 1 && ring[^1] == ring[0])
                    ring.RemoveAt(ring.Count - 1);
                rings.Add(ring);
            }
        return rings;
    }
}
