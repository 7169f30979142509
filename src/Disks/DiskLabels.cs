/*
 * Finds the paper label on a cut-out disk image and cuts it out of the scan. Find first reads the
 * disk's body colour from a band along the cut's border (ReadFresh, kept per cut). It then looks
 * for the label with FaceFinder on a copy where everything but the allowed area is painted in that
 * body colour (FacedOn), and falls back to a colour-difference mask on a reduced image (ByColour);
 * on 3.5" disks, shutter and hub faces are set aside as metal. Found frames are refined by
 * Sharpened, which moves edges to the strongest colour step. Cut maps the label onto the scan with
 * OnScan and builds its alpha mask in CutFresh, and WrappedWithJoins stacks back, spine and front
 * cuts into one image.
 */
using ArchiveTools.Shared.Processing.Imaging;
using ArchiveTools.Shared.Scanning;

namespace DiskScan.Disks;

public static partial class DiskLabels
{
    /// <summary>
    /// Resolution that Small reduces to: the factor is round(Dpi / 150), so a 600 dpi cut is
    /// averaged in 4×4 blocks down to 150 dpi.
    /// </summary>
    private const int FindDpi = 150;
    /// <summary>
    /// Inner limit of the border band that Band reads the body colour from; pixels deeper than this
    /// into the opaque area are left out.
    /// </summary>
    private const double BandMm = 4;
    /// <summary>
    /// Used as the pull-in depth for Inside in FacedOn and ByColour, as the outer limit of Band, as
    /// the offset outside each side where Edged samples, and as the close radius in CutFresh.
    /// </summary>
    private const double EdgeMm = 1.5;
    /// <summary>
    /// Close radius, in millimetres, applied to the difference mask in ByColour before holes are
    /// filled.
    /// </summary>
    private const double CloseMm = 1.5;
    /// <summary>
    /// Smallest label area in square millimetres: the region bound in ByColour and the lower area
    /// limit for a face in FacedOn.
    /// </summary>
    private const double SmallestMm2 = 300;

    /// <summary>
    /// Piece size bound handed to DiskFinder.Pieces in ByColour, converted to reduced pixels as
    /// SpeckMm2 × perMm².
    /// </summary>
    private const double SpeckMm2 = 4;
    /// <summary>
    /// Radius of the shrink-then-grow pass in ByColour, and of the grow and open passes in Shutter
    /// and ShutterPieces.
    /// </summary>
    private const double ThinMm = 1;
    /// <summary>
    /// Piece size bound for ShutterPieces, converted to square reduced pixels there.
    /// </summary>
    private const double ShutterMm2 = 300;
    private const double ShutterReachMm = 3;
    /// <summary>
    /// The metallic test, used identically by Metallic, Metal and ShutterPieces: the channel spread
    /// (max minus min) must be at most 30 and the channel mean between 100 and 200. For example, B
    /// 150, G 140, R 145 has a spread of 10 and a mean of 145, so it passes.
    /// </summary>
    private const int MetalGreyest = 30;
    private const int MetalDarkest = 100;
    private const int MetalLightest = 200;
    /// <summary>
    /// How far inside an edge Moves starts its search for the colour step; the outward search
    /// always reaches 3 mm.
    /// </summary>
    private const double SharpenMm = 1.5;
    /// <summary>
    /// Piece size bound in CutFresh, in square millimetres at the sample's resolution.
    /// </summary>
    private const double SolidMm = 1;

    /// <summary>
    /// Nominal length and depth of a shutter face, compared in ShutterSized with ShutterSlackMm
    /// either way; the face's middle must also lie within the slack of the disk's centre line.
    /// </summary>
    private const double ShutterAlongMm = 47.5, ShutterInMm = 31;

    /// <summary>
    /// How far a shutter's size and place may stray and still count as one.
    /// </summary>
    private const double ShutterSlackMm = 4;

    /// <summary>
    /// A shutter near the end of its run can sit closer than this without reading.
    /// </summary>
    private const double EndMm = 3;

    /// <summary>A 3.5" hub, 25mm round to the millimetre.</summary>
    private const double HubMm = 25;

    /// <summary>
    /// Allowed difference of a face's width and height from HubMm in IsHub.
    /// </summary>
    private const double HubSlackMm = 4;

    /// <summary>
    /// Farthest a hub's centre may lie from the disk's centre, measured as the straight-line
    /// distance of its X and Y.
    /// </summary>
    private const double HubOffMm = 6;
    /// <summary>
    /// Lowest FaceFinder confidence FacedOn accepts; CutFresh also reuses it as the share that
    /// Within measures on the paper pixels.
    /// </summary>
    private const double SureLabel = 0.9;

    /// <summary>
    /// How much of a disk the result is checked against.
    /// </summary>
    private const double MostOfDisk = 0.85;

    /// <summary>
    /// Width of the border around the disk in a cut: a cut's half size minus this gives the disk's
    /// own half extents (edgeX, edgeY) everywhere below.
    /// </summary>
    private const double OutlineMm = 1;

    /// <summary>
    /// Less of the paper showing than this and there is nothing for the sharpener to use.
    /// </summary>
    private const double ShortestMm = 10;

    /// <summary>
    /// Paper is only ever found inside the disk.
    /// </summary>
    private const double BeyondMm = 1.5;

    /// <summary>
    /// How much of a corner has to show the plastic behind for it to have been cut off.
    /// </summary>
    private const double EdgedShare = 0.5;

    /// <summary>
    /// Measured in millimetres of the disk and the paper together, so not to depend on how far the scan sits off.
    /// </summary>
    private const double WindowAcrossMm = 9, WindowDownMm = 13;
    /// <summary>
    /// Share of an edge's half length where sampling stops. Edged reads from 0.1 to 0.9 of the
    /// side, and Moves reads from -0.8 to 0.8 by default.
    /// </summary>
    private const double EndsFrom = 0.8;
    /// <summary>
    /// Share of the half length where the per-corner reads in the DiskFrame Sharpened begin, so
    /// each end is read over 0.2667 to 0.8 of the half length, away from the middle.
    /// </summary>
    private const double EndsTo = 0.26666666666666666;
    /// <summary>
    /// Margin Sample adds around the label in CutFresh and InTheFrame crops again; in ByColour, an
    /// edge closer than this to the disk's outline is snapped onto it.
    /// </summary>
    private const double RoomMm = 2.5;

    /// <summary>
    /// Largest hole, in square millimetres, that Window treats as a tape window in CutFresh.
    /// </summary>
    private const double WindowMm2 = 400;

    private const double CutSpeckMm2 = 1;

    /// <summary>
    /// Growth given to tape frames on each side in FindFresh, and the opening radius in CutFresh.
    /// </summary>
    private const double ThreadMm = 0.25;

    /// <summary>
    /// Which thing the cut holds, which the scanning memory is filed by.
    /// </summary>
    internal const int CutVersion = 3;

    internal const int FindVersion = 5;

    private const double StretchMm = 10;

    /// <summary>
    /// How close the colours have to be to count as the same, and how unlike they have to be to count as a difference.
    /// </summary>
    private const int SameColour = 24;

    /// <summary>
    /// Whether a colour is a neutral grey.
    /// </summary>
    private static bool Metallic(byte[] colour, int i)
    {
        var r = colour[i * 3];
        var g = colour[i * 3 + 1];
        var b = colour[i * 3 + 2];
        // Neutral means the channels lie within MetalGreyest of each other; the level bounds keep
        // out near-black and near-white.
        var brightest = Math.Max(r, Math.Max(g, b));
        var darkest = Math.Min(r, Math.Min(g, b));
        var level = (r + g + b) / 3;
        return brightest - darkest <= MetalGreyest && level >= MetalDarkest && level <= MetalLightest;
    }

    /// <summary>
    /// The colour of what a cut holds outside the label, found on its border the way the
    /// scanner finds the carrier.
    /// </summary>
    public static Body BodyOf(CutOut disk) => Read(disk).Body;

    /// <summary>
    /// Kept per cut: they read the same every time for one cut, and Find may read them twice.
    /// </summary>
    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<CutOut, Reading> Readings = new();

    /// <summary>
    /// GetValue calls ReadFresh only on the first request for a given CutOut instance; later calls,
    /// including the one from BodyOf, get the same Reading.
    /// </summary>
    private static Reading Read(CutOut disk) => Readings.GetValue(disk, ReadFresh);

    /// <summary>
    /// Grow is the largest per-channel difference from Colour that still counts as this plastic;
    /// pixels at or beyond it stand out.
    /// </summary>
    public sealed record Body(Bgr Colour, double Grow);

    /// <summary>
    /// Tried tells FindFresh that FacedOn has already run (whatever it found), so it is not run
    /// again; Faced is its result and Metal the shutter and hub faces it set aside.
    /// </summary>
    private sealed record Reading(Body Body, bool Tried, DiskFrame? Faced, List<DiskFrame> Metal);

    private static Body BodyIn(byte[] colours, IEnumerable<int> band, Bgr colour)
    {
        // Histogram of each band pixel's largest per-channel difference from the colour;
        // Difference returns a byte, so every index lies in 0..255.
        var histogram = new int[256];
        foreach (var i in band)
        {
            histogram[Difference(colours, i, colour)]++;
        }
        // The mode of that histogram; on a tie, IndexOf picks the smallest difference.
        var typical = Array.IndexOf(histogram, histogram.Max());
        var spread = 0.0;
        long counted = 0;
        // The spread is the root mean square distance from the mode, counting only differences up
        // to mode + 50, so far-off colours such as print near the border don't widen it.
        for (var d = 0; d <= Math.Min(255, typical + 50); d++)
        {
            spread += (double)histogram[d] * (d - typical) * (d - typical);
            counted += histogram[d];
        }
        spread = counted == 0 ? 0 : Math.Sqrt(spread / counted);
        // Threshold = mode plus the larger of 25 and three spreads, capped at 200. For example,
        // mode 4 with spread 5 gives 4 + 25 = 29, and mode 4 with spread 12 gives 4 + 36 = 40.
        return new Body(colour, Math.Min(200, typical + Math.Max(25, 3 * spread)));
    }

