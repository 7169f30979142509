namespace DiskScan.Disks;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Windows;

/// <summary>A record's sleeve, scanned out of its case, ready to make
/// sense of.</summary>
public static class DiskSleeves
{
    /// <summary>How far past the printed side of the sleeve the edge may
    /// lie, how far apart the rows are searched and how many millimetres
    /// each row averages; and how deep the step must dip.</summary>
    private const double NearestMm = 3, FurthestMm = 40, StepMm = 0.5,
        RowMm = 0.25, EdgeDip = 18;

    /// <summary>How far to either side of a point its background is read.</summary>
    private const double EdgeBesideMm = 0.6;

    /// <summary>More than this much colour difference from the nearby
    /// background means something is printed out there.</summary>
    private const double EdgeGrey = 25;

    /// <summary>How dark the step may read at its darkest; darker than this
    /// is printing, not the edge.</summary>
    private const double EdgeDarkest = 100;

    /// <summary>How far the edge may jump from one row to the next.</summary>
    private const double EdgeMoveMm = 2;

    /// <summary>The fraction of the rows that must follow one edge for it to
    /// be the layer edge.</summary>
    private const double Share = 0.4;

    /// <summary>How long a gap may run without the layer edge showing before
    /// the flap has ended there.</summary>
    private const double GapMm = 5;

    /// <summary>How far above the first row the flap's top is looked for.</summary>
    private const double TopReachMm = 6;

    /// <summary>The flaps on the back's left and right sides, each as an
    /// outline in millimetres from the scan's centre. A flap found on one
    /// side only is mirrored to the other. Found once per scan.</summary>
    public static List<List<MmPoint>> FindFlaps(CutOut back)
        => Flaps.GetValue(back, b => new KeptFlaps(FindFlapsFresh(b))).Outlines
            .Select(f => f.ToList()).ToList();

    private static List<List<MmPoint>> FindFlapsFresh(CutOut back)
    {
        // Scan pixels per millimetre, e.g. 300 dpi gives about 11.8.
        var perMm = back.Dpi / 25.4;
        var w = back.Width;
        var h = back.Height;
        // A pixel counts as paper when its alpha byte is at least 128.
        var paper = Paper(
            (x, y) => back.Pixels[(y * w + x) * 4 + 3] >= 128,
            w, h);
        var lefts = Flap(back, paper, perMm, true);
        var rights = Flap(back, paper, perMm, false);
        // A flap found on one side only stands for both.
        if (lefts == null && rights != null) lefts = Mirrored(rights, paper);
        else if (rights == null && lefts != null) rights = Mirrored(lefts, paper);
        // Outlines are returned in millimetres from the scan's centre, e.g. pixel 0 becomes −w /
        // perMm / 2.
        return new List<Point>?[] { lefts, rights }.OfType<List<Point>>()
            .Select(f => f.Select(p => new MmPoint(
                p.X / perMm - w / perMm / 2,
                p.Y / perMm - h / perMm / 2)).ToList()).ToList();
    }

    /// <summary>The bounds of the opaque paper: the first and last columns and
    /// rows at least half as full as the fullest one.</summary>
    internal static (int left, int top, int right, int bottom) Paper(
        Func<int, int, bool> opaque, int width, int height)
    {
        var columns = new int[width];
        var rows = new int[height];
        for (int y = 0; y < height; y++) for (int x = 0; x < width; x++)
            if (opaque(x, y)) { columns[x]++; rows[y]++; }
        var tallest = columns.Max();
        var widest = rows.Max();
        // With no opaque pixel the whole image counts as paper.
        if (tallest == 0) return (0, 0, width - 1, height - 1);
        // Only columns and rows at least half as full as the fullest count, so thin stray pixels
        // don't widen the bounds.
        return (Array.FindIndex(columns, c => 2 * c >= tallest),
            Array.FindIndex(rows, r => 2 * r >= widest),
            Array.FindLastIndex(columns, c => 2 * c >= tallest),
            Array.FindLastIndex(rows, r => 2 * r >= widest));
    }

    // Reflected across the paper: x = left + right + 1 - px.
    private static List<Point> Mirrored(List<Point> flap, (int left, int top, int right, int bottom) paper)
        => flap.Select(p => new Point(paper.left + paper.right + 1 - p.X, p.Y)).ToList();

