namespace DiskScan.Disks;

/// <summary>
/// Lines up a piece you have just set down.
/// </summary>
/// <remarks>
/// Pieces are matched by the edges of their paper, measured off the
/// picture's own opaque pixels. <c>Of</c> works in millimetres and degrees.
/// </remarks>
public static class StitchSnap {
    /// <summary>
    /// Most, in millimetres, that a single touch will move a piece.
    /// </summary>
    public const double ReachMm = 5;

    /// <summary>
    /// Most, in degrees, that a single touch will turn a piece.
    /// </summary>
    public const double TurnDegrees = 3;

    /// <summary>
    /// Width, in millimetres, of the strip of paper whose edge is measured.
    /// </summary>
    private const double BandMm = 1;

    /// <summary>
    /// Distance, in millimetres, looked either side of an edge for paper.
    /// </summary>
    private const double EdgeReachMm = 2;

    /// <summary>
    /// Depth, in millimetres, at each end of a run that is not used to place its edge.
    /// </summary>
    /// <remarks>Never more than a tenth of the run.</remarks>
    private const double EndsMm = 3;

    /// <summary>
    /// Share of the samples along a run that lie at or outside the edge taken.
    /// </summary>
    private const double InnerShare = 0.95;

    /// <summary>
    /// Line of paper each edge of a <see cref="Placed"/> runs along.
    /// </summary>
    /// <remarks>
    /// Four of them, clockwise from the top; <c>Normal</c> points out of the
    /// paper.
    /// </remarks>
    private readonly record struct Edge(
        (double X, double Y) From,
        (double X, double Y) To,
        (double X, double Y) Normal);

    /// <summary>
    /// Movement that lands the moved piece on the nearest edge of another, or null.
    /// </summary>
    /// <param name="pieces">Papers, with <paramref name="pieces"/>[<paramref name="moved"/>] as touched.</param>
    /// <param name="moved">Piece being moved.</param>
    /// <param name="reach">
    /// Most, in millimetres, to move to land edges together.
    /// </param>
    /// <param name="turn">
    /// Most, in degrees, that may be added to the turn at hand.
    /// </param>
    /// <remarks>
    /// Every edge of the piece is tried against every edge of every other
    /// piece that faces it within <paramref name="turn"/>. The piece is turned
    /// to lie parallel, pushed across onto the other edge and, where an end is
    /// within reach, slid onto the nearer one. The smallest push wins, then
    /// the smallest turn. Null when nothing sits close enough to join.
    /// </remarks>
    public static Snapped? Of(
        IReadOnlyList<Placed> pieces, int moved,
        double reach = ReachMm, double turn = TurnDegrees) {
        // An index outside the list has no piece to move, so there is no landing.
        if (moved < 0 || moved >= pieces.Count) {
            return null;
        }
        var mine = pieces[moved];
        var facing = Math.Cos(turn * Math.PI / 180);
        var best = default((Snapped Landing, double Reach, double Turn)?);
        for (var other = 0; other < pieces.Count; other++) {
            if (other == moved) {
                continue;
            }
            foreach (var theirs in Edges(pieces[other])) {
                for (var row = 0; row < 4; row++) {
                    var edge = Edges(mine)[row];
                    // Edges face each other when their outward normals point nearly opposite ways;
                    // the test keeps pairs whose angle off exactly opposite is at most `turn`
                    // degrees (`facing` is its cosine).
                    if (-Dot(edge.Normal, theirs.Normal) < facing) {
                        continue;
                    }
                    // The wall is their normal reversed, the direction our outward normal must
                    // take to face them squarely.
                    var wall = (X: -theirs.Normal.X, Y: -theirs.Normal.Y);
                    // This is the signed angle from our normal to the wall, in degrees, within
                    // -180 to 180. Adding it to the piece's angle makes the two edges parallel.
                    var turning = System.Math.Atan2(
                        Cross(edge.Normal, wall), Dot(edge.Normal, wall)) * 180 / Math.PI;
                    var turned = mine with { Angle = mine.Angle + turning };
                    // The edge is taken again from the turned piece, so the push is measured after
                    // turning rather than before.
                    var ours = Edges(turned)[row];
                    // This is the signed distance of our turned edge from their line along their
                    // outward normal. Positive means it lies outside their paper, negative means
                    // it overlaps.
                    var across = Dot(Minus(ours.From, theirs.From), theirs.Normal);
                    if (Math.Abs(across) > reach) {
                        continue;
                    }
                    var along = Unit(Minus(theirs.To, theirs.From));
                    var strip = Length(Minus(theirs.To, theirs.From));
                    var low = Math.Min(
                        Dot(Minus(ours.From, theirs.From), along),
                        Dot(Minus(ours.To, theirs.From), along));
                    var high = Math.Max(
                        Dot(Minus(ours.From, theirs.From), along),
                        Dot(Minus(ours.To, theirs.From), along));
                    // This is the overlap of our edge, projected onto their line, with their run
                    // from 0 to `strip`. Edges that only line up beyond an end of theirs are
                    // skipped.
                    var shared = Math.Min(high, strip) - Math.Max(low, 0);
                    if (shared <= 0) {
                        continue;
                    }
                    // Slid onto the nearer of their two ends when that is within reach.
                    var clear = 0 - low;
                    var far = strip - high;
                    var slide = Math.Abs(clear) <= reach && Math.Abs(clear) <= Math.Abs(far)
                        ? clear
                        : Math.Abs(far) <= reach ? far : 0;
                    // The push cancels `across` along their normal, then the slide runs along
                    // their edge.
                    var byX = -across * theirs.Normal.X + slide * along.X;
                    var byY = -across * theirs.Normal.Y + slide * along.Y;
                    var landing = new Snapped(
                        mine.X + byX, mine.Y + byY, turned.Angle, other,
                        theirs.From, theirs.To);
                    // Pushes within 1e-9 mm of each other count as equal, so rounding cannot beat
                    // a smaller turn. Among equal pushes, the first one found keeps its place
                    // unless a later one turns strictly less.
                    if (best is null
                        || Math.Abs(across) < best.Value.Reach - 1e-9
                        || (Math.Abs(across) < best.Value.Reach + 1e-9
                            && Math.Abs(turning) < best.Value.Turn)) {
                        best = (landing, Math.Abs(across), Math.Abs(turning));
                    }
                }
            }
        }
        return best?.Landing;
    }