    /// <summary>
    /// Kept per cut, one frame per disk, handed out as copies.
    /// </summary>
    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<CutOut, KeptFrame> Found = new();

    /// <summary>
    /// A wrapper, so that a null result is also stored and Find does not search again for a cut
    /// with no label.
    /// </summary>
    private sealed record KeptFrame(DiskFrame? Frame);

    /// <summary>
    /// Keyed on the same CutOut instance as Read, so the body colour and any face ReadFresh found
    /// are shared with FindFresh.
    /// </summary>
    public static DiskFrame? Find(CutOut disk)
        => Found.GetValue(disk, d => new KeptFrame(FindFresh(d))).Frame?.Copy();

    private static DiskFrame? FindFresh(CutOut disk)
    {
        // The kind comes from the disk's size in millimetres, with the outline subtracted
        // (KindOfCut).
        var kind = KindOfCut(disk);
        var threeAndHalf = kind == DiskKind.ThreeAndHalf;
        var reading = Read(disk);
        var metal = new List<DiskFrame>(reading.Metal);
        // Where ReadFresh already ran FacedOn (Tried), its face is reused as a copy rather than
        // searched again. ByColour is the fallback either way. metal is a fresh list, so anything
        // FacedOn adds here never changes the kept Reading.
        var frame = (reading.Tried ? reading.Faced?.Copy() : FacedOn(disk, reading.Body, threeAndHalf, metal))
                 ?? ByColour(disk, threeAndHalf, metal);
        // On a cartridge, a frame is kept only if the median colour beneath it differs enough from
        // the plastic.
        if (kind == DiskKind.Cartridge && frame != null && !OnPaper(disk, frame))
        {
            return null;
        }
        // Tape frames are grown by ThreadMm on every side through Roomier, with the angle
        // unchanged.
        if (kind == DiskKind.Tape && frame != null)
        {
            frame = Roomier(frame, ThreadMm);
        }
        return frame;
    }

    /// <summary>
    /// Whether what lies under a label stands apart from the plastic.
    /// </summary>
    private static bool OnPaper(CutOut disk, DiskFrame label)
    {
        // Sorts in place and takes the upper middle when the count is even.
        static int Middle(List<byte> values)
        {
            values.Sort();
            return values[values.Count / 2];
        }
        var plastic = BodyOf(disk);
        var perMm = disk.Dpi / 25.4;
        var map = label.Mapping();
        double halfWidth = label.Width / 2, halfHeight = label.Height / 2;
        var channels = new[] { new List<byte>(), new List<byte>(), new List<byte>() };
        // Samples every second pixel in each direction, which is enough for a median.
        for (var y = 0; y < disk.Height; y += 2)
        {
            for (var x = 0; x < disk.Width; x += 2)
            {
                // The pixel centre in millimetres about the cut's middle, turned into the label's
                // own axes so that the box test below works at any angle.
                var (u, v) = map.FromScan((x + 0.5) / perMm - disk.Width / perMm / 2, (y + 0.5) / perMm - disk.Height / perMm / 2);
                if (Math.Abs(u) > halfWidth || Math.Abs(v) > halfHeight)
                {
                    continue;
                }
                // Pixels are four bytes each; channels 0, 1 and 2 are compared below with B, G and
                // R in that order.
                var offset = (y * disk.Width + x) * 4;
                for (var c = 0; c < 3; c++)
                {
                    channels[c].Add(disk.Pixels[offset + c]);
                }
            }
        }
        // No sampled pixel under the frame means it cannot be shown to lie on paper, so a
        // cartridge gets no label.
        if (channels[0].Count == 0)
        {
            return false;
        }
        var b = Middle(channels[0]);
        var g = Middle(channels[1]);
        var r = Middle(channels[2]);
        // Largest per-channel gap between the median colour and the plastic. For example, median
        // (200,190,180) against plastic (60,60,60) gives 140, which is on paper for any Grow below
        // 140.
        var differs = Math.Max(Math.Abs(b - plastic.Colour.B),
            Math.Max(Math.Abs(g - plastic.Colour.G), Math.Abs(r - plastic.Colour.R)));
        return differs > plastic.Grow;
    }

    /// <summary>
    /// Grows a frame by the given spare on every side, the angle kept.
    /// </summary>
    private static DiskFrame Roomier(DiskFrame frame, double spare)
    {
        var grown = frame.Copy();
        var corners = frame.Corners;
        // Without four corners, only the size grows; the centre and angle stay as they are.
        if (corners == null || corners.Count != 4)
        {
            grown.Width += 2 * spare;
            grown.Height += 2 * spare;
            return grown;
        }
        // With corners, the rectangle at ±(half + spare) in the frame's own axes is mapped back to
        // the scan, so a 40×30 mm frame with a spare of 0.25 becomes 40.5×30.5 mm about the same
        // centre.
        var map = frame.Mapping();
        var halfWidth = frame.Width / 2 + spare;
        var halfHeight = frame.Height / 2 + spare;
        grown.SetCorners(
        [
            .. new (double u, double v)[] { (-halfWidth, -halfHeight), (halfWidth, -halfHeight), (halfWidth, halfHeight), (-halfWidth, halfHeight) }
                .Select(p => { var s = map.ToScan(p.u, p.v); return new MmPoint(s.X, s.Y); }),
        ]);
        return grown;
    }

    /// <summary>
    /// The edge a shutter lies at, null where the face is not one.
    /// </summary>
    private static int? ShutterAt(DiskFrame face, double edgeX, double edgeY)
    {
        // Axis-aligned bounds of the face, in millimetres about the cut's centre.
        var corners = face.FourCorners();
        var left = corners.Min(p => p.X); var right = corners.Max(p => p.X);
        var top = corners.Min(p => p.Y); var bottom = corners.Max(p => p.Y);
        // A disk at least as tall as it is wide has its shutter run across the top or bottom: its
        // length is the face's width, its depth is the height, and its middle is the horizontal
        // centre.
        if (edgeX <= edgeY)
        {
            if (!ShutterSized(right - left, bottom - top, (left + right) / 2))
            {
                return null;
            }
            // top + edgeY is how far the face's top lies below the disk's top edge. With edgeY 46
            // and top -44, that gives 2 mm, within EndMm, so the side is 0.
            if (top + edgeY <= EndMm)
            {
                return 0;
            }
            // Side numbers follow ReadFresh's top, right, bottom, left order: 2 is the bottom
            // here, and 3 and 1 below are left and right.
            return edgeY - bottom <= EndMm ? 2 : null;
        }
        if (!ShutterSized(bottom - top, right - left, (top + bottom) / 2))
        {
            return null;
        }
        if (left + edgeX <= EndMm)
        {
            return 3;
        }
        return edgeX - right <= EndMm ? 1 : null;
    }

    /// <summary>
    /// What a shutter is, shared so the disk that refuses to be one can be asked the same question.
    /// </summary>
    internal static bool ShutterSized(double along, double into, double middle) =>
        Math.Abs(along - ShutterAlongMm) <= ShutterSlackMm &&
        Math.Abs(into - ShutterInMm) <= ShutterSlackMm &&
        Math.Abs(middle) <= ShutterSlackMm;

    /// <summary>
    /// The side of a 3.5" disk's shutter, null where there is none or more than one.
    /// </summary>
    internal static int? ShutterSide(CutOut disk)
    {
        // Everything outside the strip under test is painted this colour, so FaceFinder can only
        // find something within the strip.
        var plastic = BodyOf(disk).Colour;
        var small = Small(disk);
        var perMm = small.Dpi / 25.4;
        double halfWidth = small.Width / perMm / 2.0, halfHeight = small.Height / perMm / 2.0;
        // fromEdge and alongEdge are the disk's half width and half height, in millimetres,
        // without the outline.
        var fromEdge = halfWidth - OutlineMm;
        var alongEdge = halfHeight - OutlineMm;
        // Only opaque pixels at least BeyondMm in from the transparent border keep their colour.
        var edged = Inside(small, Math.Max(1, (int)Math.Round(BeyondMm * perMm)));
        // Depth of each strip from its edge, in millimetres.
        var reach = 38.0;
        int? found = null;
        // A tall disk is searched at top (0) and bottom (2), and a wide one at right (1) and left
        // (3), matching the orientation test in ShutterAt.
        foreach (var strip in alongEdge >= fromEdge ? new[] { 0, 2 } : new[] { 1, 3 })
        {
            var strippedDisk = new byte[small.Width * small.Height * 3];
            for (var y = 0; y < small.Height; y++)
            {
                for (var x = 0; x < small.Width; x++)
                {
                    var plotX = (x + 0.5) / perMm - halfWidth;
                    var plotY = (y + 0.5) / perMm - halfHeight;
                    // For example, in strip 0, plotY + alongEdge is the distance below the disk's
                    // top edge, so the strip covers its first 38 mm.
                    var inStrip = strip switch
                    {
                        0 => plotY + alongEdge <= reach,
                        1 => fromEdge - plotX <= reach,
                        2 => alongEdge - plotY <= reach,
                        _ => plotX + fromEdge <= reach,
                    };
                    var index = y * small.Width + x;
                    var kept = inStrip && edged[index];
                    strippedDisk[index * 3] = kept ? small.Colour[index * 3] : plastic.B;
                    strippedDisk[index * 3 + 1] = kept ? small.Colour[index * 3 + 1] : plastic.G;
                    strippedDisk[index * 3 + 2] = kept ? small.Colour[index * 3 + 2] : plastic.R;
                }
            }
            // FaceFinder runs on the reduced image, with both resolutions given as the reduced
            // dpi.
            var stripped = FaceFinder.Find(new Raster(small.Width, small.Height, 3, strippedDisk, small.Dpi, small.Dpi), default);
            if (stripped is null)
            {
                continue;
            }
            var asFound = new DiskFrame();
            // Reduced-pixel corners are turned into millimetres about the cut's centre, the frame
            // ShutterAt measures in.
            asFound.SetCorners([.. stripped.Corners.Select(c => new MmPoint((c.X + 0.5) / perMm - halfWidth, (c.Y + 0.5) / perMm - halfHeight))]);
            // A face counts only if ShutterAt places it on the same side that was searched, not
            // just anywhere that passes as shutter-sized.
            if (ShutterAt(asFound, fromEdge, alongEdge) == strip)
            {
                // A shutter found on both opposite sides is ambiguous, so no side is returned.
                if (found != null)
                {
                    return null;
                }
                found = strip;
            }
        }
        return found;
    }

