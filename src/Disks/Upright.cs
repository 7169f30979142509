using System;
using System.Collections.Generic;
using System.Linq;

namespace DiskScan.Disks;

/// <summary>
/// which way up a disk lies, read off what is built into it rather than what is printed on
/// it: a 3½ disk's shutter, a 5¼ disk's slot, a tape's label.
/// </summary>
/// <param name="Turns">
/// how far the right way up the cut lies where the answer fell to a single turn,
/// null where it did not
/// </param>
public sealed record Upright(int? Turns, double[] Scores);

/// <summary>
/// reads which way round a disk lies, from the parts of it that every disk of its kind has
/// in the same place.
/// </summary>
/// <remarks>
/// Which of these to run is the disk kind's decision. Each needs clear evidence to work off,
/// and where there is none abstains rather than point at nothing.
/// </remarks>
public static class DiskUpright
{
    /// <summary>how far the disk's opaque area is grown before its shutter is looked for</summary>
    private const double EdgeMm = 1.5;

    /// <summary>
    /// how near a side of the disk a piece must reach for it to count as lying at that side
    /// </summary>
    private const double AtSideMm = 4.5;

    /// <summary>the least area, in square mm, the shutter's pieces at one side must cover</summary>
    private const double LeastShutterMm2 = 600d;

    /// <summary>what the largest of a shutter is over every other one</summary>
    private const double ShutterOver = 3.0;

    /// <summary>an edge counts as the disk's side only where it is this much longer</summary>
    private const double LongerMm = 2.0;

    /// <summary>what share of the longer side a cut's label must fill to count as one</summary>
    private const double TapeLabelShare = 0.6;

    /// <summary>
    /// how far the cut's label must be from its middle along its own long side to be told
    /// which way up it lies
    /// </summary>
    private const double TapeLabelOffMm = 2.5;

    /// <summary>the run of slot, from the middle of the disk, lies between</summary>
    private const double SlotFromMm = 32d, SlotToMm = 55d;

    /// <summary>how far the slot is read either side of its middle line</summary>
    private const double SlotHalfMm = 3d;

    /// <summary>how far from the slot's middle line the jacket beside it is read</summary>
    private const double JacketFromMm = 8d, JacketToMm = 11d;

    /// <summary>how far the slot is to stand out, and by how much over the next side</summary>
    private const double LeastSlot = 2, SlotOver = 3;

    /// <summary>which way up a disk of the given kind lies</summary>
    public static Upright Of(CutOut disk, DiskKind kind) => kind switch
    {
        DiskKind.ThreeAndHalf => ThreeAndHalf(disk),
        DiskKind.FiveAndQuarter => FiveAndQuarter(disk),
        DiskKind.Tape => Tape(disk),
        _ => new(null, new double[4]),
    };

    /// <summary>reads which way up a cut of a tape lies, from where its label sits</summary>
    private static Upright Tape(CutOut disk)
    {
        DiskFrame label = DiskLabels.Find(disk);
        // With no label found, the tape abstains with all four scores at zero.
        if (label is null) return new(null, new double[4]);

        double wideMm = disk.Width * 25.4 / disk.Dpi, longMm = disk.Height * 25.4 / disk.Dpi;
        bool wides = wideMm >= longMm;
        // In the mm form of the cut; the label's longer side must reach 60 per cent of the cut's
        // longer side before its place is trusted.
        double labelLongest = Math.Max(label.Width, label.Height), cutLongest = Math.Max(wideMm, longMm);

        if (labelLongest < TapeLabelShare * cutLongest) return new(null, new double[4]);

        // Its offset from the middle across the long side, in mm and signed; the side it leans
        // towards gets the distance as its score.
        double along = wides ? label.Y : label.X;
        double[] scores = wides ? [Math.Max(0, -along), 0, Math.Max(0, along), 0]
            : [0, Math.Max(0, along), 0, Math.Max(0, -along)];

        // Within 2.5 mm of the middle the label sits too near centre to tell one end from the
        // other.
        if (Math.Abs(along) < TapeLabelOffMm)
            return new(null, scores);

        // The label's far side is taken as the side to bring down; Bottom maps that side to turns.
        return new(Bottom(wides ? (along < 0 ? 2 : 0) : (along < 0 ? 1 : 3)), scores);
    }