    /// <summary>The outline of the flap on one side of the paper, in scan
    /// pixels, or null where no layer edge runs along enough of the rows.</summary>
    private static List<Point>? Flap(CutOut back, (int left, int top, int right, int bottom) paper,
        double perMm, bool left)
    {
        var w = back.Width;
        var px = back.Pixels;
        var near = (int)Math.Round(NearestMm * perMm);
        // The search reaches at most a third of the paper's width in from its side.
        var far = Math.Min((paper.right - paper.left) / 3, (int)Math.Round(FurthestMm * perMm));
        var edge = Math.Max(2, (int)Math.Round(EdgeBesideMm * perMm));
        var band = Math.Max(1, (int)Math.Round(RowMm * perMm));
        var step = Math.Max(1, (int)Math.Round(StepMm * perMm));
        var paperHeight = paper.bottom - paper.top + 1;
        // Too narrow a band to read background on both sides of any point: no flap.
        if (far <= near + 2 * edge)
            return null;
        var edges = new List<(int y, int s)>();
        var brightness = new double[far + edge + 2];
        var grey = new double[far + edge + 2];
        (double brightness, double grey) Color(int y, int s)
        {
            var x = left ? paper.left + s : paper.right - s;
            // Outside the image a point reads as black and fully coloured, so it can never pass as
            // the edge.
            if (x < 0 || x >= w) return (0, 255);
            double r = 0, gr = 0, b = 0;
            // Rows y − band to y + band are averaged; the row loop keeps y at least band inside
            // the paper.
            for (int i = y - band; i <= y + band; i++)
            {
                var p = (i * w + x) * 4;
                // Pixels are four bytes each, blue, green, red, alpha.
                b += px[p]; gr += px[p + 1]; r += px[p + 2];
            }
            var n = 2 * band + 1;
            (r, gr, b) = (r / n, gr / n, b / n);
            // Brightness uses the 0.299, 0.587, 0.114 luma weights; grey is the spread between the
            // strongest and weakest channel.
            return (0.299 * r + 0.587 * gr + 0.114 * b,
                Math.Max(r, Math.Max(gr, b)) - Math.Min(r, Math.Min(gr, b)));
        }
        for (int y = paper.top + band; y <= paper.bottom - band; y += step)
        {
            for (int s = near - edge; s <= far + edge; s++)
                (brightness[s], grey[s]) = Color(y, s);
            var best = 0.0;
            var at = -1;
            for (int s = near; s <= far; s++)
            {
                // Depth is how far a point falls below the brighter-limited side, e.g. sides 200
                // and 180 with the point at 150 give 30, enough against EdgeDip 18.
                var depth = Math.Min(brightness[s - edge], brightness[s + edge]) - brightness[s];
                var colored = Math.Abs(grey[s] - (grey[s - edge] + grey[s + edge]) / 2);
                // Dark against the background either side, but as grey
                // as it and no darker than something printed.
                if (depth >= EdgeDip && depth > best && colored <= EdgeGrey
                    && brightness[s] >= EdgeDarkest && brightness[s] <= brightness[s - 1]
                    && brightness[s] <= brightness[s + 1])
                {
                    (at, best) = (s, depth);
                }
            }
            if (at >= 0) edges.Add((y, at));
        }
        var gap = GapMm * perMm;
        var move = EdgeMoveMm * perMm;
        // The edges found across the rows, grouped into runs that follow
        // each other; the longest run is taken as the layer edge.
        var groups = new List<List<(int y, int s)>>();
        foreach (var found in edges)
        {
            // A found edge joins the last run whose newest edge is at most a gap above it and has
            // moved at most move per skipped step; e.g. with step 6 and a skip of 12 rows, twice
            // move is allowed.
            var run = groups.LastOrDefault(r =>
                found.y - r[^1].y <= gap
                && Math.Abs(found.s - r[^1].s) <= move * Math.Max(1, (found.y - r[^1].y) / (double)step));
            if (run != null) run.Add(found);
            else groups.Add([found]);
        }
        if (groups.Count == 0) return null;
        var rows = groups.MaxBy(r => r.Count)!;
        // The layer edge must hold for at least this share of the rows.
        if (rows.Count * step < Share * paperHeight) return null;
        // Where the opaque sleeve starts on a row, from its outer side.
        int Side(int y)
        {
            for (int i = 0; i < w; i++)
            {
                var x = left ? i : w - 1 - i;
                // Side gives the first opaque column for the left, and one past it for the right,
                // so the result is an outline boundary; a row with no opaque pixel gives w or 0.
                if (px[(y * w + x) * 4 + 3] >= 128)
                    return left ? x : x + 1;
            }
            return left ? w : 0;
        }
        double Gray(int x, int y)
        {
            var p = (y * w + x) * 4;
            return 0.114 * px[p] + 0.587 * px[p + 1] + 0.299 * px[p + 2];
        }
        // The outline's outer side follows the sleeve's own edge.
        var outerX = left ? rows.Min(f => Side(f.y)) : rows.Max(f => Side(f.y));
        // The flap's top, a little above the first row the edge was found on.
        var margin = (int)Math.Round(TopReachMm * perMm);
        var top0 = rows[0].y;
        var rowTop = rows[0].y;
        var solid = false;
        // Climbs up while the sleeve's edge stays within half a millimetre of the flap's outer
        // side; a departure marks the flap's top.
        for (int y = rows[0].y - 1; y >= Math.Max(paper.top, rows[0].y - margin); y--)
            // As long as the sleeve's edge stays where the flap's is.
            if (Math.Abs(Side(y) - outerX) <= .5 * perMm) rowTop = y;
            else { solid = true; break; }
        if (solid)
        {
            top0 = rowTop;
        }
        else
        {
            // Otherwise the deepest dark step across the flap's middle.
            var middle = left ? paper.left + rows[0].s / 2 : paper.right - rows[0].s / 2;
            var darkening = 0.0;
            for (int y = rows[0].y - 1; y >= Math.Max(paper.top + edge, rows[0].y - margin); y--)
            {
                // The lower sample must stay inside the image.
                if (y + edge >= back.Height) continue;
                var dip = Math.Min(Gray(middle, y - edge), Gray(middle, y + edge)) - Gray(middle, y);
                if (dip >= EdgeDip && dip > darkening) (top0, darkening) = (y, dip);
            }
        }
        // The half pixel puts the outline on the pixel's centre.
        double End(double s) => left ? paper.left + s + 0.5 : paper.right - s + .5;
        var points = new List<Point>
        { new(outerX, top0), new(End(rows[0].s), top0) };
        points.AddRange(rows.Select(f => new Point(End(f.s), f.y)));
        var last = rows[^1];
        // The slope is taken over at least a millimetre of rows where there are any; otherwise
        // from the first row.
        var before = rows.LastOrDefault(f => last.y - f.y >= perMm, rows[0]);
        var slope = last.y > before.y
            ? (double)(last.s - before.s) / (last.y - before.y) : 0;
        var outerY = paper.bottom + 1;
        // Where the edge is running toward the sleeve's side and reaches it
        // before the bottom, the flap ends there.
        if (slope < -.2 && outerY - last.y <= gap + last.s / -slope)
        {
            // The row where the edge distance reaches zero, e.g. last.s 40 and slope −0.5 give
            // last.y + 80.
            var hole = last.y + last.s / -slope;
            if (hole < outerY)
            {
                points.Add(new(outerX, hole));
                return points;
            }
            // The edge runs on past the bottom, so it is cut at the bottom row at the distance it
            // would have there.
            points.Add(new(End(last.s + slope * (outerY - last.y)), outerY));
        }
        else
        {
            // If the last edge found lies more than a gap above the bottom, the flap ends at that
            // row rather than the bottom.
            if (outerY - last.y > gap) outerY = last.y;
            points.Add(new(End(last.s), outerY));
        }
        points.Add(new(outerX, outerY));
        return points;
    }