    /// <summary>
    /// A 3.5" hub, which a round object among the metal parts is measured against.
    /// </summary>
    private static bool IsHub(DiskFrame face)
        => Math.Abs(face.Width - HubMm) <= HubSlackMm
        && Math.Abs(face.Height - HubMm) <= HubSlackMm
        && Math.Sqrt(face.X * face.X + face.Y * face.Y) <= HubOffMm;

    /// <summary>
    /// Whether a face found on a cut is a shutter or a hub.
    /// </summary>
    private static bool IsMetalPart(DiskFrame face, double edgeX, double edgeY)
        => ShutterAt(face, edgeX, edgeY) is not null || IsHub(face);

    /// <summary>
    /// Copies the pixels a frame rests over onto a mask.
    /// </summary>
    private static void Mark(bool[] mask, Reduced small, DiskFrame frame)
    {
        // Marks every reduced pixel whose centre, in the frame's own axes, lies within the frame's
        // half size plus 1 mm, so the mask slightly overlaps the frame's edges.
        var perMm = small.Dpi / 25.4;
        var map = frame.Mapping();
        var plottedHalfWidth = small.Width / perMm / 2;
        var plottedHalfHeight = small.Height / perMm / 2;
        for (var y = 0; y < small.Height; y++)
        {
            for (var x = 0; x < small.Width; x++)
            {
                var (u, v) = map.FromScan((x + 0.5) / perMm - plottedHalfWidth, (y + 0.5) / perMm - plottedHalfHeight);
                if (Math.Abs(u) <= frame.Width / 2 + 1 && Math.Abs(v) <= frame.Height / 2 + 1)
                {
                    mask[y * small.Width + x] = true;
                }
            }
        }
    }

    /// <summary>
    /// A 3.5" shutter it came to, added to metal so the colour pass can leave it out.
    /// </summary>
    internal static DiskFrame? Faced(CutOut disk, bool threeAndHalf, List<DiskFrame> metal)
        => FacedOn(disk, BodyOf(disk), threeAndHalf, metal);

    /// <summary>
    /// Faced on a given plastic.
    /// </summary>
    private static DiskFrame? FacedOn(CutOut disk, Body plastic, bool threeAndHalf, List<DiskFrame> metal)
    {
        // The body colour that every masked or transparent pixel is blended into, so FaceFinder
        // sees plain plastic there.
        var body = plastic.Colour;
        int width = disk.Width, height = disk.Height;
        // A full-resolution, three-channel copy of the cut, rebuilt on every attempt.
        var plot = new byte[width * height * 3];
        var small = Small(disk);
        var perSmall = small.Dpi / 25.4;
        // Millimetres to reduced pixels, never less than 1.
        int px(double mm) => Math.Max(1, (int)Math.Round(mm * perSmall));
        // Opaque pixels of the reduced image, pulled in by EdgeMm from its border; anything nearer
        // the edge is painted over.
        var inside = Inside(small, px(EdgeMm));
        // For 3.5" disks, the shutter region starts out masked, and metal faces found later are
        // added to it by Mark.
        var metallish = threeAndHalf ? Shutter(inside, small, px) : new bool[inside.Length];
        // Full-resolution pixels per reduced pixel, the same factor Small uses, for looking up the
        // masks below.
        var factor = Math.Max(1, (int)Math.Round(disk.Dpi / FindDpi));
        var perMm = disk.Dpi / 25.4;
        var halfWidth = width / perMm / 2;
        var halfHeight = height / perMm / 2;
        var edgeX = halfWidth - OutlineMm;
        var edgeY = halfHeight - OutlineMm;
        // True when both ends of a side lie within OutlineMm of a disk edge line; off gives a
        // point's signed distance from that line.
        bool Along(MmPoint p, MmPoint q, Func<MmPoint, double> off) => Math.Abs(off(p)) <= OutlineMm && Math.Abs(off(q)) <= OutlineMm;
        // A pass ends with a result or null unless it finds a metal face, which is masked before
        // the next pass; after three metal faces the search gives up.
        for (var attempt = 0; attempt < 3; attempt++)
        {
            for (var i = 0; i < width * height; i++)
            {
                // The reduced index, clamped for trailing pixels. For example, width 1003 with
                // factor 4 gives a reduced width of 250, so x = 1001 maps to 250 and is clamped to
                // 249.
                var inSmall = Math.Min(small.Height - 1, i / width / factor) * small.Width + Math.Min(small.Width - 1, i % width / factor);
                // Weight is the pixel's own alpha where the masks allow it, and 0 elsewhere.
                var weight = !metallish[inSmall] && inside[inSmall] ? disk.Pixels[i * 4 + 3] : 0;
                // Alpha-weighted blend over the body colour, rounded to nearest. For example,
                // pixel 200, body 100 and alpha 128 give (25600 + 12700 + 127) / 255 = 150.
                // Masked-out pixels take weight = 0 and become exactly the body colour.
                plot[i * 3] = (byte)((disk.Pixels[i * 4] * weight + body.B * (255 - weight) + 127) / 255);
                plot[i * 3 + 1] = (byte)((disk.Pixels[i * 4 + 1] * weight + body.G * (255 - weight) + 127) / 255);
                plot[i * 3 + 2] = (byte)((disk.Pixels[i * 4 + 2] * weight + body.R * (255 - weight) + 127) / 255);
            }
            // No options are passed beyond the default.
            var found = FaceFinder.Find(new Raster(width, height, 3, plot, disk.Dpi, disk.Dpi), default);
            if (found is not null)
            {
                // Pixel corners are turned into millimetres about the cut's centre, the frame
                // edgeX and edgeY are measured in.
                var corners = found.Corners.Select(c => new MmPoint((c.X + 0.5) / perMm - halfWidth, (c.Y + 0.5) / perMm - halfHeight)).ToList();
                var face = new DiskFrame();
                face.SetCorners(corners);
                // A shutter or hub is recorded in metal (which FindFresh and ByColour use) and
                // masked, and the loop runs again.
                if (threeAndHalf && IsMetalPart(face, edgeX, edgeY))
                {
                    metal.Add(face);
                    Mark(metallish, small, face);
                    continue;
                }
                // Area as half the cross product of the diagonals. For a 40×30 mm rectangle, the
                // diagonals (40,30) and (-40,30) give |1200 + 1200| / 2 = 1200 mm².
                var area = Math.Abs((corners[2].X - corners[0].X) * (corners[3].Y - corners[1].Y)
                    - (corners[3].X - corners[1].X) * (corners[2].Y - corners[0].Y)) / 2;
                // All four sides lying on the disk outline (0–1 on the top, 1–2 on the right, 2–3
                // on the bottom, 3–0 on the left) means the face is the disk itself, not a label.
                var cutOff = Along(corners[0], corners[1], p => p.Y + edgeY)
                    && Along(corners[1], corners[2], p => p.X - edgeX)
                    && Along(corners[2], corners[3], p => p.Y - edgeY)
                    && Along(corners[3], corners[0], p => p.X + edgeX);
                // Any single failed test rejects the face outright, leaving FindFresh to try
                // ByColour. 4 × edgeX × edgeY is the disk's area, so for edgeX 45 and edgeY 47 a
                // face above 0.85 × 8460 = 7191 mm² is refused.
                if (found.Confidence < SureLabel || cutOff || area > MostOfDisk * 4 * edgeX * edgeY || area < SmallestMm2
                    || Math.Min(face.Width, face.Height) < ShortestMm
                    || (threeAndHalf && Metal(disk, face) > 0.5)
                    || !Edged(face, small, inside, metallish, plastic))
                {
                    return null;
                }
                // Each accepted face is refined corner by corner against the body colour before
                // being returned.
                return Sharpened(face, disk, body);
            }
            // A pass with no face ends the search immediately; only metal faces cause a retry.
            return null;
        }
        return null;
    }

    /// <summary>
    /// Whether a frame is backed by the plastic all the way round.
    /// </summary>
    private static bool Edged(DiskFrame face, Reduced small, bool[] inside, bool[] painted, Body body)
    {
        var perMm = small.Dpi / 25.4;
        var map = face.Mapping();
        var halfWidth = small.Width / perMm / 2;
        var halfHeight = small.Height / perMm / 2;
        // Half the frame's size in its own axes.
        double w = face.Width / 2; double h = face.Height / 2;

        // A sample point off the reduced image counts as plastic, and so does one near the
        // transparent border, masked metal that reads metallic, or a colour within Grow of the
        // body.
        bool Plastic(double u, double v)
        {
            var (x, y) = map.ToScan(u, v);
            var sx = (int)Math.Floor((x + halfWidth) * perMm);
            var sy = (int)Math.Floor((y + halfHeight) * perMm);
            if (sx < 0 || sy < 0 || sx >= small.Width || sy >= small.Height)
            {
                return true;
            }
            var i = sy * small.Width + sx;
            return !inside[i] || (painted[i] && Metallic(small.Colour, i)) || Difference(small.Colour, i, body.Colour) < body.Grow;
        }

        // Reads 41 points from 0.1 to 0.9 of a side; at least 21 must be plastic, so just over
        // half is enough.
        bool AllAlong(Func<double, (double, double)> at)
        {
            var met = 0;
            for (var k = 0; k <= 40; k++)
            {
                var (u, v) = at(0.1 + EndsFrom * k / 40);
                if (Plastic(u, v))
                {
                    met++;
                }
            }
            return met >= 20.5;
        }

        // Each side is read along a line EdgeMm outside the frame: top, right, bottom, then left.
        return AllAlong(t => (-w + 2 * w * t, -h - EdgeMm))
            && AllAlong(t => (w + EdgeMm, -h + 2 * h * t))
            && AllAlong(t => (-w + 2 * w * t, h + EdgeMm))
            && AllAlong(t => (-w - EdgeMm, -h + 2 * h * t));
    }

