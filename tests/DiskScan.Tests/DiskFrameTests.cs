/*
 * Checks DiskFrame's geometry: a frame built from four measured corners, and its mapping between
 * the frame's own centred coordinates and the scan in both directions. It also checks a quarter
 * turn, and turning about a point with the angle wrapped.
 */
using DiskScan.Disks;

namespace DiskScan.Tests;

public class DiskFrameTests
{
    [Fact]
    public void MeasuredCornersCarryTheFrameAndItsMappingBothWays()
    {
        MmPoint[] corners = [new(10, 10), new(110, 14), new(108, 80), new(12, 76)];
        var frame = DiskFrame.Of(new FoundDisk(0, 0, 1, 1, 0, DiskKind.Other) { Corners = corners });
        // The centre is the corners' mean: (10 + 110 + 108 + 12) / 4 = 60 and (10 + 14 + 80 + 76)
        // / 4 = 45. The 6 here is a count of decimal places.
        Assert.Equal(60, frame.X, 6);
        Assert.Equal(45, frame.Y, 6);

        var map = frame.Mapping();
        var (tlX, tlY) = map.ToScan(-frame.Width / 2, -frame.Height / 2);
        var (brX, brY) = map.ToScan(frame.Width / 2, frame.Height / 2);
        Assert.Equal((10.0, 10.0), (Math.Round(tlX, 6), Math.Round(tlY, 6)));
        Assert.Equal((108.0, 80.0), (Math.Round(brX, 6), Math.Round(brY, 6)));
        var (u, v) = map.FromScan(map.ToScan(7, -9).X, map.ToScan(7, -9).Y);
        Assert.Equal((7.0, -9.0), (Math.Round(u, 6), Math.Round(v, 6)));

        // A quarter turn clockwise makes the bottom-left corner lead, without moving a point.
        frame.Quarter(clockwise: true);
        Assert.Equal(corners[3], frame.FourCorners()[0]);
    }

    [Fact]
    public void ARectangleTurnsAboutAPointAndKeepsItsAngleInRange()
    {
        var frame = new DiskFrame { X = 100, Y = 50, Width = 90, Height = 94, Angle = 170 };
        // Turning 30° about (0, 50) carries the centre, 100 mm away at 0°, round to 30°. The angle
        // 170 + 30 = 200 comes back as -160.
        frame.Rotate(30, 0, 50);
        Assert.Equal(-160, frame.Angle, 6);
        Assert.Equal(0 + 100 * Math.Cos(Math.PI / 6), frame.X, 6);
        Assert.Equal(50 + 100 * Math.Sin(Math.PI / 6), frame.Y, 6);
        Assert.Equal(DiskKind.ThreeAndHalf, frame.Kind);

        var (x, y) = frame.Mapping().ToScan(45, 0);
        Assert.Equal(frame.X + 45 * Math.Cos(-160 * Math.PI / 180), x, 6);
        Assert.Equal(frame.Y + 45 * Math.Sin(-160 * Math.PI / 180), y, 6);
    }
}