    /// <summary>The sleeve unfolded into one picture: the front's printed
    /// rows above the back with its flaps out, turned round.</summary>
    public static CutOut Unfold(CutOut front, CutOut back, IReadOnlyList<IReadOnlyList<MmPoint>> flaps)
        => UnfoldWithFold(front, back, flaps).Item1;

    /// <summary>The unfolded sleeve and the row where the back starts.</summary>
    public static (CutOut, int) UnfoldWithFold(
        CutOut front, CutOut back, IReadOnlyList<IReadOnlyList<MmPoint>> flaps)
    {
        var pieces = UnfoldedPieces(front, back, flaps);
        var width = pieces.Max(p => p.Item2 + p.Item1.Width);
        var height = pieces.Max(p => p.Item3 + p.Item1.Height);
        // The canvas starts all zero, so anything no piece covers stays clear.
        var image = new byte[width * height * 4];
        foreach (var (piece, left, top) in pieces)
            for (int y = 0; y < piece.Height; y++)
                Array.Copy(piece.Pixels, y * piece.Width * 4,
                    image, ((top + y) * width + left) * 4, piece.Width * 4);
        // The second piece's top is the row where the back starts.
        return (new CutOut(image, width, height, front.Dpi), pieces[1].Item3);
    }

    /// <summary>The front's printed rows and, below them, the back with its
    /// flaps out and turned round, each with where it lies; the two are
    /// centred on each other's paper.</summary>
    public static List<(CutOut, int, int)> UnfoldedPieces(
        CutOut front, CutOut back, IReadOnlyList<IReadOnlyList<MmPoint>> flaps)
    {
        // Resolutions may differ by up to a hundredth before the two can't be laid together.
        if (Math.Abs(back.Dpi - front.Dpi) > front.Dpi / 100)
            throw new InvalidOperationException(
                "The sleeve's front and back were scanned at different resolutions.");
        var backTurned = Turned(Flapped(back, flaps, out var panel));
        // Turning half a turn sends x to width − 1 − x, so the paper's right becomes the turned
        // left.
        var turnedLeft = backTurned.Width - 1 - panel.right;
        var turnedTop = backTurned.Height - 1 - panel.bottom;
        var turnedRight = backTurned.Width - 1 - panel.left;
        var (frontLeft, frontTop, frontRight, frontBottom) = Paper(
            (x, y) => front.Pixels[(y * front.Width + x) * 4 + 3] >= 128,
            front.Width, front.Height);
        // The shift that centres the two papers on each other, e.g. back paper 100–900 against
        // front 50–850 gives 50; the piece further left is moved right by it.
        var offset = (int)Math.Round(((turnedLeft + turnedRight) - (frontLeft + frontRight)) / 2.0);
        var frontAt = Math.Max(0, offset);
        var backAt = Math.Max(0, -offset);
        var printedEnd = frontBottom + 1;
        var backRows = backTurned.Height - turnedTop;
        // The front is kept down to its paper's bottom row, the back from its paper's top row on.
        return [(Rows(front, 0, printedEnd), frontAt, 0), (Rows(backTurned, turnedTop, backRows),
            backAt, printedEnd)];
    }

