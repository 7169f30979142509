using System.Text.Json;
using ArchiveTools.Shared.Processing;
using ArchiveTools.Shared.Processing.Imaging;

namespace DiskScan.Disks;

/// <summary>
/// Working on the scan: the strokes are recorded against the scan (so the overlay and the brush work on the thing in front of
/// the operator), and baked onto the cut when the scan is cut. Derived rather than kept between those two points - the cut is
/// made fresh, and painting flattens the strokes into it, so a stored cut-side copy only had to be kept until the next cut.
/// </summary>
public static class DiskStrokes
{
    /// <summary>The cut with the strokes rendered on and the recorded levels applied - exactly what the on-disk cutter writes, and what the preview shows (which would otherwise show levels/strokes that then silently don't appear).</summary>
    public static CutOut Painted(CutOut cut, CutMapping map, IReadOnlyList<RetouchStroke> strokes,
        PictureLevels? levels = null, ColourSettings? colours = null)
    {
        // A levels or colour setting with IsNone counts the same as none at all, so the untouched
        // cut can be returned unchanged.
        var hasLevels = levels is { IsNone: false };
        var hasColours = colours is { IsNone: false };
        if (strokes.Count == 0 && !hasLevels && !hasColours)
            return cut;
        var work = ColourOf(cut);
        if (hasLevels)
            work.Level(levels!.BlackPoint, levels.WhitePoint, levels.Gamma);
        // The alpha is kept apart from the colour work and rejoined unchanged, so the cut's
        // silhouette survives every edit.
        var alpha = AlphaOf(cut);
        // Colours reduce BEFORE the strokes go on: edits match pixels by colour, and these parts were made on the levelled cut
        // (the same reduce the save does, so saving is then a faithful render of this preview).
        ColourSnap? snap = null;
        if (hasColours)
            (work, snap) = Reduced(work, alpha, colours!);
        if (strokes.Count > 0)
        {
            var onCut = new List<RetouchStroke>();
            // The stroke colours go through the same levels as the pixels, so a stroke matches the
            // levelled cut it is painted on. Its points are then mapped from scan space into this
            // cut.
            onCut.AddRange(Levelled(strokes, levels).Select(s => s.Mapped(map.FromScan)));
            // Levels, edits and ground are done just above - painting maps into the cut's own (edited) values, and ground's
            // pinning belongs on the source: give the brush neither, or painting would apply all three TWICE.
            RetouchPainting.Paint(work, onCut, rasterise: false, snap: snap, alpha: alpha);
        }
        // The colour may have become three channels here, but the original alpha and the cut's
        // size and dpi are reattached.
        return DiskCutter.Join(work.Pixels, alpha, cut.Width, cut.Height, cut.Dpi);
    }

    /// <summary>The cut with the strokes rendered on <b>at the recorded parts' colours</b> and nothing else levelled or edited –
    /// the preview's honest base once colour levels and edits are on ("the other parts show unchanged", not as a raw cut BC then
    /// get repainted over); the SAVE's strokes keep going via the displayed cut and its reduce-derived part glasses (<see cref="Painted"/>).</summary>
    public static CutOut PaintedOn(CutOut cut, CutMapping map, IReadOnlyList<RetouchStroke> strokes, ColourSnap? snap)
    {
        if (strokes.Count == 0)
            return cut;
        var work = ColourOf(cut);
        var alpha = AlphaOf(cut);
        var onCut = new List<RetouchStroke>();
        // Unlike in Painted, the stroke colours are not levelled here, because they go on at the
        // recorded parts' colours.
        onCut.AddRange(strokes.Select(s => s.Mapped(map.FromScan)));
        // Levels/edits/ground are done before this (they'd skew pixel matching or pin the wrong thing) – the brushes only LAY pixels.
        RetouchPainting.Paint(work, onCut, rasterise: false, snap: snap, alpha: alpha);
        return DiskCutter.Join(work.Pixels, alpha, cut.Width, cut.Height, cut.Dpi);
    }