    /// <summary>
    /// The share of reduced pixels under the frame that pass the metallic test, or 0 when the frame
    /// covers none; FacedOn refuses a face above one half on 3.5" disks.
    /// </summary>
    private static double Metal(CutOut disk, DiskFrame frame)
    {
        var small = Small(disk);
        var perMm = small.Dpi / 25.4;
        var map = frame.Mapping();
        int metallic = 0, counted = 0;
        var halfWidth = small.Width / perMm / 2;
        var halfHeight = small.Height / perMm / 2;
        for (var y = 0; y < small.Height; y++)
        {
            for (var x = 0; x < small.Width; x++)
            {
                var (u, v) = map.FromScan((x + 0.5) / perMm - halfWidth, (y + 0.5) / perMm - halfHeight);
                if (Math.Abs(u) > frame.Width / 2 || Math.Abs(v) > frame.Height / 2)
                {
                    continue;
                }
                var i = y * small.Width + x;
                var r = small.Colour[i * 3]; var g = small.Colour[i * 3 + 1]; var b = small.Colour[i * 3 + 2];
                var brightest = Math.Max(r, Math.Max(g, b)); var darkest = Math.Min(r, Math.Min(g, b));
                var level = (r + g + b) / 3;
                counted++;
                if (brightest - darkest <= MetalGreyest && level >= MetalDarkest && level <= MetalLightest)
                {
                    metallic++;
                }
            }
        }
        return counted == 0 ? 0 : (double)metallic / counted;
    }
    /// <summary>
    /// Fallback finder: builds a mask of everything that differs from the plastic and takes the
    /// largest region that passes as a label.
    /// </summary>
    internal static DiskFrame? ByColour(CutOut disk, bool threeAndHalf, IReadOnlyList<DiskFrame> metal)
    {
        var small = Small(disk);
        var plastic = BodyOf(disk);
        var perMm = small.Dpi / 25.4;
        int px(double mm) => Math.Max(1, (int)Math.Round(mm * perMm));
        var width = small.Width;
        var inside = Inside(small, px(EdgeMm));
        var differs = new bool[width * small.Height];
        for (var i = 0; i < differs.Length; i++)
        {
            // Only pixels inside the pulled-in opaque area can count, so the border never joins a
            // label.
            differs[i] = inside[i] && Difference(small.Colour, i, plastic.Colour) >= plastic.Grow;
        }

        // Pieces at the SpeckMm2 bound are kept and recombined into one mask by Only.
        differs = Only(DiskFinder.Pieces(differs, width, small.Height, SpeckMm2 * perMm * perMm), differs.Length);
        if (threeAndHalf)
        {
            // On 3.5" disks, the shutter region, the four corner windows and every metal face
            // FacedOn recorded are cleared before regions are formed.
            differs = WithoutShutter(differs, small, px);
            WithoutWindows(differs, small);
            var keep = new bool[differs.Length];
            foreach (var face in metal)
            {
                Mark(keep, small, face);
            }
            for (var i = 0; i < differs.Length; i++)
            {
                differs[i] &= !keep[i];
            }
        }
        // Closing and hole filling join a label's print into one solid region before it is
        // measured.
        var closed = DiskFinder.Close(differs, width, small.Height, px(CloseMm));
        DiskFinder.FillHoles(closed, width, small.Height);
        var reach = Math.Max(1, (int)Math.Round(ThinMm * perMm));
        // Shrunk then grown back by ThinMm, which breaks thin bridges between regions.
        closed = DiskFinder.Grow(DiskFinder.Grow(closed, width, small.Height, reach, false), width, small.Height, reach, true);

        // Half sizes are taken at full resolution in millimetres; they match the reduced image up
        // to the trailing pixels Small drops.
        var halfWidth = disk.Width / (disk.Dpi / 25.4) / 2;
        var halfHeight = disk.Height / (disk.Dpi / 25.4) / 2;
        var edgeX = halfWidth - OutlineMm;
        var edgeY = halfHeight - OutlineMm;
        // Largest region first, so the first one that is not a metal part is the one returned.
        foreach (var (pixels, _) in DiskFinder.Regions(closed, width, small.Height, SmallestMm2 * perMm * perMm).OrderByDescending(r => r.Area))
        {
            var found = Sharpened(DiskFinder.Box(pixels, small.Dpi), disk, plastic.Colour);
            // FoundDisk centres are measured from the cut's top-left corner; subtracting the half
            // size gives edges about the centre. The angle is ignored here.
            var left = found.CentreX - found.Width / 2 - halfWidth;
            var right = found.CentreX + found.Width / 2 - halfWidth;
            var top = found.CentreY - found.Height / 2 - halfHeight;
            var bottom = found.CentreY + found.Height / 2 - halfHeight;
            // An edge within RoomMm of the outline is snapped onto it. For example, with edgeX 45
            // and left -43.5, the gap is 1.5 mm, so left becomes -45.
            if (left + edgeX < RoomMm)
            {
                left = -edgeX;
            }
            if (edgeX - right < RoomMm)
            {
                right = edgeX;
            }
            if (top + edgeY < RoomMm)
            {
                top = -edgeY;
            }
            if (edgeY - bottom < RoomMm)
            {
                bottom = edgeY;
            }
            // The frame is rebuilt from the snapped edges, centred about the disk's middle, with
            // the sharpened angle.
            var settled = new DiskFrame { X = (left + right) / 2, Y = (top + bottom) / 2, Width = right - left, Height = bottom - top, Angle = found.Angle };
            // On a 3.5" disk, a region shaped like a shutter or a hub is skipped and the next
            // largest region is tried.
            if (!threeAndHalf || !IsMetalPart(settled, edgeX, edgeY))
            {
                return settled;
            }
        }
        return null;
    }

    /// <summary>
    /// Clears the corners of a 3.5" disk, where its windows lie, from a mask.
    /// </summary>
    private static void WithoutWindows(bool[] mask, Reduced small)
    {
        var perMm = small.Dpi / 25.4;
        double halfWidth = small.Width / perMm / 2.0, halfHeight = small.Height / perMm / 2.0;
        var edgeX = halfWidth - OutlineMm;
        var edgeY = halfHeight - OutlineMm;
        for (var i = 0; i < mask.Length; i++)
        {
            // The pixel centre in millimetres about the cut's centre.
            var plotX = (i % small.Width + 0.5) / perMm - halfWidth;
            var plotY = (i / small.Width + 0.5) / perMm - halfHeight;
            // Clears a WindowAcrossMm by WindowDownMm rectangle in each corner of the disk,
            // measured inward from the outline.
            if (edgeX - Math.Abs(plotX) <= WindowAcrossMm && edgeY - Math.Abs(plotY) <= WindowDownMm)
            {
                mask[i] = false;
            }
        }
    }

    /// <summary>
    /// A mask holding only the given pieces.
    /// </summary>
    private static bool[] Only(IEnumerable<int[]> pieces, int length)
    {
        // The union of all pieces; a pixel in several pieces is simply set again.
        var mask = new bool[length];
        foreach (var piece in pieces)
        {
            foreach (var i in piece)
            {
                mask[i] = true;
            }
        }
        return mask;
    }

    /// <summary>
    /// A mask without what lies at a 3.5" disk's shutter.
    /// </summary>
    private static bool[] WithoutShutter(bool[] mask, Reduced small, Func<double, int> px)
    {
        // The shutter mask is grown by ThinMm in Shutter, so a rim around the metal is cleared
        // too.
        var side = Shutter(mask, small, px);
        return mask.Select((on, i) => on && !side[i]).ToArray();
    }

    /// <summary>
    /// Marks where a 3.5" shutter stands against and about its window, both of metal too.
    /// </summary>
    private static bool[] Shutter(bool[] where, Reduced small, Func<double, int> px)
    {
        var mask = new bool[where.Length];
        foreach (var piece in ShutterPieces(where, small, px))
        {
            foreach (var i in piece)
            {
                mask[i] = true;
            }
        }
        // Grown outward by ThinMm so that the metal's edge is fully covered.
        return DiskFinder.Grow(mask, small.Width, small.Height, px(ThinMm), fromOutside: true);
    }

    /// <summary>
    /// The metallic pieces at a disk's shutter: a label standing against it has the edge of the metal for
    /// a wall, its contiguous region reads as metal and pushes its corners off the paper.
    /// </summary>
    internal static List<int[]> ShutterPieces(bool[] where, Reduced small, Func<double, int> px)
    {
        var width = small.Width;
        var height = small.Height;
        var stripped = new bool[where.Length];
        var perMm = small.Dpi / 25.4;
        var halfWidth = width / perMm / 2;
        var halfHeight = height / perMm / 2;
        var fromTheEdge = halfWidth - OutlineMm;
        var alongTheEdge = halfHeight - OutlineMm;
        // Fixed limits in millimetres: a pixel is considered only within the first of the disk's
        // centre line and within the second of the shutter edge.
        const double widerThanItLooks = 27.75;
        const double deeperThanItLooks = 36.5;
        for (var i = 0; i < where.Length; i++)
        {
            if (!where[i])
            {
                continue;
            }
            var plotX = (i % width + 0.5) / perMm - halfWidth;
            var plotY = (i / width + 0.5) / perMm - halfHeight;
            // A tall disk has its shutter at top or bottom, so |plotX| is checked against the
            // width limit and the distance from the top or bottom edge against the depth limit; a
            // wide disk uses the same test turned a quarter.
            if (fromTheEdge <= alongTheEdge
                    ? Math.Abs(plotX) > widerThanItLooks || alongTheEdge - Math.Abs(plotY) > deeperThanItLooks
                    : Math.Abs(plotY) > widerThanItLooks || fromTheEdge - Math.Abs(plotX) > deeperThanItLooks)
            {
                continue;
            }
            var index = i * 3;
            var r = small.Colour[index];
            var g = small.Colour[index + 1];
            var b = small.Colour[index + 2];
            var brightest = Math.Max(r, Math.Max(g, b));
            var darkest = Math.Min(r, Math.Min(g, b));
            var level = (r + g + b) / 3;
            // The same metallic test as Metallic and Metal.
            stripped[i] = brightest - darkest <= MetalGreyest && level >= MetalDarkest && level <= MetalLightest;
        }
        // A close by half ThinMm, then an open by ThinMm, joins the shutter's parts and drops thin
        // strands.
        stripped = DiskFinder.Close(stripped, width, height, px(ThinMm * 0.5));
        stripped = DiskFinder.Grow(DiskFinder.Grow(stripped, width, height, px(ThinMm), false), width, height, px(ThinMm), fromOutside: true);
        // Opaque pixels more than three EdgeMm in; at EdgeMm 1.5, that is 4.5 mm.
        var deep = Inside(small, px(EdgeMm * 3));
        // Only pieces reaching into that outer rim are kept, since a shutter runs to the disk's
        // edge; a metallic piece lying wholly inside is left out.
        return DiskFinder.Pieces(stripped, width, height, ShutterMm2 * small.Dpi / 25.4 * small.Dpi / 25.4)
            .Where(piece => !piece.All(i => deep[i])).ToList();
    }