    /// <summary>The same two pieces with the flaps left off the back: the
    /// front's printed rows, the back turned round below them, and each
    /// folded-out flap as its own piece, as far as it reaches below the
    /// back's paper top.</summary>
    public static List<(CutOut, int, int)> LaidPieces(
        CutOut front, CutOut back, IReadOnlyList<IReadOnlyList<MmPoint>> flaps)
    {
        if (Math.Abs(back.Dpi - front.Dpi) > front.Dpi / 100)
            throw new InvalidOperationException(
                "The sleeve's front and back were scanned at different resolutions.");
        var folded = FoldedOut(back, flaps);
        var flapped = folded.Back;
        // Where the flaps fold out to is cleared; they come as pieces of
        // their own.
        foreach (var (cut, covered, left, top) in folded.Covered)
            for (int y = 0; y < cut.Height; y++)
                for (int x = 0; x < cut.Width; x++)
                    if (covered[y * cut.Width + x])
                        Array.Clear(flapped.Pixels, ((top + y) * flapped.Width + left + x) * 4, 4);
        var turned = Turned(flapped);
        var width = turned.Width;
        var height = turned.Height;
        // Where the turned back's paper lies.
        var turnedLeft = width - 1 - folded.Panel.Right;
        var turnedTop = height - 1 - folded.Panel.Bottom;
        var turnedRight = width - 1 - folded.Panel.Left;
        var (paperLeft, paperTop, paperRight, paperBottom) = Paper(
            (x, y) => front.Pixels[(y * front.Width + x) * 4 + 3] >= 128,
            front.Width, front.Height);
        var offset = (int)Math.Round(((turnedLeft + turnedRight) - (paperLeft + paperRight)) / 2.0);
        var frontAt = Math.Max(0, offset);
        var backAt = Math.Max(0, -offset);
        var printedStart = paperBottom + 1;
        List<(CutOut, int, int)> pieces =
        [
            (Rows(front, 0, printedStart), frontAt, 0),
            (Rows(turned, turnedTop, height - turnedTop), backAt, printedStart),
        ];
        // Each flap turned with the back, without the rows above the back's paper.
        foreach (var (cut, _, left, top) in folded.Covered)
        {
            // Where the cut lands once the whole canvas is turned half a turn.
            var cutLeft = width - left - cut.Width;
            var cutTop = height - top - cut.Height;
            // Rows of the turned flap above the back's paper top are left off, as the back piece
            // starts there.
            var skipped = Math.Max(0, turnedTop - cutTop);
            if (skipped < cut.Height)
                pieces.Add((Rows(Turned(cut), skipped, cut.Height - skipped),
                    backAt + cutLeft, printedStart + cutTop + skipped - turnedTop));
        }
        return pieces;
    }

