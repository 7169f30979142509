using System.IO;
using ArchiveTools.Shared.Processing.Imaging;
using ArchiveTools.Shared.Processing.Stitching;

namespace DiskScan.Disks;

/// <summary>Joining the pieces of a scan into one image, laying them out on a page, and
/// cutting crops out of scans.</summary>
public static partial class DiskStitch
{
    // What kept imagery was made by, so anything kept until the next run is thrown away once
    // the code changes the shape of what it would return.
    internal const int JoinVersion = 1;
    internal const int ArrangeVersion = 1;

    /// <summary>A scan laid where it is without stitching: placed by its middle, in
    /// millimetres, and kept as where the join put it too.</summary>
    public static StitchPiece Laid(string source, CutOut piece, double x, double y) => new()
    {
        Source = source,
        X = (x + piece.Width / 2.0) / (piece.Dpi / 25.4),
        Y = (y + piece.Height / 2.0) / (piece.Dpi / 25.4),
        JoinedX = (x + piece.Width / 2.0) / (piece.Dpi / 25.4),
        JoinedY = (y + piece.Height / 2.0) / (piece.Dpi / 25.4)
    };

    /// <summary>Joins the pieces into one image and tells back where each piece ended up in
    /// it, in millimetres from its middle with the angle it was turned by.</summary>
    /// <param name="mode">How the pieces are put together.</param>
    /// <returns>The joined scan and, for each of the given pieces and in the same order, where
    /// it now is: millimetres from the scan's own corner and the angle it is turned by.</returns>
    public static (CutOut Join, List<(double X, double Y, double Angle)> Placed) Join(IReadOnlyList<(CutOut Cut, StitchPiece Piece)> pieces,
        StitchMode mode, IProgress<(string Msg, double Fraction)>? progress = null, CancellationToken token = default)
    {
        // An empty list is refused here rather than left to the page sizing, which would fail on
        // Min over no corners.
        if (pieces.Count == 0)
            throw new InvalidOperationException("There is nothing to join.");
        var dpi = pieces[0].Cut.Dpi;
        // Resolutions within one percent of the first piece's count as the same: at 600 dpi
        // anything from 594 to 606 passes. The first piece's dpi is the one the result carries.
        if (pieces.Any(p => Math.Abs(p.Cut.Dpi - dpi) > dpi / 100))
            throw new InvalidOperationException("The pieces were scanned at different resolutions.");
        // Kept by what they are made of and how they are turned, so putting the same pieces back
        // together is only done once, including the layout worked out to go with them.
        return ScanMemory.Remember("join|" + KeyOf(pieces, mode), () => new Made(mode == StitchMode.Layered
            ? Flattened(pieces, dpi, token)
            : JoinFresh(pieces, mode, dpi, progress, token)), m => m.Join.Join.Pixels.Length, "", JoinStored).Join;
    }