    /// <summary>Levels and then colour edits onto a burn-ready colour raster, and where each part now sits (see <see cref="ColourSnap"/>).
    /// The colour pass is ONE thing with several directions: a greyscale source is widened to colour afterwards, a colour source gives its alpha
    /// – the cut's own silhouette – so untouched parts pass through exactly.</summary>
    public static (Raster Raster, ColourSnap? Snap) Reduced(Raster colour, byte[] alpha, ColourSettings colours)
    {
        // A pixel counts only where the cut is opaque at all; fully transparent pixels are left
        // out of the colour pass.
        var keep = new bool[alpha.Length];
        for (var i = 0; i < alpha.Length; i++)
            keep[i] = alpha[i] > 0;
        if (colours.Edits is not { Count: > 0 })
        {
            var reduced = Coloured(colour, alpha, colours);
            return (reduced, ColourSnap.For(reduced, colours, keep));
        }
        // Pre-edit copy to find the parts in: the grounding must commit identically, and a part that ground then moved must not
        // stop the edit applying.
        var saved = colours.Copy();
        // With the edits removed, this pass does only the levels and grounding, which gives the
        // layout the parts are found in.
        saved.Edits = null;
        // A clone is taken because, if no snap comes back, the untouched colour raster is still
        // needed for the full pass.
        var provisional = Coloured(colour.Clone(), alpha, saved);
        var snap = ColourSnap.For(provisional, colours, keep);
        if (snap is null)
            return (Coloured(colour, alpha, colours), null);
        // The edits are applied through the snap onto the pre-edit raster, so each edit follows
        // its part to wherever grounding left it.
        snap.Recolour(provisional.Pixels);
        return (provisional, snap);
    }

    /// <summary>As <see cref="Painted"/>, resolving the scan's recorded cut first (the mapping is the session's, the strokes' octagon is the cut's own widths).</summary>
    public static CutOut Painted(CutOut cut, string scan, DiskFrame frame, double margin, IReadOnlyList<RetouchStroke> strokes,
        PictureLevels? levels = null, ColourSettings? colours = null) =>
        strokes.Count == 0 && levels is not { IsNone: false } && colours is not { IsNone: false }
            ? cut
            : Painted(cut, CutMapping.Of(scan, frame, margin, cut), strokes, levels, colours);

    /// <summary>Applies the levels, then colour edits and removed parts' ground (the shared <see cref="ColourWork.Apply"/>), leaving a displayable
    /// colour cut – shared by the save and the preview's colour-edit mode (the BC glasses are zeroed to ground first at save-time, the preview doesn't
    /// need them: it just doesn't show a removed part while the mode is on). The snap (which parts this reduction put where) is returned for
    /// <see cref="PaintedOn"/> – a <b>separate</b> pass whose strokes go on the KNOWN parts' colours, and for the save's faithful-render of that
    /// reduce (a NEW stroke is matched at its colour AS REDUCED).</summary>
    public static (CutOut Cut, ColourSnap? Snap) Reduced(CutOut cut, PictureLevels? levels, ColourSettings? colours)
    {
        if (colours is not { IsNone: false })
            return (Painted(cut, CutMapping.Itself, [], levels), null);
        var colour = ColourOf(cut);
        if (levels is { IsNone: false })
            colour.Level(levels.BlackPoint, levels.WhitePoint, levels.Gamma);
        var alpha = AlphaOf(cut);
        var (raster, snap) = Reduced(colour, alpha, colours);
        return (DiskCutter.Join(raster.Pixels, alpha, cut.Width, cut.Height, cut.Dpi), snap);
    }

    /// <summary>The colour pass each way: a greyscale source is widened to colour afterwards, a colour one gives its alpha – the cut's own silhouette –
    /// so untouched pixels pass through exactly.</summary>
    public static Raster Coloured(Raster colour, byte[] alpha, ColourSettings colours)
    {
        var keep = new bool[alpha.Length];
        for (var i = 0; i < alpha.Length; i++)
            keep[i] = alpha[i] > 0;
        ColourWork.Apply(colour, colours, keep);
        // A single-channel source is widened only after the colour work, so the work runs on the
        // grey values.
        if (colour.Channels == 1)
            colour.ToColour();
        return colour;
    }

    /// <summary>The strokes with their colours driven through the levels - the stroke's colour is part of the edit (against a scan it always was; against a cut it is the straightened values).</summary>
    public static IReadOnlyList<RetouchStroke> Levelled(IReadOnlyList<RetouchStroke> strokes, PictureLevels? levels)
    {
        if (levels is not { IsNone: false })
            return strokes;
        var list = new List<RetouchStroke>();
        // Each stroke is copied with its colour levelled, so the caller's list and strokes are
        // left unchanged.
        list.AddRange(strokes.Select(s => s with { Colour = levels.Levelled(s.Colour) }));
        return list;
    }