    /// <summary>Where the back lies on the canvas its folded-out flaps need,
    /// <c>(left, top)</c>, and that canvas's width and height, in scan pixels.</summary>
    public static (int left, int top, int width, int height) FlappedRoom(
        CutOut back, IReadOnlyList<IReadOnlyList<MmPoint>> flaps)
        => FoldedOut(back, flaps) is var (folded, _, _, (left, top)) ? (left, top, folded.Width, folded.Height) : default;

    /// <summary>How the laid pieces fit: the front's printed rows, where the
    /// back lies on its flapped canvas and that canvas's size, the rows below
    /// the back's paper, and which pixels of the turned back, from its paper
    /// top on, the folded-out flaps cover.</summary>
    public static (int printedRows, (int left, int top, int width, int height) room, int fromBottom, bool[] island)
        LaidShape(CutOut front, CutOut back, IReadOnlyList<IReadOnlyList<MmPoint>> flaps)
    {
        var folded = FoldedOut(back, flaps);
        var backFlapped = folded.Back;
        var (frontLeft, frontTop, frontRight, frontBottom) = Paper(
            (x, y) => front.Pixels[(y * front.Width + x) * 4 + 3] >= 128,
            front.Width, front.Height);
        var width = backFlapped.Width;
        var height = backFlapped.Height;
        var fromBottom = height - 1 - folded.Panel.Bottom;
        var count = width * height;
        var island = new bool[width * (height - fromBottom)];
        foreach (var (cut, covered, left, top) in folded.Covered)
            for (int y = 0; y < cut.Height; y++)
                for (int x = 0; x < cut.Width; x++)
                    if (covered[y * cut.Width + x])
                    {
                        // The pixel's place in the turned canvas, counted from the turned paper
                        // top, which is fromBottom rows down.
                        var at = count - 1 - ((top + y) * width + left + x) - fromBottom * width;
                        if (at >= 0 && at < island.Length) island[at] = true;
                    }
        return (frontBottom + 1, (folded.Room.left, folded.Room.top, width, height),
            fromBottom, island);
    }

    /// <summary>The piece with the covered pixels made clear.</summary>
    public static CutOut Cleared(CutOut piece, bool[] covered)
    {
        var pixels = (byte[])piece.Pixels.Clone();
        // Only as many pixels as both the mask and the piece hold are cleared.
        for (int i = 0; i < Math.Min(covered.Length, piece.Width * piece.Height); i++)
            if (covered[i]) Array.Clear(pixels, i * 4, 4);
        return piece with { Pixels = pixels };
    }

    /// <summary>The back with its flaps folded out.</summary>
    public static CutOut WithFlapsOut(CutOut back, IReadOnlyList<IReadOnlyList<MmPoint>> flaps)
        => Flapped(back, flaps, out _);

    /// <summary>Rows of a cut out, from one on, so many of them.</summary>
    private static CutOut Rows(CutOut cut, int from, int count)
    {
        var image = new byte[cut.Width * count * 4];
        // Copies count whole rows starting at row from.
        Array.Copy(cut.Pixels, from * cut.Width * 4, image, 0, image.Length);
        return cut with { Pixels = image, Height = count };
    }