    /// <summary>
    /// Paints the pieces out onto a page at where they sit, corner over corner where they
    /// overlap, in what order they are given and transparent everywhere else.
    /// </summary>
    /// <param name="pieces">Each scan and where it is turned out to be.</param>
    /// <param name="dpi">The scans' resolution, which the ones to be joined are already at.</param>
    /// <returns>The size of the page, the page, and where each piece ended up in it, in millimetres
    /// from the page's corner and the angle it is upright by.</returns>
    private static (CutOut Cut, List<(double X, double Y, double Angle)> Placed) Flattened(IReadOnlyList<(CutOut Cut, StitchPiece Piece)> pieces,
        double dpi, CancellationToken token)
    {
        // Pixels per millimetre. Every position in StitchPiece is in millimetres and is turned
        // into pixels here.
        var perMm = dpi / 25.4;
        // Each piece is laid down where it sits, turning about its middle, and remembers how its
        // own pixel space maps into the page.
        var laid = pieces.Select(p =>
        {
            var a = p.Piece.Angle * Math.PI / 180;
            return (Cut: p.Cut, X: p.Piece.X * perMm, Y: p.Piece.Y * perMm, Cos: Math.Cos(a), Sin: Math.Sin(a));
        }).ToList();
        // The page is as big as it takes to keep every corner of every piece as well.
        var corners = laid.SelectMany(l =>
        {
            var hw = l.Cut.Width / 2.0;
            var hh = l.Cut.Height / 2.0;
            return new[] { (-hw, -hh), (hw, -hh), (hw, hh), (-hw, hh) }
                .Select(c => (X: l.X + l.Cos * c.Item1 - l.Sin * c.Item2, Y: l.Y + l.Sin * c.Item1 + l.Cos * c.Item2));
        }).ToList();
        // The small nudge keeps a corner that lies a rounding error below a whole pixel from
        // adding a column. For example, 9.9999995 floors to 10 rather than 9.
        var left = Math.Floor(corners.Min(c => c.X) + 1e-6);
        var top = Math.Floor(corners.Min(c => c.Y) + 1e-6);
        // The page is always at least one pixel each way, even if every piece has no size.
        int width = Math.Max(1, (int)Math.Ceiling(corners.Max(c => c.X) - 1e-6 - left));
        int height = Math.Max(1, (int)Math.Ceiling(corners.Max(c => c.Y) - 1e-6 - top));
        // The page is built in premultiplied form: laying a piece over part already written
        // blends the corner the same as anywhere else. A sample that falls within a hair of a
        // pixel is snapped onto it, so a turn that stays on the pixel grid is not blurred.
        var sheet = new double[width * height * 4];
        // Pieces are painted one after another. Only the rows within one piece run in parallel,
        // and each row writes only its own pixels.
        foreach (var l in laid)
        {
            token.ThrowIfCancellationRequested();
            int w = l.Cut.Width, h = l.Cut.Height;
            var src = l.Cut.Pixels;
            double hw = w / 2.0, hh = h / 2.0;
            Parallel.For(0, height, y =>
            {
                for (int x = 0; x < width; x++)
                {
                    // Where this page pixel is, taken back into the piece.
                    var dx = left + x + 0.5 - l.X;
                    var dy = top + y + 0.5 - l.Y;
                    // This is the inverse of the turn used for the corners above: the page offset
                    // is turned back by the piece's angle and moved to its pixel grid. The 0.5
                    // shifts from pixel centres to pixel indices.
                    double gx = l.Cos * dx + l.Sin * dy + hw - 0.5, gy = -l.Sin * dx + l.Cos * dy + hh - 0.5;
                    // The bounds reach one pixel past each edge, so a page pixel half over the rim
                    // still takes the edge pixels at partial weight rather than being cut off.
                    if (gx <= -1 || gy <= -1 || gx >= w || gy >= h)
                        continue;
                    // Bilinear over the four neighbours, each by the opacity of the piece there.
                    int x0 = (int)Math.Floor(gx), y0 = (int)Math.Floor(gy);
                    double fx = gx - x0, fy = gy - y0;
                    // This snaps a sample that is within a hair of a pixel. A sample just short of
                    // the next pixel moves onto it with no weight left over, so 0 and 90 degree
                    // turns copy pixels exactly.
                    if (fx < 1e-6) fx = 0; else if (fx > 1 - 1e-6) { x0++; fx = 0; }
                    if (fy < 1e-6) fy = 0; else if (fy > 1 - 1e-6) { y0++; fy = 0; }
                    double pr = 0, pg = 0, pb = 0, pa = 0;
                    for (int n = 0; n < 4; n++)
                    {
                        int sx = x0 + (n & 1), sy = y0 + (n >> 1);
                        var weight = ((n & 1) == 0 ? 1 - fx : fx) * ((n >> 1) == 0 ? 1 - fy : fy);
                        // Neighbours that have no weight or fall outside the piece are left out.
                        // pa then stays below one near the rim, which is what fades the edge into
                        // the page.
                        if (weight <= 0 || sx < 0 || sy < 0 || sx >= w || sy >= h)
                            continue;
                        int s = (sy * w + sx) * 4;
                        // The opacity is scaled to 0..1 and multiplied in, so the sums pr, pg and
                        // pb are already premultiplied by alpha.
                        double a = src[s + 3] / 255.0 * weight;
                        pr += src[s] * a;
                        pg += src[s + 1] * a;
                        pb += src[s + 2] * a;
                        pa += a;
                    }
                    if (pa <= 0)
                        continue;                                         // Over what was already there.
                    int o = (y * width + x) * 4;
                    double rem = 1 - pa;
                    // This is the premultiplied "over" step. A later piece covers an earlier one
                    // by its own opacity, so list order decides what ends up on top.
                    sheet[o] = pr + sheet[o] * rem;
                    sheet[o + 1] = pg + sheet[o + 1] * rem;
                    sheet[o + 2] = pb + sheet[o + 2] * rem;
                    sheet[o + 3] = pa + sheet[o + 3] * rem;
                }
            });
        }
        var made = new byte[width * height * 4];
        Parallel.For(0, height, y =>
        {
            for (int i = y * width * 4, end = (y + 1) * width * 4; i < end; i += 4)
            {
                double a = sheet[i + 3];
                // Pixels that nothing covered stay all zero, which means fully transparent.
                if (a <= 0)
                    continue;
                // Dividing by alpha undoes the premultiplying before the bytes are stored.
                made[i] = (byte)Math.Clamp(Math.Round(sheet[i] / a), 0, 255);
                made[i + 1] = (byte)Math.Clamp(Math.Round(sheet[i + 1] / a), 0, 255);
                made[i + 2] = (byte)Math.Clamp(Math.Round(sheet[i + 2] / a), 0, 255);
                made[i + 3] = (byte)Math.Clamp(Math.Round(a * 255), 0, 255);
            }
        });
        // Where each one ended up, back in millimetres from this page's corner and upright.
        var placed = pieces.Select((p, n) => ((laid[n].X - left) / perMm, (laid[n].Y - top) / perMm, p.Piece.Angle)).ToList();
        return (new CutOut(made, width, height, dpi), placed);
    }