    /// <summary>The grey-value histogram of the opaque parts (all parts, the whole sheet: there is no image to be opaque in keepdraft - it is the part or a void, which the alpha already is).</summary>
    public static long[] Histogram(CutOut cut)
    {
        var bins = new long[256];
        for (var i = 0; i < cut.Width * cut.Height; i++)
        {
            // Transparent pixels are skipped, so the 256 bins count only opaque pixels by their
            // grey value.
            if (cut.Pixels[i * 4 + 3] <= 0)
                continue;
            bins[new Bgr(cut.Pixels[i * 4], cut.Pixels[i * 4 + 1], cut.Pixels[i * 4 + 2]).Gray]++;
        }
        return bins;
    }

    /// <summary>
    /// The shade of the opaque ground under <paramref name="at"/> (0..1 of the sheet, the grey its levels would make - what the operator sees),
    /// averaged over the brush's own size (<paramref name="radiusMm"/> on the paper, and on the paper at the cut's resolution: a round brush),
    /// or null where none is within it - over a void, or off the work.
    /// </summary>
    public static int? ShadeIn(CutOut cut, NormPoint at, double radiusMm)
    {
        var (cx, cy) = (at.X * cut.Width, at.Y * cut.Height);
        // The radius is given in millimetres on paper and converted to cut pixels. It is never
        // below half a pixel, so even a tiny brush still samples the pixel it sits on.
        var r = Math.Max(0.5, radiusMm * cut.Dpi / 25.4);
        long sum = 0;
        long count = 0;
        // The bounding square is clamped to the cut, so a brush partly off the edge samples only
        // the part that is on it.
        for (var y = (int)Math.Max(0, Math.Floor(cy - r)); y <= Math.Min(cut.Height - 1, Math.Ceiling(cy + r)); y++)
        for (var x = (int)Math.Max(0, Math.Floor(cx - r)); x <= Math.Min(cut.Width - 1, Math.Ceiling(cx + r)); x++)
        {
            // Pixels are measured from their centres, and only those inside the circle count.
            var dx = x + 0.5 - cx;
            var dy = y + 0.5 - cy;
            if (dx * dx + dy * dy > r * r)
                continue;
            var i = (y * cut.Width + x) * 4;
            if (cut.Pixels[i + 3] == 0)
                continue;
            sum += new Bgr(cut.Pixels[i], cut.Pixels[i + 1], cut.Pixels[i + 2]).Gray;
            count++;
        }
        // Returning null rather than 0 separates "no opaque pixel under the brush" from black.
        return count == 0 ? null : (int)Math.Round((double)sum / count);
    }

    /// <summary>The cut's colour channels as a three-channel raster at the cut's resolution; the alpha is left out.</summary>
    public static Raster ColourOf(CutOut cut)
    {
        var pixels = new byte[cut.Width * cut.Height * 3];
        for (var i = 0; i < cut.Width * cut.Height; i++)
        {
            pixels[i * 3] = cut.Pixels[i * 4];
            pixels[i * 3 + 1] = cut.Pixels[i * 4 + 1];
            pixels[i * 3 + 2] = cut.Pixels[i * 4 + 2];
        }
        return new Raster(cut.Width, cut.Height, 3, pixels, cut.Dpi, cut.Dpi);
    }

    private static byte[] AlphaOf(CutOut cut)
    {
        var alpha = new byte[cut.Width * cut.Height];
        // This takes every fourth byte, since the cut is laid out in four-byte pixels with alpha
        // last.
        for (var i = 0; i < alpha.Length; i++)
            alpha[i] = cut.Pixels[i * 4 + 3];
        return alpha;
    }

    /// <summary>The strokes as a string (for the pipeline's cache keys): count, and a hash of their recorded coordinates and colours so editing one is noticed.</summary>
    public static string KeyOf(IReadOnlyList<RetouchStroke> strokes) =>
        strokes.Count == 0 ? "0" : $"{strokes.Count}:{Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(strokes)))}";
}