    /// <summary>
    /// A found box moved edge by edge to where the colour steps hardest away from the body.
    /// </summary>
    private static FoundDisk Sharpened(FoundDisk box, CutOut disk, Bgr body)
    {
        // Moves returns the steps for the right, left, bottom and top edges, each positive
        // outward.
        var moves = Moves(box, disk, body);
        var angle = box.Angle * Math.PI / 180;
        double ux = Math.Cos(angle), uy = Math.Sin(angle);
        double vx = -Math.Sin(angle), vy = Math.Cos(angle);
        // The new distance of each edge from the old centre, along its own axis.
        var right = box.Width / 2 + moves[0];
        var left = box.Width / 2 + moves[1];
        var bottom = box.Height / 2 + moves[2];
        var top = box.Height / 2 + moves[3];
        // The centre moves half the difference between opposite edges. For example, width 40 with
        // a right move of +1 and a left move of -0.5 gives 21 and 19.5, so the width becomes 40.5
        // and the centre shifts 0.75 along u.
        var along = (right - left) / 2;
        var across = (bottom - top) / 2;
        return box with
        {
            CentreX = box.CentreX + ux * along + vx * across,
            CentreY = box.CentreY + uy * along + vy * across,
            Width = right + left,
            Height = bottom + top,
        };
    }

    /// <summary>
    /// The label's own edges, found the way a scan is sharpened: each corner moved by the steps read
    /// near its two ends.
    /// </summary>
    private static DiskFrame Sharpened(DiskFrame label, CutOut disk, Bgr body)
    {
        // Millimetres on the cut, used to turn the label's centred frame into a FoundDisk measured
        // from the top-left.
        var perMm = disk.Dpi / 25.4;
        var halfWidth = disk.Width / perMm / 2;
        var halfHeight = disk.Height / perMm / 2;
        var box = new FoundDisk(label.X + halfWidth, label.Y + halfHeight, label.Width, label.Height, label.Angle, DiskKind.Other);
        // Each edge is read twice: over its first part (from -0.8 to -0.27 of the half length) and
        // over its last part (from 0.27 to 0.8).
        var early = Moves(box, disk, body, -EndsFrom, -EndsTo);
        var late = Moves(box, disk, body, EndsTo, EndsFrom);
        var angle = label.Angle * Math.PI / 180;
        double ux = Math.Cos(angle), uy = Math.Sin(angle);
        double vx = -Math.Sin(angle), vy = Math.Cos(angle);
        // Each corner moves by the two edges meeting there, each read over the end nearer that
        // corner, so corners move independently and the result may no longer be a rectangle.
        var shifts = new (double u, double v)[] { (-late[1], -early[3]), (early[0], -late[3]), (late[0], early[2]), (-early[1], late[2]) };
        var corners = label.FourCorners()
            .Select((p, k) => new MmPoint(p.X + ux * shifts[k].u + vx * shifts[k].v, p.Y + uy * shifts[k].u + vy * shifts[k].v))
            .ToList();
        var sharpened = new DiskFrame();
        sharpened.SetCorners(corners);
        return sharpened;
    }

    /// <summary>
    /// The default reads each edge over its central 80% either side of the middle.
    /// </summary>
    private static double[] Moves(FoundDisk box, CutOut disk, Bgr body) => Moves(box, disk, body, -EndsFrom, EndsFrom);

    /// <summary>
    /// How far each edge of a box, right, left, bottom and top, lies from where the colour drops off the
    /// hardest, read along the stretch of the edge between the given shares of its half length.
    /// </summary>
    private static double[] Moves(FoundDisk box, CutOut disk, Bgr body, double from, double to)
    {
        var perMm = disk.Dpi / 25.4;
        // Mean per-channel colour gap from the body along a line parallel to an edge, at offset
        // off from the centre; it steps one pixel at a time, uses only fully opaque pixels, and
        // gives null when none is found.
        double? Line(double cx, double cy, double nx, double ny, double off, double half)
        {
            double tx = -ny, ty = nx;
            var sum = 0.0;
            var counted = 0;
            for (var t = from * half; t <= to * half; t += 1 / perMm)
            {
                var x = (int)Math.Floor((cx + nx * off + tx * t) * perMm);
                var y = (int)Math.Floor((cy + ny * off + ty * t) * perMm);
                if (x >= 0 && y >= 0 && x < disk.Width && y < disk.Height)
                {
                    var i = (y * disk.Width + x) * 4;
                    if (disk.Pixels[i + 3] >= 255)
                    {
                        sum += Math.Max(Math.Abs(disk.Pixels[i] - body.B),
                            Math.Max(Math.Abs(disk.Pixels[i + 1] - body.G), Math.Abs(disk.Pixels[i + 2] - body.R)));
                        counted++;
                    }
                }
            }
            return counted == 0 ? null : sum / counted;
        }
        var angle = box.Angle * Math.PI / 180;
        double ux = Math.Cos(angle), uy = Math.Sin(angle);
        double vx = -Math.Sin(angle), vy = Math.Cos(angle);
        // Right, left, bottom, top: each normal with the distance from the centre to the edge and
        // half the edge's length.
        var sides = new (double nx, double ny, double off, double half)[]
        {
            (ux, uy, box.Width / 2, box.Height / 2),
            (-ux, -uy, box.Width / 2, box.Height / 2),
            (vx, vy, box.Height / 2, box.Width / 2),
            (-vx, -vy, box.Height / 2, box.Width / 2),
        };
        var moves = new double[4];
        // From SharpenMm inside to 3 mm outside, one pixel per step. At 600 dpi, that is 35 steps
        // in and 71 out.
        var inward = (int)Math.Round(SharpenMm * perMm);
        var outward = (int)Math.Round(3 * perMm);
        for (var k = 0; k < 4; k++)
        {
            var (normalX, normalY, edge, length) = sides[k];
            var best = 0.0;
            for (var step = -inward; step < outward; step++)
            {
                var inner = Line(box.CentreX, box.CentreY, normalX, normalY, edge + step / perMm, length);
                var outer = Line(box.CentreX, box.CentreY, normalX, normalY, edge + (step + 1) / perMm, length);
                // The step with the largest drop, from the line to the next one outward, wins, and
                // the edge moves to the midpoint between them; an edge with no positive drop stays
                // at 0.
                if (inner is double a && outer is double b && a - b > best)
                {
                    best = a - b;
                    moves[k] = (step + 0.5) / perMm;
                }
            }
        }
        return moves;
    }

    /// <summary>
    /// A label's frame on the scan, from its place on the disk.
    /// </summary>
    public static DiskFrame OnScan(DiskFrame disk, DiskFrame label)
    {
        // When either frame has corners, the label's four corners are mapped through the disk's
        // upright mapping.
        if (disk.Corners != null || label.Corners != null)
        {
            var map = disk.Mapping();
            return new DiskFrame
            {
                Corners =
                [
                    .. label.FourCorners().Select(p => { var s = map.UprightToScan(p.X, p.Y, 0); return new MmPoint(s.X, s.Y); }),
                ],
            };
        }
        // Otherwise the label's centre is turned by the disk angle less its quarter turns. For
        // example, angle 2 with one turn rotates by -88°.
        var angle = (disk.Angle - 90 * disk.Turns) * Math.PI / 180;
        var cos = Math.Cos(angle);
        var sin = Math.Sin(angle);
        return new DiskFrame
        {
            X = disk.X + label.X * cos - label.Y * sin,
            Y = disk.Y + label.X * sin + label.Y * cos,
            Width = label.Width,
            Height = label.Height,
            Angle = disk.Angle - 90 * disk.Turns + label.Angle,
        };
    }

    /// <summary>
    /// The holes inside a mask no larger than the given size, filled.
    /// </summary>
    private static bool[] Window(bool[] mask, int width, int height, double largest)
    {
        // Holes are what FillHoles adds: set in the filled copy but not in the mask.
        var filled = (bool[])mask.Clone();
        DiskFinder.FillHoles(filled, width, height);
        var hole = new bool[mask.Length];
        for (var i = 0; i < mask.Length; i++)
        {
            hole[i] = filled[i] && !mask[i];
        }
        var window = new bool[mask.Length];
        // Every hole is found (bound 0), then only those of at most largest pixels are kept.
        foreach (var piece in DiskFinder.Pieces(hole, width, height, 0).Where(p => p.Length <= largest))
        {
            foreach (var i in piece)
            {
                window[i] = true;
            }
        }
        // Filling the kept holes also covers anything enclosed within them.
        DiskFinder.FillHoles(window, width, height);
        return window;
    }