    /// <summary>The flaps found on each scan, for as long as the scan lives.</summary>
    private static readonly ConditionalWeakTable<CutOut, KeptFlaps> Flaps = new();

    /// <summary>The flaps <see cref="DiskSleeves.FindFlaps"/> found, so the
    /// same back always gives the same answer while it is in memory.</summary>
    private sealed record KeptFlaps(List<List<MmPoint>> Outlines);

    private static CutOut Flapped(CutOut back, IReadOnlyList<IReadOnlyList<MmPoint>> flaps,
        out (int left, int top, int right, int bottom) panel)
    {
        // The cache key covers the pixel hash, size, resolution and every outline point in
        // round-trip form, so any change to the scan or a flap gives a different key.
        var content = new StringBuilder(Convert.ToHexString(SHA256.HashData(back.Pixels)));
        content.Append($"|{back.Width}x{back.Height}@{back.Dpi:R}");
        foreach (var flap in flaps)
        {
            content.Append('|');
            foreach (var p in flap) content.Append($"{p.X:R},{p.Y:R};");
        }
        var kept = ScanMemory.Remember(
            $"folded|{content}", () =>
            {
                var flapped = FlappedFresh(back, flaps, out var freshPanel);
                return new Folded(flapped, freshPanel);
            },
            f => f.Back.Pixels.Length, "", FoldedStored);
        panel = kept.Panel;
        // The pixels are cloned so callers can draw on the result without changing the remembered
        // copy.
        return kept.Back with { Pixels = (byte[])kept.Back.Pixels.Clone() };
    }

    /// <summary>The back with its flaps folded out and printed onto the
    /// canvas, and where its paper lies there.</summary>
    private static CutOut FlappedFresh(CutOut back, IReadOnlyList<IReadOnlyList<MmPoint>> flaps,
        out (int left, int top, int right, int bottom) panel)
    {
        var (folded, covered, paper, _) = FoldedOut(back, flaps);
        var pixels = folded.Pixels;
        foreach (var (cut, coveredCut, left, top) in covered)
            for (int y = 0; y < cut.Height; y++)
                for (int x = 0; x < cut.Width; x++)
                    if (coveredCut[y * cut.Width + x])
                        Array.Copy(cut.Pixels, (y * cut.Width + x) * 4,
                            pixels, ((top + y) * folded.Width + left + x) * 4, 4);
        panel = paper;
        return folded;
    }