    /// <summary>the turns that bring the given side of a cut to the bottom</summary>
    private static int Bottom(int side) => side switch { 0 => 2, 1 => 1, 3 => 3, _ => 0 };

    private static Upright ThreeAndHalf(CutOut disk)
    {
        DiskLabels.Reduced small = DiskLabels.Small(disk);

        int width = small.Width, height = small.Height;
        double dpm = small.Dpi / 25.4;
        int Pixels(double mm) => Math.Max(1, (int)Math.Round(mm * dpm));

        var opaque = new bool[width * height];
        for (int i = 0; i < opaque.Length; i++) opaque[i] = small.Alpha[i] == 255;
        // Grown by 1.5 mm so that the pieces are searched for inside the hub's outline and not
        // along the ragged edge of the disk.
        var hub = DiskFinder.Grow(opaque, width, height, Pixels(EdgeMm), false);
        var (left, top, right, bottom) = Extent(opaque, width, height);

        int atSide = Pixels(AtSideMm);

        double[] scores = new double[4];

        foreach (int[] pieces in DiskLabels.ShutterPieces(hub, small, Pixels))
        {
            // which sides of the disk the piece reaches
            bool[] sticksOut = new bool[4];
            // the piece's own extent
            int minX = width, minY = height, maxX = -1, maxY = -1;

            foreach (int at in pieces)
            {
                int x = at % width, y = at / width;
                // Sides are numbered top, right, bottom, left; a piece counts at a side if any of
                // its pixels comes within 4.5 mm of it.
                sticksOut[0] |= y - top < atSide;
                sticksOut[1] |= right - x < atSide;
                sticksOut[2] |= bottom - y < atSide;
                sticksOut[3] |= x - left < atSide;
                minX = Math.Min(minX, x); maxX = Math.Max(maxX, x);
                minY = Math.Min(minY, y); maxY = Math.Max(maxY, y);
            }

            double wideMm = (maxX - minX + 1) / dpm, longMm = (maxY - minY + 1) / dpm;
            double outFromWide = (minX + maxX - left - right) / 2.0 / dpm;
            double outFromLong = (minY + maxY - top - bottom) / 2.0 / dpm;

            // how far the piece reaches into the disk from each of its sides
            double[] thick = [(maxY - top + 1) / dpm, (right - minX + 1) / dpm,
                (bottom - minY + 1) / dpm, (maxX - left + 1) / dpm];

            for (int s = 0; s < 4; s++)
            {
                double across = s % 2 == 0 ? wideMm : longMm;
                double depth = s % 2 == 0 ? outFromWide : outFromLong;

                // only a piece at that side, and sized as a shutter is, counts for it
                if (!sticksOut[s]) continue;
                if (!DiskLabels.ShutterSized(across, thick[s], depth)) continue;
                // The piece's pixel count turned into square mm, so the 600 mm² floor holds at any
                // resolution.
                scores[s] += pieces.Length / (dpm * dpm);
            }
        }

        int best = Array.IndexOf(scores, scores.Max());
        double next = Enumerable.Range(0, 4).Where(s => s != best).Max(s => scores[s]);

        // The winner needs 600 mm² and three times the next side; an even split of the shutter
        // between two sides abstains.
        if (scores[best] < LeastShutterMm2 || scores[best] < ShutterOver * next)
        {
            // where no piece of shutter was found at all, the side the labels report the
            // shutter on is taken instead; otherwise abstain.
            if (scores.Max() <= 0 && DiskLabels.ShutterSide(disk) is int shutterSide)
            {
                // The fallback is given exactly the least score, so what is logged shows it passed
                // on the floor alone.
                scores[shutterSide] = LeastShutterMm2;
                best = shutterSide;
            }
            else
                return new(null, scores);
        }

        // a disk lies longer one way than the other, so the side the shutter takes up must
        // be the one this disk is shorter along, or none of the above has anything to say
        double widthMm = (right - left + 1) / dpm, heightMm = (bottom - top + 1) / dpm;
        // Within 2 mm of square both are false and no side is ruled out.
        bool isWide = widthMm + LongerMm <= heightMm, isLong = heightMm + LongerMm <= widthMm;

        if ((best % 2 == 0 && isLong) || (best % 2 == 1 && isWide)) return new(null, scores);

        return new(Bottom(best), scores);
    }