    /// <summary>
    /// Cached by ScanMemory.Label on its key; the factory gets copies of both frames, so it works
    /// on its own copies rather than the caller's objects.
    /// </summary>
    public static CutOut Cut(string scan, string glass, ScanArea area, DiskFrame disk, DiskFrame label, Body body)
        => ScanMemory.Label(scan, glass, area, disk, label, body, () => CutFresh(scan, glass, area, disk.Copy(), label.Copy(), body));

    private static CutOut CutFresh(string scan, string glass, ScanArea area, DiskFrame disk, DiskFrame label, Body body)
    {
        // The ground measurement gives the glass background and its Grow, used to tell paper that
        // is off the ground.
        var ground = DiskFinder.Measure(scan, glass, area);
        // The sample covers the label's frame on the scan, plus RoomMm on each side.
        var (colour, grey, width, height, dpi) = DiskCutter.Sample(scan, ground, OnScan(disk, label), RoomMm, null);
        var perMm = dpi / 25.4;
        var room = (int)Math.Round(RoomMm * perMm);
        // True for pixels at least room from every border of the sample, that is, within the label
        // frame itself.
        bool InFrame(int i) => i % width >= room && i % width < width - room && i / width >= room && i / width < height - room;
        // A hand-set label is cut by the disk's outline alone, with no colour analysis.
        if (label.ByHand)
        {
            return InTheFrame(colour, OnTheDisk(disk, OnScan(disk, label), width, height, perMm), width, height, room, dpi);
        }
        // Smoothing radius in sample pixels: round(dpi / 300), at least 1, so 2 at 600 dpi.
        var radius = Math.Max(1, (int)Math.Round(dpi / FindDpi / 2.0));
        var differs = SmoothedDifference(colour, width, height, radius, body.Colour);
        // A light smoothing (radius 1) for the alpha ramp, kept apart from the heavier one used to
        // decide what is painted.
        var plastic = SmoothedDifference(colour, width, height, 1, body.Colour);
        var offGround = DiskCutter.Smoothed(grey, width, height, Math.Max(1, (int)Math.Round(dpi / FindDpi / 2.0)));
        var painted = new bool[width * height];
        for (var i = 0; i < painted.Length; i++)
        {
            // Painted means far enough from the plastic and either inside the frame or standing
            // off the glass.
            painted[i] = differs[i] >= body.Grow && (InFrame(i) || offGround[i] >= ground.Grow);
        }
        painted = Only(DiskFinder.Pieces(painted, width, height, SolidMm * perMm * perMm), painted.Length);
        var reach = Math.Max(1, (int)Math.Round(EdgeMm * perMm));
        // Closed by EdgeMm and holes filled, giving one solid outline.
        var closed = DiskFinder.Close(painted, width, height, reach);
        DiskFinder.FillHoles(closed, width, height);
        // Holes of at most WindowMm2 in the painted mask are cut back out of the closed outline.
        if (disk.Kind == DiskKind.Tape)
        {
            var window = Window(painted, width, height, WindowMm2 * perMm * perMm);
            for (var i = 0; i < closed.Length; i++)
            {
                closed[i] &= !window[i];
            }
        }
        closed = Largest(closed, width, height);
        // Uncornered takes back closed pixels that the outside reaches through unpainted pixels
        // within reach.
        painted = Uncornered(painted, closed, width, height, reach);
        var thread = Math.Max(1, (int)Math.Round(ThreadMm * perMm));
        // Opened by ThreadMm, then reduced to its largest part.
        painted = Largest(DiskFinder.Grow(DiskFinder.Grow(painted, width, height, thread, false), width, height, thread, fromOutside: true), width, height);
        var foreign = new bool[painted.Length];
        for (var i = 0; i < painted.Length; i++)
        {
            foreign[i] = !painted[i];
        }
        // The border zone: pixels within radius + 1 of anything not painted, where alpha is graded
        // instead of set.
        var touching = DiskFinder.Grow(foreign, width, height, radius + 1, fromOutside: true);
        var paper = new bool[painted.Length];
        var cut = new bool[painted.Length];
        for (var i = 0; i < painted.Length; i++)
        {
            // paper is unpainted pixels within the frame or off the glass; cut is painted pixels
            // clear of the border zone.
            paper[i] = !painted[i] && (InFrame(i) || offGround[i] >= ground.Grow);
            cut[i] = painted[i] && !touching[i];
        }
        // white is the plastic difference that 90% of the paper pixels stay within.
        var white = Within(plastic, paper, SureLabel);
        // The median difference inside the cut, never below the body's own Grow.
        var plasticGrow = Math.Max(body.Grow, Within(differs, cut, 0.5));
        var alpha = new byte[width * height];
        for (int y = 0, i = 0; y < height; y++)
        {
            for (var x = 0; x < width; x++, i++)
            {
                // Away from the border zone, alpha is simply 255 on painted pixels and 0
                // elsewhere.
                if (!touching[i])
                {
                    alpha[i] = painted[i] ? (byte)255 : (byte)0;
                }
                else if (painted[i] || (x > 0 && painted[i - 1]) || (x < width - 1 && painted[i + 1]) || (y > 0 && painted[i - width]) || (y < height - 1 && painted[i + width]))
                {
                    // A linear ramp from white to plasticGrow. For example, white 10, plasticGrow
                    // 50 and difference 30 give 0.5, which rounds to 128; border pixels that are
                    // neither painted nor next to painted ones stay 0.
                    alpha[i] = (byte)Math.Round(255 * Math.Clamp((plastic[i] - white) / Math.Max(1, plasticGrow - white), 0, 1));
                }
            }
        }
        return InTheFrame(colour, alpha, width, height, room, dpi);
    }

    /// <summary>
    /// The cut, kept inside the frame
    /// </summary>
    private static CutOut InTheFrame(byte[] colour, byte[] alpha, int width, int height, int room, double dpi)
    {
        // Drops room from every side, leaving at least one pixel each way.
        var cropWidth = Math.Max(1, width - 2 * room);
        var cropHeight = Math.Max(1, height - 2 * room);
        var colourOut = new byte[cropWidth * cropHeight * 3];
        var alphaOut = new byte[cropWidth * cropHeight];
        for (var y = 0; y < cropHeight; y++)
        {
            // The source row and column are clamped, so a crop larger than what is left still
            // reads inside the sample.
            var from = Math.Min(height - 1, y + room) * width + Math.Min(width - 1, room);
            Array.Copy(colour, from * 3, colourOut, y * cropWidth * 3, cropWidth * 3);
            Array.Copy(alpha, from, alphaOut, y * cropWidth, cropWidth);
        }
        return DiskCutter.Join(colourOut, alphaOut, cropWidth, cropHeight, dpi);
    }

    /// <summary>
    /// Where the disk itself lies among a cut's pixels: nothing outside its four corners.
    /// </summary>
    private static byte[] OnTheDisk(DiskFrame disk, DiskFrame onScan, int width, int height, double perMm)
    {
        var corners = disk.FourCorners();
        // A point lies inside the convex quadrilateral when no two edge cross products have
        // opposite signs; points on an edge count as inside.
        bool Inside(double x, double y)
        {
            var neg = false; var pos = false;
            for (var k = 0; k < 4; k++)
            {
                var a = corners[k]; var b = corners[(k + 1) % 4];
                var cross = (b.X - a.X) * (y - a.Y) - (b.Y - a.Y) * (x - a.X);
                if (cross < 0) { neg = true; }
                else if (cross > 0) { pos = true; }
            }
            return !(neg && pos);
        }
        var map = onScan.Mapping();
        // With an odd number of quarter turns, the label's width and height swap places on the
        // sample.
        var rotated = onScan.Turns % 2 == 1;
        // The 5 mm matches twice RoomMm, the margin around the sampled label.
        var margin = 5;
        var stretched = (rotated ? onScan.Height : onScan.Width) + margin;
        var across = (rotated ? onScan.Width : onScan.Height) + margin;
        var alpha = new byte[width * height];
        for (var y = 0; y < height; y++)
        {
            for (var x = 0; x < width; x++)
            {
                // The pixel centre, measured about the middle of the label plus its margin, is
                // mapped to the scan and tested against the disk's corners.
                var (u, v) = map.UprightToScan((x + 0.5) / perMm - stretched / 2.0, (y + 0.5) / perMm - across / 2.0, 0);
                alpha[y * width + x] = Inside(u, v) ? (byte)255 : (byte)0;
            }
        }
        return alpha;
    }
    /// <summary>
    /// The back, spine and front laid out together, each one's paper starting where the one above it ends.
    /// </summary>

    public static CutOut Wrapped(CutOut front, CutOut spine, CutOut back) => WrappedWithJoins(front, spine, back).disk;

    /// <summary>
    /// Wrapped, together with the row at which each part after the first starts its paper.
    /// </summary>
    public static (CutOut disk, int[] joins) WrappedWithJoins(CutOut front, CutOut spine, CutOut back)
    {
        var pieces = WrappedPieces(front, spine, back);
        // The canvas is just large enough to hold every placed part.
        var width = pieces.Max(p => p.offset + p.cut.Width);
        var height = pieces.Max(p => p.top + p.cut.Height);
        var pixels = new byte[width * height * 4];
        foreach (var (cut, offset, top) in pieces)
        {
            for (var y = 0; y < cut.Height; y++)
            {
                for (var x = 0; x < cut.Width; x++)
                {
                    var from = (y * cut.Width + x) * 4;
                    var alpha = cut.Pixels[from + 3];
                    // Transparent pixels leave whatever is below untouched.
                    if (alpha == 0)
                    {
                        continue;
                    }
                    var to = ((top + y) * width + offset + x) * 4;
                    // Opaque pixels, or any pixel landing on empty canvas, are copied whole.
                    if (alpha == 255 || pixels[to + 3] == 0)
                    {
                        Array.Copy(cut.Pixels, from, pixels, to, 4);
                    }
                    else
                    {
                        // Blended over what is already there where the parts overlap.
                        double fresh = alpha / 255.0, beneath = pixels[to + 3] / 255.0 * (1 - fresh);
                        var total = fresh + beneath;
                        for (var c = 0; c < 3; c++)
                        {
                            pixels[to + c] = (byte)Math.Round((cut.Pixels[from + c] * fresh + pixels[to + c] * beneath) / total);
                        }
                        pixels[to + 3] = (byte)Math.Round(total * 255);
                    }
                }
            }
        }
        var disk = new CutOut(pixels, width, height, front.Dpi);
        // The canvas row where the paper of the spine and of the front begins.
        var joins = pieces.Skip(1).Select(p => p.top + PaperOf(p.cut).top).ToArray();
        return (disk, joins);
    }