    /// <summary>The back set on a canvas with room for its flaps, each flap
    /// mirrored about its hinge into canvas pixels and trimmed to its own
    /// bounds; the back's paper on the canvas, <c>(left, top, right, bottom)</c>;
    /// and where the back lies on the canvas.</summary>
    private static (CutOut Back, List<(CutOut Cut, bool[] Covered, int Left, int Top)> Covered,
        (int Left, int Top, int Right, int Bottom) Panel, (int left, int top) Room)
        FoldedOut(CutOut back, IReadOnlyList<IReadOnlyList<MmPoint>> flaps)
    {
        var perMm = back.Dpi / 25.4;
        var w = back.Width;
        var h = back.Height;
        var paper = Paper((x, y) => back.Pixels[(y * w + x) * 4 + 3] >= 128, w, h);
        // Each flap's outline in back-picture pixels, and the paper side it
        // lies nearest.
        var outlines = flaps.Where(f => f.Count >= 3)
            .Select(f => f.Select(p => new Point((p.X + w / perMm / 2) * perMm,
                (p.Y + h / perMm / 2) * perMm)).ToList()).ToList();
        var sides = outlines.Select(o =>
        {
            var meanX = o.Average(p => p.X);
            var meanY = o.Average(p => p.Y);
            // The side whose edge lies nearest the outline's mean point is the one the flap folds
            // about; ties go to the earlier entry.
            return new[]
        {
            (side: 0, push: meanX - paper.left), (side: 1, push: paper.right + 1 - meanX),
            (side: 2, push: meanY - paper.top), (side: 3, push: paper.bottom + 1 - meanY),
        }.MinBy(s => s.push).side;
        }).ToList();
        // The hinge is the outline's extreme coordinate on the side it faces: its least X for the
        // left side, its greatest X for the right, and likewise in Y.
        var hinge = outlines.Select((o, k) => sides[k] switch
        {
            0 => o.Min(p => p.X), 1 => o.Max(p => p.X),
            2 => o.Min(p => p.Y), _ => o.Max(p => p.Y),
        }).ToList();
        // The margins: as far as a flap reaches past the scan once folded
        // about its hinge.
        var marginLeft = 0; var marginRight = 0; var marginTop = 0; var marginBottom = 0;
        for (int k = 0; k < outlines.Count; k++)
        {
            var o = outlines[k];
            var s = hinge[k];
            switch (sides[k])
            {
                // Folding about a hinge at s sends x to 2s − x, so the flap's farthest point lands
                // at 2s − max X; past the left edge that needs max X − 2s columns, e.g. hinge 5
                // and max X 40 need 30.
                case 0: marginLeft = Math.Max(marginLeft, (int)Math.Ceiling(o.Max(p => p.X) - 2 * s)); break;
                // Mirror of the left case: the far point 2s − min X may run past the scan's width
                // w.
                case 1: marginRight = Math.Max(marginRight, (int)Math.Ceiling(2 * s - o.Min(p => p.X) - w)); break;
                case 2: marginTop = Math.Max(marginTop, (int)Math.Ceiling(o.Max(p => p.Y) - 2 * s)); break;
                default: marginBottom = Math.Max(marginBottom, (int)Math.Ceiling(2 * s - o.Min(p => p.Y) - h)); break;
            }
        }
        var width = marginLeft + w + marginRight;
        var height = marginTop + h + marginBottom;
        var image = new byte[width * height * 4];
        for (int y = 0; y < h; y++)
            Array.Copy(back.Pixels, y * w * 4, image, ((marginTop + y) * width + marginLeft) * 4, w * 4);
        var covered = new List<(CutOut, bool[], int, int)>();
        for (int k = 0; k < outlines.Count; k++)
        {
            var o = outlines[k];
            var s = hinge[k];
            var fromX = Math.Max(0, (int)Math.Floor(o.Min(p => p.X)));
            var toX = Math.Min(w - 1, (int)Math.Ceiling(o.Max(p => p.X)));
            var fromY = Math.Max(0, (int)Math.Floor(o.Min(p => p.Y)));
            var toY = Math.Min(h - 1, (int)Math.Ceiling(o.Max(p => p.Y)));
            var moved = new List<(int x, int y, int at)>();
            for (int y1 = fromY; y1 <= toY; y1++)
            for (int x1 = fromX; x1 <= toX; x1++)
                if (Winding(o, new(x1 + .5, y1 + .5)))
                {
                    // Mirrored in the turn about the hinge line.
                    var (mx, my) = sides[k] is (0 or 1)
                        ? ((int)Math.Floor(2 * s - (x1 + .5)), y1)
                        : (x1, (int)Math.Floor(2 * s - (y1 + .5)));
                    mx += marginLeft;
                    my += marginTop;
                    // Mirrored pixels that still fall outside the canvas are dropped.
                    if (mx >= 0 && mx < width && my >= 0 && my < height)
                        moved.Add((mx, my, (y1 * w + x1) * 4));
                }
            // The folded flap, cut to its own bounds, with which of its
            // pixels it covers.
            if (moved.Count == 0) continue;
            var left = moved.Min(m => m.x);
            var top = moved.Min(m => m.y);
            var cutWidth = moved.Max(m => m.x) - left + 1;
            var cutHeight = moved.Max(m => m.y) - top + 1;
            var cutPixels = new byte[cutWidth * cutHeight * 4];
            var cutCovered = new bool[cutWidth * cutHeight];
            foreach (var (x2, y2, at) in moved)
            {
                var flat = (y2 - top) * cutWidth + x2 - left;
                Array.Copy(back.Pixels, at, cutPixels, flat * 4, 4);
                cutCovered[flat] = true;
            }
            covered.Add((new CutOut(cutPixels, cutWidth, cutHeight, back.Dpi), cutCovered, left, top));
        }
        var panel = (paper.left + marginLeft, paper.top + marginTop,
            paper.right + marginLeft, paper.bottom + marginTop);
        return (new CutOut(image, width, height, back.Dpi), covered, panel, (marginLeft, marginTop));
    }