    /// <summary>Joins the pieces by matching what they show, starting from where each one is
    /// placed now, and composes them onto one page.</summary>
    private static (CutOut Join, List<(double X, double Y, double Angle)> Placed) JoinFresh(
        IReadOnlyList<(CutOut Cut, StitchPiece Piece)> pieces, StitchMode mode, double dpi,
        IProgress<(string Msg, double Fraction)>? progress, CancellationToken token)
    {
        var perMm = dpi / 25.4;
        // Each piece is cut free of its transparent surroundings first.
        var flattened = FlattenedAll(pieces.Select(p => p.Cut).ToList());
        // Each piece starts from where it is placed now, by its corner in pixels.
        var alignment = Aligner.Align(pieces.Select((p, n) =>
        {
            // The Unused mask goes along so that matching ignores what was transparent in the
            // cut-out.
            var (raster, unused) = flattened[n];
            var half = p.Cut.Width / 2.0;
            var halfY = p.Cut.Height / 2.0;
            double cos = Math.Cos(p.Piece.Angle * Math.PI / 180), sin = Math.Sin(p.Piece.Angle * Math.PI / 180);
            double at = p.Piece.X * perMm, atY = p.Piece.Y * perMm;
            return new StitchInput
            {
                Image = raster,
                Unused = unused,
                Placed = Similarity.Of(p.Piece.Angle, 1, at - (cos * half - sin * halfY), atY - (sin * half + cos * halfY))
            };
        }).ToList(), progress, token, mode != StitchMode.Matched, false);
        var result = Compositor.Compose(alignment, StitchEdges.Leave, progress, token);
        var sheet = result.Sheet;
        var covered = result.Covered;
        // What the composition covered is written through opaque; the rest stays transparent.
        var pixels = new byte[sheet.Width * sheet.Height * 4];
        Parallel.For(0, sheet.Height, y =>
        {
            for (int i = y * sheet.Width; i < (y + 1) * sheet.Width; i++)
            {
                // Only pixels that the composition covered are written, and they are written fully
                // opaque. Everything else stays zero.
                if (!covered[i])
                    continue;
                int s = i * sheet.Channels;
                // A one-channel sheet is spread into grey across the red, green and blue bytes.
                if (sheet.Channels == 1)
                    pixels[i * 4] = pixels[i * 4 + 1] = pixels[i * 4 + 2] = sheet.Pixels[s];
                else
                {
                    pixels[i * 4] = sheet.Pixels[s];
                    pixels[i * 4 + 1] = sheet.Pixels[s + 1];
                    pixels[i * 4 + 2] = sheet.Pixels[s + 2];
                }
                pixels[i * 4 + 3] = 255;
            }
        });
        // Where each one landed, or where it already was if it was not placed.
        var placed = pieces.Select((p, n) => result.Places.TryGetValue(n, out var s)
            ? s.Apply(p.Cut.Width / 2.0, p.Cut.Height / 2.0) is var at
                ? (at.X / perMm, at.Y / perMm, s.Degrees)
                : (p.Piece.X, p.Piece.Y, p.Piece.Angle)
            : (p.Piece.X, p.Piece.Y, p.Piece.Angle)).ToList();
        return (new CutOut(pixels, sheet.Width, sheet.Height, dpi), placed);
    }