    private static Upright FiveAndQuarter(CutOut disk)
    {
        // the slot is read outward from the middle of the cut towards each side in turn, with
        // the jacket either side of it to set it against
        DiskLabels.Reduced small = DiskLabels.Small(disk);
        int width = small.Width, height = small.Height;
        double dpm = small.Dpi / 25.4;
        double cx = width / 2.0, cy = height / 2.0;
        byte[] grey = new byte[width * height];
        for (int i = 0; i < grey.Length; i++)
            grey[i] = (byte)((small.Colour[i * 3] + small.Colour[i * 3 + 1] + small.Colour[i * 3 + 2]) / 3);

        double[] scores = new double[4];
        // This starts true and any side with fewer than half its samples on the disk turns it
        // false for good.
        bool seen = true;

        (int dx, int dy)[] outward = [(0, -1), (1, 0), (0, 1), (-1, 0)];

        for (int towards = 0; towards < 4; towards++)
        {
            (int dx, int dy) = outward[towards];
            int looked = 0, counted = 0;

            List<int> Read(double from, double to)
            {
                var values = new List<int>();
                // Stepped by one pixel in mm, so the samples are as dense as the reduced image.
                for (double along = SlotFromMm; along <= SlotToMm; along += 1 / dpm)
                for (double into = from; into <= to; into += 1 / dpm)
                {
                    // A rotated frame: "along" runs outward towards the side and "into" across it,
                    // so all four sides share one set of offsets.
                    int X = (int)Math.Floor(cx + (dx * along - dy * into) * dpm);
                    int Y = (int)Math.Floor(cy + (dy * along + dx * into) * dpm);
                    looked++;
                    if (X < 0 || Y < 0 || X >= width || Y >= height || small.Alpha[Y * width + X] < 255) continue;
                    values.Add(grey[Y * width + X]);
                    counted++;
                }
                return values;
            }

            var slot = Read(-SlotHalfMm, SlotHalfMm);
            var across = Read(-JacketToMm, -JacketFromMm);
            var beside = Read(JacketFromMm, JacketToMm);

            // a side whose samples mostly fell outside the disk leaves the whole reading in
            // doubt
            seen &= counted >= looked / 2;

            if (slot.Count == 0 || across.Count == 0 || beside.Count == 0) continue;

            double middle = Median(slot);

            // The slot scores higher the more it differs from the jacket beside it and the more
            // even it is within itself; the one added to its spread keeps a flat slot from
            // dividing by zero.
            scores[towards] = (Math.Min(Math.Abs(middle - Median(across)), Math.Abs(middle - Median(beside)))
                + Math.Min(Spread(across), Spread(beside))) / (Spread(slot) + 1);
        }

        int[] ranked = Enumerable.Range(0, 4).OrderByDescending(s => scores[s]).ToArray();
        double best = scores[ranked[0]], next = scores[ranked[1]];

        // The best side must score at least 2 and three times the next one, and every side must
        // have been seen on the disk.
        if (!seen || best < LeastSlot || best < SlotOver * next) return new(null, scores);

        return new(Bottom(ranked[0]), scores);
    }

    private static double Median(List<int> values)
    {
        // This sorts the caller's list in place; each list is read once, so nothing else sees the
        // new order.
        values.Sort();
        return values.Count % 2 == 1 ? values[values.Count / 2] : (values[values.Count / 2 - 1] + values[values.Count / 2]) / 2.0;
    }

    private static double Spread(List<int> values)
    {
        double mean = values.Average();
        return Math.Sqrt(values.Average(value => (value - mean) * (value - mean)));
    }

    private static (int left, int top, int right, int bottom) Extent(bool[] opaque, int width, int height)
    {
        int left = width, top = height, right = -1, bottom = -1;

        for (int y = 0; y < height; y++) for (int x = 0; x < width; x++) if (opaque[y * width + x])
        {
            left = Math.Min(left, x); right = Math.Max(right, x);
            top = Math.Min(top, y); bottom = Math.Max(bottom, y);
        }

        // With nothing opaque the whole image is treated as the disk, so the side tests still have
        // edges to measure from.
        return right < 0 ? (0, 0, width - 1, height - 1) : (left, top, right, bottom);
    }
}
