// Stand-in for ArchiveTools.Shared (the maker's library): the colour pass over a raster, written from DiskScan's calls.
using ArchiveTools.Shared.Processing.Imaging;

namespace ArchiveTools.Shared.Processing;

public static class ColourWork
{
    /// <summary>The whole colour pass in place where <paramref name="keep"/> is true: mode, reduction (to a count or a palette, locked colours kept),
    /// dither, despeckling and edits. A grey raster is widened to colour first.</summary>
    public static void Apply(Raster colour, ColourSettings settings, bool[] keep)
    {
        colour.ToColour();
        var px = colour.Pixels;
        if (settings.Mode != ColourMode.Colour || settings.ReduceColours && settings.ReduceTo == ReduceTarget.CountGrey)
            for (int i = 0; i < keep.Length; i++)
                if (keep[i]) px[i * 3] = px[i * 3 + 1] = px[i * 3 + 2] = (byte)new Bgr(px[i * 3], px[i * 3 + 1], px[i * 3 + 2]).Gray;
        if (Target(colour, settings, keep) is { Count: > 0 } target)
        {
            Map(colour, target, settings.Dither, keep);
            if (settings.Despeckle > 0) Despeckle(colour, keep, settings.Despeckle);
        }
        if (settings.Edits is { Count: > 0 } edits)
        {
            var to = edits.GroupBy(e => e.From).ToDictionary(g => g.Key, g => g.Last().To);
            Recolour(px, keep, to);
        }
    }

    /// <summary>The colours the pass reduces to, or null when it reduces nothing: black and white, the palette alone, the palette with the piece's own
    /// colours up to the count, or the count (its locked colours kept).</summary>
    static IReadOnlyList<Bgr>? Target(Raster colour, ColourSettings settings, bool[] keep)
    {
        if (settings.Mode == ColourMode.BlackWhite) return [Bgr.Black, new(255, 255, 255)];
        if (!settings.ReduceColours) return null;
        int count = ColourSettings.PowerOfTwo(settings.Colours);
        var palette = settings.ReduceTo == ReduceTarget.ThisPalette ? settings.PaletteColours?.Select(c => c.Colour).ToList() : null;
        if (palette is { Count: > 0 } && settings.PaletteOnly) return palette;
        var kept = new List<byte>();
        for (int i = 0; i < keep.Length; i++)
            if (keep[i]) kept.AddRange(colour.Pixels.AsSpan(i * 3, 3));
        if (kept.Count == 0) return null;
        var sample = new Raster(kept.Count / 3, 1, 3, [.. kept], colour.DpiX, colour.DpiY);
        return palette is { Count: > 0 }
            ? Quantizer.ColoursOf(sample, Math.Max(count, palette.Count), palette)
            : Quantizer.ColoursOf(sample, count, settings.Locked);
    }

    /// <summary>Each kept pixel to its nearest colour of <paramref name="target"/>; with dither the error is spread on to the kept pixels
    /// right and below (Floyd–Steinberg).</summary>
    static void Map(Raster colour, IReadOnlyList<Bgr> target, bool dither, bool[] keep)
    {
        int width = colour.Width, height = colour.Height;
        var px = colour.Pixels;
        var nearest = new Dictionary<int, Bgr>();
        var error = dither ? new float[px.Length] : null;
        for (int y = 0; y < height; y++)
            for (int x = 0; x < width; x++)
            {
                int i = y * width + x, at = i * 3;
                if (!keep[i]) continue;
                int b = px[at], g = px[at + 1], r = px[at + 2];
                if (error is not null)
                    (b, g, r) = (Byte(b + error[at]), Byte(g + error[at + 1]), Byte(r + error[at + 2]));
                int key = b | g << 8 | r << 16;
                if (!nearest.TryGetValue(key, out var near))
                    nearest[key] = near = Nearest(target, b, g, r);
                (px[at], px[at + 1], px[at + 2]) = (near.B, near.G, near.R);
                if (error is null) continue;
                int eb = b - near.B, eg = g - near.G, er = r - near.R;
                void Spread(int dx, int dy, float share)
                {
                    int nx = x + dx, ny = y + dy;
                    if (nx < 0 || nx >= width || ny >= height || !keep[ny * width + nx]) return;
                    int to = (ny * width + nx) * 3;
                    (error[to], error[to + 1], error[to + 2]) = (error[to] + eb * share, error[to + 1] + eg * share, error[to + 2] + er * share);
                }
                Spread(1, 0, 7 / 16f); Spread(-1, 1, 3 / 16f); Spread(0, 1, 5 / 16f); Spread(1, 1, 1 / 16f);
            }
    }

    static int Byte(float v) => (int)Math.Clamp(MathF.Round(v), 0, 255);

    internal static Bgr Nearest(IReadOnlyList<Bgr> colours, int b, int g, int r)
    {
        Bgr best = colours[0];
        int least = int.MaxValue;
        foreach (var c in colours)
        {
            int d = (c.B - b) * (c.B - b) + (c.G - g) * (c.G - g) + (c.R - r) * (c.R - r);
            if (d < least) (least, best) = (d, c);
        }
        return best;
    }

    /// <summary>Patches of one colour no bigger than <paramref name="size"/> pixels (four-way joined) take the colour most of their kept
    /// neighbours have.</summary>
    static void Despeckle(Raster colour, bool[] keep, int size)
    {
        int width = colour.Width, height = colour.Height;
        var px = colour.Pixels;
        var seen = new bool[keep.Length];
        var patch = new List<int>();
        var around = new Dictionary<Bgr, int>();
        Bgr At(int i) => new(px[i * 3], px[i * 3 + 1], px[i * 3 + 2]);
        for (int start = 0; start < keep.Length; start++)
        {
            if (!keep[start] || seen[start]) continue;
            var own = At(start);
            patch.Clear();
            around.Clear();
            patch.Add(start);
            seen[start] = true;
            for (int k = 0; k < patch.Count; k++)
            {
                int i = patch[k], x = i % width, y = i / width;
                foreach (int n in (ReadOnlySpan<int>)[x > 0 ? i - 1 : -1, x < width - 1 ? i + 1 : -1, y > 0 ? i - width : -1, y < height - 1 ? i + width : -1])
                {
                    if (n < 0 || !keep[n]) continue;
                    var c = At(n);
                    if (c != own) around[c] = around.GetValueOrDefault(c) + 1;
                    else if (!seen[n]) { seen[n] = true; patch.Add(n); }
                }
            }
            if (patch.Count > size || around.Count == 0) continue;
            var ground = around.MaxBy(p => p.Value).Key;
            foreach (int i in patch) (px[i * 3], px[i * 3 + 1], px[i * 3 + 2]) = (ground.B, ground.G, ground.R);
        }
    }

    /// <summary>Kept pixels of a colour the edits name take the colour it is edited to.</summary>
    internal static void Recolour(byte[] px, bool[]? keep, IReadOnlyDictionary<Bgr, Bgr> edits)
    {
        for (int i = 0, at = 0; at + 2 < px.Length; i++, at += 3)
            if ((keep is null || keep[i]) && edits.TryGetValue(new(px[at], px[at + 1], px[at + 2]), out var to))
                (px[at], px[at + 1], px[at + 2]) = (to.B, to.G, to.R);
    }
}