    /// <summary>Joins the pieces that match one another into groups and sets the groups, and
    /// then any piece that joined nothing, side by side in a row.</summary>
    /// <param name="pieces">Each scan and the source it came from.</param>
    /// <returns>One placement per piece in the same order.</returns>
    /// <remarks>Each is cut free of its transparent surroundings first.</remarks>
    public static List<StitchPiece> Arrange(IReadOnlyList<(CutOut Cut, string Source)> pieces,
        IProgress<(string Msg, double Fraction)>? progress = null, CancellationToken token = default)
    {
        if (pieces.Count == 0)
            throw new InvalidOperationException("There is nothing to lay out.");
        var dpi = pieces[0].Cut.Dpi;
        if (pieces.Any(p => Math.Abs(p.Cut.Dpi - dpi) > dpi / 100))
            throw new InvalidOperationException("The pieces were scanned at different resolutions.");
        var perMm = dpi / 25.4;
        // Each is cut out first.
        var inputs = FlattenedAll(pieces.Select(p => p.Cut).ToList()).Select(f => new StitchInput
        {
            Image = f.Image,
            Unused = f.Unused
        }).ToList();
        // The pieces not yet laid down in a cluster of their own. What has joined up is taken
        // out of the pool, so no piece is in two clusters; a first piece that joins nothing
        // is dropped from the pool and laid out on its own later.
        var groups = new List<Dictionary<int, Similarity>>();
        // These are indices into pieces, not into the inputs handed to the aligner.
        var left = Enumerable.Range(0, pieces.Count).ToList();
        while (left.Count > 1)
        {
            // The first piece that is left is always put first, so the aligner's indices line up
            // with the order of left.
            var inputsLeft = new List<StitchInput> { inputs[left[0]] };
            inputsLeft.AddRange(left.Skip(1).Select(n => inputs[n]));
            var alignment = Aligner.Align(inputsLeft, progress, token, false, true);
            // If no match was found, or only the first piece got a place, that first piece is
            // dropped from the pool. The loop always shrinks, so it ends.
            if (alignment.Matches.Count == 0 || alignment.Places.Count < 2)
            {
                left.RemoveAt(0);
                continue;
            }
            // The aligner's keys are positions within left, so they are mapped back to the indices
            // of the pieces.
            var group = alignment.Places.ToDictionary(p => left[p.Key], p => p.Value);
            groups.Add(group);
            // Every grouped piece leaves the pool, so no piece lands in two groups.
            left.RemoveAll(group.ContainsKey);
        }
        // Each cluster is set down to one side of the last, with a margin, its top level with
        // the first one's.
        var placed = new StitchPiece[pieces.Count];
        double nextX = 0, top = 0;
        bool anything = false;
        foreach (var group in groups)
        {
            // A group's extent is taken from all four turned corners of every piece in it.
            var corners = group.SelectMany(p => new PointD[]
            {
                p.Value.Apply(0, 0), p.Value.Apply(pieces[p.Key].Cut.Width, 0),
                p.Value.Apply(0, pieces[p.Key].Cut.Height), p.Value.Apply(pieces[p.Key].Cut.Width, pieces[p.Key].Cut.Height)
            }).ToList();
            var lowX = corners.Min(c => c.X) / perMm;
            var lowY = corners.Min(c => c.Y) / perMm;
            var highX = corners.Max(c => c.X) / perMm;
            double cluster = lowX, clusterTop = lowY;
            if (!anything)
                top = clusterTop;
            // The first group stays where the aligner put it. Each later group starts 5 mm past
            // the right edge of the one before and is shifted so its top matches the first group's
            // top.
            double addX = anything ? nextX + 5 - cluster : 0, addY = top - clusterTop;
            foreach (var p in group)
            {
                var center = p.Value.Apply(pieces[p.Key].Cut.Width / 2.0, pieces[p.Key].Cut.Height / 2.0);
                placed[p.Key] = new StitchPiece
                {
                    Source = pieces[p.Key].Source,
                    X = center.X / perMm + addX,
                    Y = center.Y / perMm + addY,
                    Angle = p.Value.Degrees
                };
            }
            nextX = highX + addX;
            anything = true;
        }
        // Pieces that joined no group go in a row to the right, upright, with a 5 mm gap between
        // each. They also use the first group's top, or 0 if there was no group.
        for (int n = 0; n < pieces.Count; n++)
        {
            if (placed[n] is null)
            {
                var w = pieces[n].Cut.Width / perMm;
                var h = pieces[n].Cut.Height / perMm;
                var x = (anything ? nextX + 5 : 0) + w / 2;
                placed[n] = new StitchPiece { Source = pieces[n].Source, X = x, Y = top + h / 2 };
                nextX = x + w / 2;
                anything = true;
            }
        }
        // Where each piece was laid is also kept as where the join put it.
        foreach (var p in placed)
            p.JoinedX = p.X;
        foreach (var p in placed)
            p.JoinedY = p.Y;
        foreach (var p in placed)
            p.JoinedAngle = p.Angle;
        return placed.ToList();
    }