    /// <summary>The cut out turned half a turn.</summary>
    private static CutOut Turned(CutOut cut)
    {
        var pixels = new byte[cut.Pixels.Length];
        var count = cut.Width * cut.Height;
        // Reversing the pixel order turns the picture half a turn.
        for (int i = 0; i < count; i++)
            Array.Copy(cut.Pixels, i * 4, pixels, (count - 1 - i) * 4, 4);
        return cut with { Pixels = pixels };
    }

    /// <summary>Whether a point is inside a polygon by its winding count.</summary>
    internal static bool Winding(IReadOnlyList<Point> polygon, Point p)
    {
        var winding = 0;
        for (int i = 0; i < polygon.Count; i++)
        {
            var p1 = polygon[i];
            var p2 = polygon[(i + 1) % polygon.Count];
            var cross = (p2.X - p1.X) * (p.Y - p1.Y) - (p.X - p1.X) * (p2.Y - p1.Y);
            // Edges crossing the point's row upward count up and downward count down; a row on a
            // vertex counts once, so non-zero means inside.
            if (p1.Y <= p.Y) { if (p2.Y > p.Y && cross > 0) winding++; }
            else if (p2.Y <= p.Y && cross < 0) winding--;
        }
        return winding != 0;
    }

    /// <summary>The version of the kept flapped back.</summary>
    internal const int FoldedVersion = 2;

    /// <summary>The version of the kept unfolded pieces.</summary>
    internal const int UnfoldedVersion = 3;

    /// <summary>The version of the kept flaps.</summary>
    internal const int FlapsVersion = 2;

    /// <summary>The flapped back kept as an image and its numbers beside it.</summary>
    private static readonly Stored<Folded> FoldedStored = new("folded", FoldedVersion,
        at =>
        {
            var (width, height, dpi, left, top, right, bottom)
                = TempStore.ReadJson<FoldedNumbers>(at);
            var cut = TempStore.ReadCut(at, dpi, "");
            // Kept files whose picture size differs from the stored numbers are refused.
            if (cut.Width != width || cut.Height != height)
                throw new System.IO.InvalidDataException($"{at}.png is not the size kept");
            return new Folded(cut, (left, top, right, bottom));
        },
        (folded, at) =>
        {
            TempStore.WriteCut(folded.Back, at, "");
            TempStore.WriteJson(at, new FoldedNumbers(
                folded.Back.Width, folded.Back.Height, folded.Back.Dpi,
                folded.Panel.Left, folded.Panel.Top, folded.Panel.Right, folded.Panel.Bottom));
        });

    /// <summary>The back with its flaps out, and where its paper lies.</summary>
    private sealed record Folded(CutOut Back, (int Left, int Top, int Right, int Bottom) Panel);
    private sealed record FoldedNumbers(
        int Width, int Height, double Dpi, int Left, int Top, int Right, int Bottom);

    /// <summary>The unfolded scan's pieces, their pixels and numbers kept
    /// under one name the way the flapped back's are.</summary>
    internal static readonly Stored<List<(CutOut Image, int Left, int Top)>> UnfoldedStored
        = new("unfolded", UnfoldedVersion,
            at => TempStore.ReadJson<List<PieceNumbers>>(at)
                .Select((n, i) =>
                {
                    var image = TempStore.ReadCut(at, n.Dpi, $".{i}");
                    if (image.Width != n.Width || image.Height != n.Height)
                        throw new System.IO.InvalidDataException($"{at}.{i}.png is not the size kept");
                    return (image, n.X, n.Y);
                }).ToList(),
            (pieces, at) =>
            {
                // Each piece is written under its index, which is how reading pairs it with its
                // numbers.
                for (int i = 0; i < pieces.Count; i++) TempStore.WriteCut(pieces[i].Image, at, $".{i}");
                TempStore.WriteJson(at, pieces.Select(p => new PieceNumbers(
                    p.Image.Width, p.Image.Height, p.Image.Dpi, p.Left, p.Top)).ToList());
            });

    private sealed record PieceNumbers(int Width, int Height, double Dpi, int X, int Y);
}