    /// <summary>
    /// The four edges of a placed piece, clockwise from the top, in sheet millimetres.
    /// </summary>
    private static Edge[] Edges(Placed piece) {
        var paper = piece.Paper;
        var radians = piece.Angle * Math.PI / 180;
        var (cos, sin) = (Math.Cos(radians), Math.Sin(radians));
        (double X, double Y) at(double x, double y) =>
            (piece.X + x * cos - y * sin, piece.Y + x * sin + y * cos);
        (double X, double Y) step(double x, double y) =>
            (x * cos - y * sin, x * sin + y * cos);
        return [
            new Edge(at(paper.TopRun.Start, paper.Top), at(paper.TopRun.Stop, paper.Top), step(0, -1)),
            new Edge(at(paper.Right, paper.RightRun.Start), at(paper.Right, paper.RightRun.Stop), step(1, 0)),
            new Edge(at(paper.BottomRun.Start, paper.Bottom), at(paper.BottomRun.Stop, paper.Bottom), step(0, 1)),
            new Edge(at(paper.Left, paper.LeftRun.Start), at(paper.Left, paper.LeftRun.Stop), step(-1, 0)),
        ];
    }

    private static double Dot((double X, double Y) a, (double X, double Y) b) =>
        a.X * b.X + a.Y * b.Y;

    private static double Cross((double X, double Y) a, (double X, double Y) b) =>
        a.X * b.Y - a.Y * b.X;

    private static (double X, double Y) Minus((double X, double Y) a, (double X, double Y) b) =>
        (a.X - b.X, a.Y - b.Y);

    private static double Length((double X, double Y) a) =>
        Math.Sqrt(Dot(a, a));

    private static (double X, double Y) Unit((double X, double Y) a) {
        var length = Length(a);
        // A zero-length run has no direction, so it falls back to the x axis rather than dividing
        // by zero.
        return length > 0 ? (a.X / length, a.Y / length) : (1, 0);
    }

    /// <summary>
    /// Edge of a piece's paper, in sheet millimetres, measured once per piece and then held.
    /// </summary>
    public static Paper PaperOf(CutOut piece) =>
        Papers.GetValue(piece, Fresh);

