/*
 * Builds a made-up empty glass and a scan of part of it with two disks, reads the scan against the
 * glass once, and checks what DiskFinder makes of it. Both disks must be found at their size and
 * angle. A dropped frame must snap onto the disk under it, or onto nothing. The mask must shrink
 * at the picture's edge while closing leaves it whole.
 */
using ArchiveTools.Shared.Scanning;
using DiskScan.Disks;

namespace DiskScan.Tests;

public class DiskFinderTests
{
    /// <summary>
    /// Pixels per millimetre: 50 / 25.4, about 1.97, used to turn every size in mm into pixels and
    /// back.
    /// </summary>
    private const double Dpi = 50, PerMm = Dpi / 25.4;

    /// <summary>An empty glass of the whole bed, a gentle slope with grain.</summary>
    private static DiskFinder.Picture Glass()
    {
        // The whole 216 by 297 mm bed, 425 by 584 pixels once cut down to whole pixels.
        int width = (int)(216 * PerMm), height = (int)(297 * PerMm);
        var random = new Random(1);
        var pixels = new byte[width * height * 3];
        for (var i = 0; i < width * height; i++)
        {
            // i % width is the column, so the level climbs one step every 30 columns, from 190 at
            // the left to 204 at the right, with noise of up to 4 either way. The other two
            // channels sit 5 and 8 above, all well inside a byte.
            var level = 190 + i % width / 30 + random.Next(-4, 5);
            (pixels[i * 3], pixels[i * 3 + 1], pixels[i * 3 + 2]) = ((byte)level, (byte)(level + 5), (byte)(level + 8));
        }
        return new DiskFinder.Picture(pixels, width, height, Dpi);
    }

    /// <summary>
    /// Lazy builds and reads the scan on first use only, and the three tests that need it share
    /// that one reading.
    /// </summary>
    private static readonly Lazy<DiskFinder.Reading> Reading = new(Scan);

    /// <summary>
    /// A scan of part of the bed with a 3½" disk (its label the glass's own colour) and a 5¼"
    /// disk on it, and the scanner's dark strip along its top, read against the glass.
    /// </summary>
    private static DiskFinder.Reading Scan()
    {
        var glass = Glass();
        var area = new ScanArea(10, 15, 190, 280);
        // 190 by 280 mm of the bed, 374 by 551 pixels.
        int width = (int)(area.Width * PerMm), height = (int)(area.Height * PerMm);
        var pixels = new byte[width * height * 3];
        var random = new Random(2);
        (double U, double V) Upright(double x, double y, double cx, double cy, double degrees)
        {
            // Turns the point about (cx, cy) by the given degrees into the disk's own axes, u
            // across it and v down it, so a turned rectangle is just bounds on |u| and |v|.
            var a = degrees * Math.PI / 180;
            return ((x - cx) * Math.Cos(a) + (y - cy) * Math.Sin(a), -(x - cx) * Math.Sin(a) + (y - cy) * Math.Cos(a));
        }
        for (var y = 0; y < height; y++)
            for (var x = 0; x < width; x++)
            {
                // The centre of pixel (x, y) in mm from the area's corner; adding area.X and
                // area.Y gives the bed point whose glass colour is copied.
                double mx = (x + 0.5) / PerMm, my = (y + 0.5) / PerMm;
                var at = DiskFinder.GlassAt(glass, area.X + mx, area.Y + my);
                // Fresh noise of -4 to 4 on each channel keeps the scan from matching the glass
                // exactly.
                var colour = (at.B + random.Next(-4, 5), at.G + random.Next(-4, 5), at.R + random.Next(-4, 5));
                var (u, v) = Upright(mx, my, 55, 62, 12);
                // The 3½" disk, 90 by 94 mm at 12°, is dark except for a 60 by 50 mm label centred
                // 10 mm above its middle, which keeps the glass's colour.
                if (Math.Abs(u) <= 45 && Math.Abs(v) <= 47 && !(Math.Abs(u) <= 30 && Math.Abs(v + 10) <= 25)) colour = (45, 40, 40);
                (u, v) = Upright(mx, my, 105, 200, -7);
                // A 5¼" disk is 5.25 × 25.4 = 133.35 mm square.
                if (Math.Abs(u) <= 133.35 / 2 && Math.Abs(v) <= 133.35 / 2) colour = (90, 30, 20);
                // The strip is drawn last, over anything else in the top 2 mm.
                if (my < 2) colour = (12, 12, 12);
                var i = (y * width + x) * 3;
                (pixels[i], pixels[i + 1], pixels[i + 2]) = ((byte)colour.Item1, (byte)colour.Item2, (byte)colour.Item3);
            }
        var scan = new DiskFinder.Picture(pixels, width, height, Dpi);
        return DiskFinder.Against("scan.png", scan, DiskFinder.Measure(scan, glass, area));
    }