    /// <summary>Where pieces are once lined up against one another: the first piece that can
    /// be aligned stays where it is and the others that align are moved along with it, while
    /// any that cannot be aligned stay where they are.</summary>
    /// <param name="pieces">Each scan and where it is now.</param>
    /// <returns>One placement per piece in the same order, or where it already was when nothing
    /// can be visibly aligned to it.</returns>
    public static List<(double X, double Y, double Angle)> LinedUp(IReadOnlyList<(CutOut Cut, StitchPiece Piece)> pieces,
        IProgress<(string Msg, double Fraction)>? progress = null, CancellationToken token = default)
    {
        if (pieces.Count == 0)
            throw new InvalidOperationException("There is nothing to line up.");
        var dpi = pieces[0].Cut.Dpi;
        if (pieces.Any(p => Math.Abs(p.Cut.Dpi - dpi) > dpi / 100))
            throw new InvalidOperationException("The pieces were scanned at different resolutions.");
        var perMm = dpi / 25.4;
        // Each is cut out of its surroundings first.
        var flattened = FlattenedAll(pieces.Select(p => p.Cut).ToList());
        var inputs = pieces.Select((p, n) =>
        {
            var (raster, unused) = flattened[n];
            var half = p.Cut.Width / 2.0;
            var halfY = p.Cut.Height / 2.0;
            double cos = Math.Cos(p.Piece.Angle * Math.PI / 180), sin = Math.Sin(p.Piece.Angle * Math.PI / 180);
            double x = p.Piece.X * perMm, y = p.Piece.Y * perMm;
            return new StitchInput
            {
                Image = raster,
                Unused = unused,
                Placed = Similarity.Of(p.Piece.Angle, 1, x - (cos * half - sin * halfY), y - (sin * half + cos * halfY))
            };
        }).ToList();
        var alignment = Aligner.Align(inputs, progress, token, false, true);
        // Where each aligned piece's middle ends up, in millimetres, and the angle it is at.
        var placed = pieces.Select((p, n) =>
        {
            if (!alignment.Places.TryGetValue(n, out var s))
                return ((double, double, double)?)null;
            var at = s.Apply(p.Cut.Width / 2.0, p.Cut.Height / 2.0);
            return (at.X / perMm, at.Y / perMm, s.Degrees);
        }).ToList();
        // The anchor is the first piece the aligner placed. It keeps its given position and angle,
        // and every other placed piece moves with it as one rigid body.
        var anchor = placed.FindIndex(p => p is not null);
        // If the aligner placed nothing, every piece is returned exactly as given.
        if (anchor < 0)
            return pieces.Select(p => (p.Piece.X, p.Piece.Y, p.Piece.Angle)).ToList();
        var (ax, ay, aAngle) = placed[anchor]!.Value;
        var anchorPiece = pieces[anchor].Piece;
        // The same turn is made about the anchor's middle for each, so together they turn
        // about it rather than each about its own middle and so apart.
        double turn = anchorPiece.Angle - aAngle;
        double cos = Math.Cos(turn * Math.PI / 180), sin = Math.Sin(turn * Math.PI / 180);
        return placed.Select((p, n) =>
        {
            // Pieces the aligner did not place keep their own position. They do not follow the
            // anchor's turn.
            if (p is null)
                return (pieces[n].Piece.X, pieces[n].Piece.Y, pieces[n].Piece.Angle);
            var (x, y, angle) = p.Value;
            // Each piece's offset from the anchor is turned by the anchor's correction. For
            // example, with a turn of 90 degrees an offset of (10, 0) mm becomes (0, 10) mm.
            double rx = x - ax, ry = y - ay;
            return (anchorPiece.X + rx * cos - ry * sin, anchorPiece.Y + rx * sin + ry * cos, angle + turn);
        }).ToList();
    }