    /// <summary>
    /// <see cref="Paper"/> of a piece that has not been measured yet.
    /// </summary>
    /// <remarks>
    /// Each edge's run is cut short at both ends, and the edge is taken where
    /// all but a small share of the paper found along the rest of the run
    /// lies at or outside it. Where no paper is found, the edge stays where
    /// the outline put it.
    /// </remarks>
    private static Paper Fresh(CutOut piece) {
        var (width, height) = (piece.Width, piece.Height);
        var perMm = piece.Dpi / 25.4;
        var (left, top, right, bottom) = DiskSleeves.Paper(Solid, width, height);
        // The band is at least one pixel wide at any Dpi. The two lines below keep it no deeper than
        // the paper's own height or width.
        var band = Math.Max(1, (int)Math.Round(BandMm * perMm));
        var rowBand = Math.Min(band, bottom - top + 1);
        var columnBand = Math.Min(band, right - left + 1);
        var topRuns = Runs(width, rowBand, (x, depth) => Solid(x, top + depth));
        var bottomRuns = Runs(width, rowBand, (x, depth) => Solid(x, bottom - depth));
        var leftRuns = Runs(height, columnBand, (y, depth) => Solid(left + depth, y));
        var rightRuns = Runs(height, columnBand, (y, depth) => Solid(right - depth, y));
        var reach = Math.Max(1, (int)Math.Round(EdgeReachMm * perMm));
        var topEdge = Measured(topRuns, top, -1, (x, y) => Inside(x, y));
        var bottomEdge = Measured(bottomRuns, bottom, +1, (x, y) => Inside(x, y));
        var leftEdge = Measured(leftRuns, left, -1, (y, x) => Inside(x, y));
        var rightEdge = Measured(rightRuns, right, +1, (y, x) => Inside(x, y));
        // Pixels are four bytes each, and byte 3 is alpha. A pixel counts as paper when it is at
        // least half opaque.
        bool Solid(int x, int y) => piece.Pixels[(y * width + x) * 4 + 3] >= 128;
        bool Inside(int x, int y) => x >= 0 && y >= 0 && x < width && y < height
            && Solid(x, y);
        int Measured((int Start, int Stop) run, int edge, int step, Func<int, int, bool> paper) {
            // Ends are cut by `EndsMm`, but never by more than a tenth of the run. For example, at
            // 300 dpi that is 35 px, yet a 200 px run loses only 20 px at each end.
            var ends = Math.Min((int)Math.Round(EndsMm * perMm), (run.Stop - run.Start) / 10);
            var found = new List<int>();
            for (var along = run.Start + ends; along <= run.Stop - ends; along++) {
                for (var depth = -reach; depth <= reach; depth++) {
                    // The search starts `reach` pixels outside the edge and moves inward, so each
                    // sample records the outermost paper within reach.
                    var at = edge - step * depth;
                    if (paper(along, at)) {
                        // Storing `step * at` turns every side's positions so that ascending order
                        // always runs from the inside outward, and one sort serves all four sides.
                        found.Add(step * at);
                        break;
                    }
                }
            }
            if (found.Count == 0) {
                return edge;
            }
            found.Sort();
            // The entry at the `1 - InnerShare` share of the sort is taken, so all samples after
            // it lie at or outside it. For example, with 100 samples it is entry 5, and 95 of them
            // lie at or outside. Multiplying by `step` again restores the pixel position.
            return step * found[(int)(found.Count * (1 - InnerShare))];
        }
        // Millimetres are counted from the centre of the picture, which is the point the piece's
        // X, Y and Angle act around.
        double X(double px) => (px - width / 2d) / perMm;
        double Y(double px) => (px - height / 2d) / perMm;
        return new Paper(
            Y(topEdge), X(rightEdge + 1), Y(bottomEdge + 1), X(leftEdge),
            (X(topRuns.Start), X(topRuns.Stop + 1)),
            (Y(rightRuns.Start), Y(rightRuns.Stop + 1)),
            (X(bottomRuns.Start), X(bottomRuns.Stop + 1)),
            (Y(leftRuns.Start), Y(leftRuns.Stop + 1)));
    }

    /// <summary>
    /// Entries are keyed by the CutOut instance and go away with it. A different instance with the
    /// same pixels is measured again.
    /// </summary>
    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<CutOut, Paper> Papers = new();

    /// <summary>Line a placed edge was measured along, in sheet millimetres.</summary>
    public sealed record Paper(
        double Top, double Right, double Bottom, double Left,
        (double Start, double Stop) TopRun, (double Start, double Stop) RightRun,
        (double Start, double Stop) BottomRun, (double Start, double Stop) LeftRun);

    /// <summary>A piece placed on the sheet.</summary>
    public sealed record Placed(double X, double Y, double Angle, Paper Paper);

    /// <summary>Movement found, and the piece it would gather <paramref name="Onto"/>.</summary>
    public sealed record Snapped(
        double X, double Y, double Angle, int Onto,
        (double X, double Y) From, (double X, double Y) To);

    /// <summary>First and last row whose band is at least half paper.</summary>
    /// <remarks>The whole length when no row is.</remarks>
    internal static (int Start, int Stop) Runs(int count, int depth, Func<int, int, bool> paper) {
        var first = -1;
        var last = -1;
        for (var row = 0; row < count; row++) {
            var here = 0;
            for (var column = 0; column < depth; column++) {
                if (paper(row, column)) {
                    here++;
                }
            }
            // Doubling the count tests "at least half" without fractions, so a depth of 3 needs 2
            // paper pixels.
            if (2 * here >= depth) {
                if (first < 0) {
                    first = row;
                }
                last = row;
            }
        }
        // When no row qualifies, the whole length is used, so the run is never empty.
        return first < 0 ? (0, count - 1) : (first, last);
    }
}