    [Fact]
    public void TwoDisksAreFoundOnTheGlassAtTheirSizeAndAngle()
    {
        var found = DiskFinder.Find(Reading.Value);

        Assert.True(found.AgainstGlass);
        // Exactly two disks, in this order, so neither the dark strip nor the label's
        // glass-coloured hole counts as one.
        Assert.Collection(found.Disks,
            small => Near(small, DiskKind.ThreeAndHalf, 55, 62, 90, 94, 12),
            large => Near(large, DiskKind.FiveAndQuarter, 105, 200, 133.35, 133.35, -7));
    }

    /// <summary>Within half a millimetre and half a degree: a pixel of the made-up scan.</summary>
    private static void Near(FoundDisk disk, DiskKind kind, double x, double y, double width, double height, double angle)
    {
        Assert.Equal(kind, disk.Kind);
        // The last argument is a tolerance of 0.5, given as a double, not a number of decimal
        // places.
        Assert.Equal(x, disk.CentreX, 0.5);
        Assert.Equal(y, disk.CentreY, 0.5);
        Assert.Equal(width, disk.Width, 0.5);
        Assert.Equal(height, disk.Height, 0.5);
        Assert.Equal(angle, disk.Angle, 0.5);
    }

    [Fact]
    public void AFrameLetGoNearADiskSnapsOntoItAndKeepsItsOwnWayRound()
    {
        // Turned a quarter from the disk, 3° and a few mm off it, the sides the other way.
        var frame = new DiskFrame { X = 58, Y = 59, Width = 96, Height = 88, Angle = 99, Turns = 1 };

        // The frame is at 99° against the disk's 12°, near a quarter turn, so the result keeps the
        // frame's way round. The disk's 90 by 94 becomes 94 by 90 at 12 + 90 = 102°, with Turns
        // still 1.
        var under = DiskFinder.Under(Reading.Value, frame);

        Assert.NotNull(under);
        Near(under, DiskKind.ThreeAndHalf, 55, 62, 94, 90, 102);
        Assert.Equal(1, under.Turns);
    }

    [Fact]
    public void AFrameLetGoOnBareGlassSnapsToNothing()
    {
        // 160 mm across is clear of the 3½" disk, and 60 mm down is far above the 5¼" one.
        var frame = new DiskFrame { X = 160, Y = 60, Width = 40, Height = 40 };

        Assert.Null(DiskFinder.Under(Reading.Value, frame));
    }

    [Fact]
    public void ShrinkingTakesOffFromThePicturesEdgeAndClosingDoesNot()
    {
        var whole = Enumerable.Repeat(true, 10 * 10).ToArray();

        // Shrinking by 2 with fromOutside false counts beyond the edge as unset, so 2 pixels go
        // from each side and a 6 by 6 block, 36 pixels, is left. Row 2 column 1 is gone; row 2
        // column 2 stays.
        var shrunk = DiskFinder.Grow(whole, 10, 10, 2, fromOutside: false);
        // Closing the same full mask with the same radius leaves every pixel set, so the edge does
        // not eat into it.
        var closed = DiskFinder.Close(whole, 10, 10, 2);

        Assert.Equal(36, shrunk.Count(s => s));
        Assert.False(shrunk[2 * 10 + 1]);
        Assert.True(shrunk[2 * 10 + 2]);
        Assert.All(closed, Assert.True);
    }
}