    /// <summary>
    /// Where every part of a wrap lies, the back turned half way round, each centred across and placed
    /// below the one before.
    /// </summary>
    public static List<(CutOut cut, int offset, int top)> WrappedPieces(CutOut front, CutOut spine, CutOut back)
    {
        foreach (var extra in new[] { spine, back })
        {
            // Resolutions may differ by up to 1% of the front's dpi; any more and the parts cannot
            // be stacked.
            if (Math.Abs(extra.Dpi - front.Dpi) > front.Dpi / 100.0)
            {
                throw new InvalidOperationException("The front, the spine and the back were scanned at different resolutions.");
            }
        }
        // Top to bottom: the back turned half way round, then the spine, then the front.
        var cuts = new[] { Turned(back), spine, front };
        var paper = cuts.Select(PaperOf).ToList();
        var centres = paper.Select(p => (p.left + p.right) / 2.0).ToList();
        var furthest = centres.Max();
        // Each part is shifted right so its paper centre lines up with the rightmost one. For
        // example, centres 100, 95 and 102 give offsets 2, 7 and 0.
        var offsets = centres.Select(m => (int)Math.Round(furthest - m)).ToList();
        // Each part's paper starts where the paper of the part above it ends.
        var tops = new int[cuts.Length];
        for (var k = 1; k < cuts.Length; k++)
        {
            // For example, when the first part's paper ends at row 300 and the second's begins at
            // row 20, the second part starts at row 280.
            tops[k] = tops[k - 1] + paper[k - 1].bottom - paper[k].top;
        }
        // Tops can go negative, so all of them are shifted until the smallest is 0.
        var ownTop = tops.Min();
        return cuts.Select((cut, k) => (cut, offsets[k], top: tops[k] - ownTop)).ToList();
    }

    private static (int top, int bottom, int left, int right) PaperOf(CutOut piece)
    {
        // Left and right come from StitchSnap.PaperOf in millimetres from the centre and are
        // turned into columns here.
        var paper = StitchSnap.PaperOf(piece);
        var perMm = piece.Dpi / 25.4;
        var (width, height) = (piece.Width, piece.Height);
        int Across(double mm) => (int)Math.Round(width / 2.0 + mm * perMm);
        int left, right;
        left = Math.Clamp(Across(paper.Left), 0, width - 1);
        right = Math.Clamp(Across(paper.Right), 1, width);
        const int TakeOfTheEdge = 20;
        // A twentieth of the width is skipped at each side, away from the paper's edges.
        var margin = (right - left) / TakeOfTheEdge;
        var offsets = new List<int>();
        var lengths = new List<int>();
        for (int x = left + margin, last = right - margin; x < last; x++)
        {
            // The first and last rows with alpha of at least 128 in this column.
            var top = -1; var bottom = -1;
            for (var y = 0; y < height; y++)
            {
                if (piece.Pixels[(y * width + x) * 4 + 3] >= 128)
                {
                    if (top < 0)
                    {
                        top = y;
                    }
                    bottom = y;
                }
            }
            if (top >= 0)
            {
                offsets.Add(top);
                lengths.Add(bottom + 1);
            }
        }
        // With no such column, the whole height counts as paper.
        if (offsets.Count == 0)
        {
            return (0, height, left, right);
        }
        offsets.Sort();
        lengths.Sort();
        // Sorted tops and bottoms with a twentieth dropped: the top is where nearly all columns
        // have begun, and the bottom where nearly all still run. With 100 columns, that is
        // offsets[94] and lengths[5].
        var drop = offsets.Count / TakeOfTheEdge;
        return (offsets[offsets.Count - 1 - drop], lengths[drop], left, right);
    }

    /// <summary>
    /// Turns a cut half way round.
    /// </summary>
    private static CutOut Turned(CutOut cut)
    {
        var pixels = new byte[cut.Pixels.Length];
        var total = cut.Width * cut.Height;
        for (var i = 0; i < total; i++)
        {
            // Reversing the pixel order turns the image 180°.
            Array.Copy(cut.Pixels, i * 4, pixels, (total - 1 - i) * 4, 4);
        }
        return cut with { Pixels = pixels };
    }

    private static double Middle(CutOut cut)
    {
        int left = -1, right = -1;
        for (var x = 0; x < cut.Width; x++)
        {
            for (var y = 0; y < cut.Height; y++)
            {
                // The first pixel with alpha of at least 128 in a column marks the column as used;
                // the break moves on to the next column.
                if (cut.Pixels[(y * cut.Width + x) * 4 + 3] >= 128)
                {
                    if (left < 0)
                    {
                        left = x;
                    }
                    right = x;
                    break;
                }
            }
        }
        // The midpoint of the outermost used columns. For example, 10 and 89 give (10 + 89 + 1) /
        // 2 = 50; with none used, it is the image's centre.
        return left >= 0 ? (left + right + 1) / 2.0 : cut.Width / 2.0;
    }

    internal sealed record Reduced(byte[] Colour, byte[] Alpha, int Width, int Height, double Dpi);

    internal static Reduced Small(CutOut disk)
    {
        // For example, 400 dpi gives round(2.67) = 3, so the reduced image is at 133.3 dpi.
        var factor = Math.Max(1, (int)Math.Round(disk.Dpi / FindDpi));
        // Trailing pixels that don't fill a block are dropped.
        var width = Math.Max(1, disk.Width / factor);
        var height = Math.Max(1, disk.Height / factor);
        var colour = new byte[width * height * 3];
        var alpha = new byte[width * height];
        for (var y = 0; y < height; y++)
        {
            for (var x = 0; x < width; x++)
            {
                int r = 0, g = 0, b = 0, a = 0, n = 0;
                for (var dy = 0; dy < factor; dy++)
                {
                    for (var dx = 0; dx < factor; dx++)
                    {
                        var i = ((y * factor + dy) * disk.Width + x * factor + dx) * 4;
                        r += disk.Pixels[i];
                        g += disk.Pixels[i + 1];
                        b += disk.Pixels[i + 2];
                        a += disk.Pixels[i + 3];
                        n++;
                    }
                }
                var o = y * width + x;
                // Block averages, truncated toward zero.
                colour[o * 3] = (byte)(r / n);
                colour[o * 3 + 1] = (byte)(g / n);
                colour[o * 3 + 2] = (byte)(b / n);
                alpha[o] = (byte)(a / n);
            }
        }
        return new Reduced(colour, alpha, width, height, disk.Dpi / factor);
    }

    private static bool[] Inside(Reduced small, int depth)
    {
        var mask = new bool[small.Alpha.Length];
        for (var i = 0; i < mask.Length; i++)
        {
            // Only fully opaque pixels count as inside before the pull-in.
            mask[i] = small.Alpha[i] == 255;
        }
        return DiskFinder.Grow(mask, small.Width, small.Height, depth, fromOutside: false);
    }

    private static bool[] Band(Reduced small)
    {
        var perMm = small.Dpi / 25.4;
        var edge = Inside(small, Math.Max(1, (int)Math.Round(EdgeMm * perMm)));
        // The deep limit is at least two pixels while the edge limit is at least one, so at very
        // low resolution the band still has some width.
        var deep = Inside(small, Math.Max(2, (int)Math.Round(BandMm * perMm)));
        var band = new bool[edge.Length];
        for (var i = 0; i < band.Length; i++)
        {
            band[i] = edge[i] && !deep[i];
        }
        return band;
    }

    private static Reading ReadFresh(CutOut disk)
    {
        var small = Small(disk);
        var band = Band(small);
        var taken = Enumerable.Range(0, band.Length).Where(i => band[i]).ToList();
        // The commonest colour of the whole band, which stands as the plastic when the corners
        // agree.
        var commonest = CommonestOf(small.Colour, taken);
        var body = BodyIn(small.Colour, taken, commonest);
        var perMm = small.Dpi / 25.4;

        // Each side of the band cut into boxes of about ten millimetres.
        const int BoxMm = 10;
        var width = small.Width; var height = small.Height;
        var dims = new[] { width, height, width, height };
        // At least four boxes per side. For example, a 90 mm side gives 9.
        var perSide = dims.Select(l => Math.Max(4, (int)Math.Round(l / perMm / BoxMm))).ToArray();
        // Side, index along the edge, and the pixels of the box there.
        var boxes = perSide.Select(c => Enumerable.Range(0, c).Select(_ => new List<int>()).ToArray()).ToArray();
        for (var y = 0; y < height; y++)
        {
            for (var x = 0; x < width; x++)
            {
                var at = y * width + x;
                if (!band[at])
                {
                    continue;
                }
                // Top, right, bottom, left: each pixel goes to the side it lies nearest.
                int[] across = { y, width - 1 - x, height - 1 - y, x };
                // A pixel equally near two sides goes to the first in top, right, bottom, left
                // order. position runs clockwise: along the top left to right, down the right,
                // along the bottom right to left, up the left.
                int side = Array.IndexOf(across, across.Min()), position = side switch
                {
                    0 => x,
                    1 => y,
                    2 => width - 1 - x,
                    _ => height - 1 - y,
                };
                var along = side % 2 == 0 ? width : height;
                // Box index = position × count / length, clamped to the last box.
                boxes[side][Math.Min(perSide[side] - 1, position * perSide[side] / along)].Add(at);
            }
        }
        // Each box's commonest colour, or null for an empty box.
        var read = boxes.Select(s => s.Select(p => p.Count == 0 ? (Bgr?)null : CommonestOf(small.Colour, p)).ToArray()).ToArray();

        // An empty box counts as agreeing, so it never forces the slower path.
        bool agrees(Bgr? c) => c == null || Same(c.Value, commonest);
        Bgr? first(int s) => read[s].FirstOrDefault(c => c != null);
        Bgr? last(int s) => read[s].LastOrDefault(c => c != null);
        // Both ends of every side, corner by corner.
        var ends = new[] { first(0), last(3), last(0), first(1), first(2), last(1), last(2), first(3) };
        // Every corner agrees with the commonest colour, so no search is made here; Tried stays
        // false and FindFresh runs FacedOn itself.
        if (ends.All(agrees))
        {
            return new Reading(body, false, null, []);
        }

        var metal = new List<DiskFrame>();
        // Corners disagree, so a face is sought first with the band's commonest colour as the
        // plastic.
        var faced = FacedOn(disk, body, KindOfCut(disk) == DiskKind.ThreeAndHalf, metal);
        if (faced != null)
        {
            return new Reading(body, true, faced, metal);
        }
        // Each shown colour in turn as the plastic to look for.
        var colours = new List<Bgr>();
        foreach (var c in ends)
        {
            // Each distinct corner colour that differs from the commonest is tried once as the
            // plastic.
            if (c == null || Same(c.Value, commonest) || colours.Any(t => Same(t, c.Value)))
            {
                continue;
            }
            colours.Add(c.Value);
            // The new band is every box, on any side, whose colour matches this one.
            var colourBand = boxes.SelectMany(s => s).Zip(read.SelectMany(s => s)).Where(p => p.Second != null && Same(p.Second.Value, c.Value)).SelectMany(p => p.First);
            var colourBody = BodyIn(small.Colour, colourBand, c.Value);
            var colourMetal = new List<DiskFrame>();
            var colourFrame = FacedOn(disk, colourBody, KindOfCut(disk) == DiskKind.ThreeAndHalf, colourMetal);
            if (colourFrame != null)
            {
                return new Reading(colourBody, true, colourFrame, colourMetal);
            }
        }
        // Nothing found: the first body is kept, along with the metal from the first search, and
        // Tried is set so FindFresh goes straight to ByColour.
        return new Reading(body, true, null, metal);
    }