    /// <summary>The joined image and where each piece went, kept together.</summary>
    private sealed record Made(
        (CutOut Join, List<(double X, double Y, double Angle)> Placed) Join);

    private static readonly Stored<Made> JoinStored = new(
        "stitch", JoinVersion,
        at =>
        {
            var n = TempStore.ReadJson<JoinNumbers>(at);
            var cut = TempStore.ReadCut(at, n.Dpi);
            // A kept image whose size does not match the numbers kept with it is refused, not
            // used.
            return cut.Width != n.Width || cut.Height != n.Height
                ? throw new InvalidDataException(at + ".png is not the size kept")
                : new Made((cut, n.Places.Select(p => (p.X, p.Y, p.Angle)).ToList()));
        },
        (m, at) =>
        {
            var cut = m.Join.Join;
            TempStore.WriteCut(cut, at);
            TempStore.WriteJson(at, new JoinNumbers(cut.Width, cut.Height, cut.Dpi,
                m.Join.Placed.Select(p => new Place(p.X, p.Y, p.Angle)).ToList()));
        });

    private sealed record JoinNumbers(int Width, int Height, double Dpi, List<Place> Places);

    private sealed record Place(double X, double Y, double Angle);

    /// <summary>Everything that decides what joining the given pieces would come to.</summary>
    private static string KeyOf(IReadOnlyList<(CutOut Cut, StitchPiece Piece)> pieces, StitchMode mode)
    {
        // The mode, each piece's pixel hash and size, and its position are all part of the key.
        // Changing any one of them means the join is made again.
        var b = new System.Text.StringBuilder(mode.ToString());
        foreach (var (cut, p) in pieces)
            b.Append('|').Append(Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(cut.Pixels)))
                .Append($"{cut.Width}x{cut.Height}@{p.X:R},{p.Y:R},{p.Angle:R}");
        return b.ToString();
    }

    /// <summary>Each cut-out made ready for matching, each on its own.</summary>
    private static (ArchiveTools.Shared.Processing.Imaging.Raster Image, bool[] Unused)[] FlattenedAll(IReadOnlyList<CutOut> cuts)
    {
        var flattened = new (ArchiveTools.Shared.Processing.Imaging.Raster, bool[])[cuts.Count];
        Parallel.For(0, cuts.Count, n => flattened[n] = Flattened(cuts[n]));
        return flattened;
    }

    /// <summary>A cut-out as a three-channel image for matching, with its transparent pixels
    /// marked unused and filled with the colour of the nearest opaque ones.</summary>
    private static (ArchiveTools.Shared.Processing.Imaging.Raster Image, bool[] Unused) Flattened(CutOut cut)
    {
        int w = cut.Width, h = cut.Height;
        // What is transparent is not this piece, so it is marked unused, and the opaque
        // pixels are where the colour is spread out from.
        var unused = new bool[w * h];
        var colour = new byte[w * h * 3];
        var queue = new int[w * h];
        int head = 0, tail = 0;
        for (int i = 0; i < w * h; i++)
        {
            // Pixels less than half opaque count as transparent, and they are left out of
            // matching.
            unused[i] = cut.Pixels[i * 4 + 3] < 128;
            if (unused[i])
                continue;
            colour[i * 3] = cut.Pixels[i * 4];
            colour[i * 3 + 1] = cut.Pixels[i * 4 + 1];
            colour[i * 3 + 2] = cut.Pixels[i * 4 + 2];
            queue[tail++] = i;
        }
        // Which pixels have a colour already: the opaque ones.
        var reached = (bool[])unused.Clone();
        void Reach(int from, int to)
        {
            if (reached[to]) return;
            reached[to] = true;
            colour[to * 3] = colour[from * 3];
            colour[to * 3 + 1] = colour[from * 3 + 1];
            colour[to * 3 + 2] = colour[from * 3 + 2];
            queue[tail++] = to;
        }
        // After this, reached marks the opaque pixels. These are the seeds already in the queue.
        for (int i = 0; i < w * h; i++)
            reached[i] = !reached[i];
        // A breadth-first fill: each transparent pixel takes the colour of the opaque pixel
        // nearest to it in 4-connected steps. Ties go to whichever seed comes first in scan order.
        while (head < tail)
        {
            int i = queue[head++];
            int x = i % w, y = i / w;
            if (x > 0) Reach(i, i - 1);
            if (x < w - 1) Reach(i, i + 1);
            if (y > 0) Reach(i, i - w);
            if (y < h - 1) Reach(i, i + w);
        }
        // With no opaque pixel there is nothing to spread, so the whole image is filled white
        // instead of left black.
        if (unused.All(u => u))
            Array.Fill(colour, (byte)255);
        return (new ArchiveTools.Shared.Processing.Imaging.Raster(w, h, 3, colour, cut.Dpi, cut.Dpi)
        {
            Kind = PixelKind.Sharp
        }, unused);
    }

    /// <summary>
    /// Keeps only what a crop covers, cut upright out of the pixels a scan already has, at
    /// the scan's resolution. With no crop the scan is kept as it is.
    /// </summary>
    public static CutOut Cropped(CutOut cut, DiskFrame? crop)
    {
        if (crop is null)
            return cut;
        var perMm = cut.Dpi / 25.4;
        // The crop is given about the middle of the cut-out, so it is moved to be measured
        // from its corner.
        var over = crop.Copy();
        // The crop is measured from the cut-out's middle, and half the cut-out's size in
        // millimetres is added to it. Its corner points are moved by the same amount.
        over.X += cut.Width / perMm / 2;
        over.Y += cut.Height / perMm / 2;
        over.Corners = crop.Corners?.Select(p => new MmPoint(p.X + cut.Width / perMm / 2, p.Y + cut.Height / perMm / 2)).ToList();
        // The pixels are already as they are to be shown, so no quarter turns are applied.
        over.Turns = 0;
        var map = over.Mapping();
        // The size is rounded to whole pixels, with at least one. For example, a 10 mm crop at 300
        // dpi is 118.11 pixels, which becomes 118.
        int width = Math.Max(1, (int)Math.Round(crop.Width * perMm));
        int height = Math.Max(1, (int)Math.Round(crop.Height * perMm));
        var pixels = new byte[width * height * 4];
        Parallel.For(0, height, oy =>
        {
            for (int ox = 0; ox < width; ox++)
            {
                // Each pixel of the crop, about its middle, taken back into the scan.
                var (px, py) = map.UprightToScan((ox + 0.5) / perMm - crop.Width / 2, (oy + 0.5) / perMm - crop.Height / 2, 0);
                // Bilinear, weighted by opacity, so the crop is not snapped to whole pixels.
                double fx = px * perMm - 0.5, fy = py * perMm - 0.5;
                int x0 = (int)Math.Floor(fx), y0 = (int)Math.Floor(fy);
                double dx = fx - x0, dy = fy - y0;
                double sr = 0, sg = 0, sb = 0, sa = 0;
                for (int n = 0; n < 4; n++)
                {
                    int sx = x0 + (n & 1), sy = y0 + (n >> 1);
                    if (sx < 0 || sy < 0 || sx >= cut.Width || sy >= cut.Height)
                        continue;
                    double weight = ((n & 1) == 1 ? dx : 1 - dx) * ((n >> 1) == 1 ? dy : 1 - dy);
                    int s = (sy * cut.Width + sx) * 4;
                    // Alpha is left on the 0..255 scale here. The weights add to at most 1, so sa
                    // can be stored straight as the output alpha.
                    double a = cut.Pixels[s + 3] * weight;
                    sr += cut.Pixels[s] * a;
                    sg += cut.Pixels[s + 1] * a;
                    sb += cut.Pixels[s + 2] * a;
                    sa += a;
                }
                // A crop pixel that falls entirely outside the scan, or on transparent pixels
                // only, stays transparent.
                if (sa <= 0)
                    continue;
                int o = (oy * width + ox) * 4;
                pixels[o] = (byte)Math.Clamp(Math.Round(sr / sa), 0, 255);
                pixels[o + 1] = (byte)Math.Clamp(Math.Round(sg / sa), 0, 255);
                pixels[o + 2] = (byte)Math.Clamp(Math.Round(sb / sa), 0, 255);
                pixels[o + 3] = (byte)Math.Clamp(Math.Round(sa), 0, 255);
            }
        });
        return new CutOut(pixels, width, height, cut.Dpi);
    }

    /// <summary>Whether a crop is the field itself rather than a cut taken out of it, so
    /// the scan, rather than a copy of it, is kept for this side.</summary>
    public static bool IsWhole(DiskFrame crop, double width, double height)
        => crop.Corners is null && Math.Abs(crop.X) < 0.01 && Math.Abs(crop.Y) < 0.01
           && Math.Abs(crop.Angle) < 1e-6 && Math.Abs(crop.Width - width) < 0.01 && Math.Abs(crop.Height - height) < 0.01;

    /// <summary>A supplied image, taken just as it is rather than found from an outline, as
    /// a part to be laid and joined like any cut out of a scan.</summary>
    public static CutOut Picture(string path)
    {
        var raster = ScanMemory.Full(path);
        var pixels = new byte[raster.Width * raster.Height * 4];
        for (int i = 0; i < raster.Width * raster.Height; i++)
        {
            // Grey images are copied into all three colour channels. Images with more channels
            // keep only their first three.
            if (raster.Channels == 1)
                pixels[i * 4] = pixels[i * 4 + 1] = pixels[i * 4 + 2] = raster.Pixels[i];
            else
            {
                pixels[i * 4] = raster.Pixels[i * raster.Channels];
                pixels[i * 4 + 1] = raster.Pixels[i * raster.Channels + 1];
                pixels[i * 4 + 2] = raster.Pixels[i * raster.Channels + 2];
            }
            // A picture supplied as a file counts as fully opaque all over. Any alpha it had is
            // not kept.
            pixels[i * 4 + 3] = 255;
        }
        return new CutOut(pixels, raster.Width, raster.Height, raster.Dpi);
    }
}