    private static DiskKind KindOfCut(CutOut disk)
    {
        var perMm = disk.Dpi / 25.4;
        // DiskSizes.Kind classes the disk by its own width and height in millimetres.
        return DiskSizes.Kind(disk.Width / perMm - 2 * OutlineMm, disk.Height / perMm - 2 * OutlineMm);
    }

    internal static bool Same(Bgr a, Bgr b) => Math.Max(Math.Abs(a.B - b.B),
        Math.Max(Math.Abs(a.G - b.G), Math.Abs(a.R - b.R))) <= SameColour;

    /// <summary>
    /// The commonest colour among the given pixels, picked the way a scan remembers its plastic.
    /// </summary>
    internal static Bgr Commonest(byte[] colour, bool[] taken)
    {
        // Each channel is cut to 5 bits, giving 32768 cubes; the result is the mean of the pixels
        // in the fullest cube, with ties going to the lowest cube.
        int Cube(int j) => colour[j * 3] >> 3 << 10 | colour[j * 3 + 1] >> 3 << 5 | colour[j * 3 + 2] >> 3;
        var histogram = new int[32768];
        for (var i = 0; i < taken.Length; i++)
        {
            if (taken[i])
            {
                histogram[Cube(i)]++;
            }
        }
        var cube = Array.IndexOf(histogram, histogram.Max());
        long b = 0, g = 0, r = 0, n = 0;
        for (var i = 0; i < taken.Length; i++)
        {
            if (taken[i] && Cube(i) == cube)
            {
                b += colour[i * 3];
                g += colour[i * 3 + 1];
                r += colour[i * 3 + 2];
                n++;
            }
        }
        // With no pixels taken, the result is black.
        return n == 0 ? new Bgr(0, 0, 0) : new Bgr((byte)(b / n), (byte)(g / n), (byte)(r / n));
    }

    private static Bgr CommonestOf(byte[] colour, IEnumerable<int> taken)
    {
        // The same cube counting as Commonest, over an index list instead of a mask.
        int Cube(int k) => colour[k * 3] >> 3 << 10 | colour[k * 3 + 1] >> 3 << 5 | colour[k * 3 + 2] >> 3;
        var histogram = new int[32768];
        foreach (var i in taken)
        {
            histogram[Cube(i)]++;
        }
        var cube = Array.IndexOf(histogram, histogram.Max());
        long b = 0, g = 0, r = 0, n = 0;
        foreach (var i in taken)
        {
            if (Cube(i) == cube)
            {
                b += colour[i * 3];
                g += colour[i * 3 + 1];
                r += colour[i * 3 + 2];
                n++;
            }
        }
        return n == 0 ? new Bgr(0, 0, 0) : new Bgr((byte)(b / n), (byte)(g / n), (byte)(r / n));
    }

    /// <summary>
    /// Takes off a closed mask what the outside reaches through pixels that do not stand out, as far as
    /// the given reach from its edge.
    /// </summary>
    private static bool[] Uncornered(bool[] differs, bool[] closed, int width, int height, int reach)
    {
        var outside = new bool[closed.Length];
        for (var i = 0; i < closed.Length; i++)
        {
            outside[i] = !closed[i];
        }
        // Only closed pixels within reach of the outside can be taken away.
        var paper = DiskFinder.Grow(outside, width, height, reach, fromOutside: true);
        var kept = (bool[])closed.Clone();
        var queue = new Queue<int>();
        for (var i = 0; i < closed.Length; i++)
        {
            if (outside[i])
            {
                queue.Enqueue(i); // The seeds, never checked themselves.
            }
        }
        while (queue.Count > 0)
        {
            var i = queue.Dequeue();
            var x = i % width; var y = i / width;
            foreach (var j in stackalloc[] { x > 0 ? i - 1 : -1, x < width - 1 ? i + 1 : -1,
                                             y > 0 ? i - width : -1, y < height - 1 ? i + width : -1 })
            {
                // A neighbour is removed only if it is still kept, does not stand out and lies
                // within reach; it then spreads the removal further.
                if (j >= 0 && kept[j] && !differs[j] && paper[j])
                {
                    kept[j] = false;
                    queue.Enqueue(j);
                }
            }
        }
        return kept;
    }

    /// <summary>
    /// The level at which the given share of a mask's pixels is reached, counting up from nothing.
    /// </summary>
    private static double Within(byte[] difference, bool[] where, double share)
    {
        var histogram = new int[256];
        var counted = 0;
        for (var i = 0; i < where.Length; i++)
        {
            if (where[i])
            {
                histogram[difference[i]]++;
                counted++;
            }
        }
        var level = 0;
        // Finds the lowest level at which the pixels up to and including it reach the share. For
        // example, counts of 30, 15 and 10 at levels 0, 1 and 2 out of 100 pixels, with a share of
        // 0.5, give level 2. An empty mask gives 0.
        for (var above = 0; level < 255 && above + histogram[level] < counted * share; above += histogram[level], level++)
        {
        }
        return level;
    }

    /// <summary>
    /// How far each pixel's colour strays from the body at the same difference and radius the disk and the
    /// label are found with.
    /// </summary>
    private static byte[] SmoothedDifference(byte[] colour, int width, int height, int radius, Bgr from)
    {
        var pixels = width * height;
        var channels = new byte[3][];
        for (var c = 0; c < 3; c++)
        {
            var channel = new byte[pixels];
            for (var i = 0; i < pixels; i++)
            {
                channel[i] = colour[i * 3 + c];
            }
            // Each channel is smoothed on its own, and the difference is taken afterwards.
            channels[c] = DiskCutter.Smoothed(channel, width, height, radius);
        }
        var difference = new byte[pixels];
        for (var i = 0; i < pixels; i++)
        {
            // Largest per-channel gap, the same measure as Difference.
            difference[i] = (byte)Math.Max(Math.Abs(channels[0][i] - from.B),
                Math.Max(Math.Abs(channels[1][i] - from.G), Math.Abs(channels[2][i] - from.R)));
        }
        return difference;
    }

    private static byte Difference(byte[] colour, int i, Bgr from) =>
        (byte)Math.Max(Math.Abs(colour[i * 3] - from.B),
            Math.Max(Math.Abs(colour[i * 3 + 1] - from.G), Math.Abs(colour[i * 3 + 2] - from.R)));

    /// <summary>
    /// Keeps a mask only at its biggest contiguous part.
    /// </summary>
    private static bool[] Largest(bool[] mask, int width, int height)
    {
        var grouped = new int[mask.Length];
        // Entry 0 is a placeholder, so region numbers start at 1 and 0 means not grouped.
        var sizes = new List<int> { 0 };
        var queue = new Queue<int>();
        for (var seed = 0; seed < mask.Length; seed++)
        {
            if (!mask[seed] || grouped[seed] != 0)
            {
                continue;
            }
            var region = sizes.Count;
            var size = 0;
            grouped[seed] = region;
            queue.Enqueue(seed);
            while (queue.Count > 0)
            {
                var i = queue.Dequeue();
                var x = i % width;
                var y = i / width;
                size++;
                // Neighbours are the four side pixels; a neighbour off the image is marked -1 and
                // skipped.
                foreach (var j in stackalloc[] { x > 0 ? i - 1 : -1, x < width - 1 ? i + 1 : -1, y > 0 ? i - width : -1, y < height - 1 ? i + width : -1 })
                {
                    if (j >= 0 && mask[j] && grouped[j] == 0)
                    {
                        grouped[j] = region;
                        queue.Enqueue(j);
                    }
                }
            }
            sizes.Add(size);
        }
        // The first region of the largest size wins; for an empty mask, the index is 0 and nothing
        // is kept.
        var biggest = sizes.IndexOf(sizes.Max());
        var kept = new bool[mask.Length];
        if (biggest > 0)
        {
            for (var i = 0; i < mask.Length; i++)
            {
                kept[i] = grouped[i] == biggest;
            }
        }
        return kept;
    }
}
