using ArchiveTools.Shared.Processing.Imaging;
using DiskScan.Disks;

namespace DiskScan.Tests;

public class FaceTests
{
    /// <summary>A picture of a plain backing with a light face on it, its corners given clockwise from the top left.</summary>
    static Raster Drawn(int width, int height, int channels, Point2[] face, byte[] ground, byte[] label)
    {
        var pixels = new byte[width * height * channels];
        for (int y = 0; y < height; y++)
            for (int x = 0; x < width; x++)
            {
                bool inside = true;
                for (int s = 0; s < 4; s++)
                {
                    var a = face[s]; var b = face[(s + 1) % 4];
                    inside &= (b.X - a.X) * (y + 0.5 - a.Y) - (b.Y - a.Y) * (x + 0.5 - a.X) >= 0;
                }
                for (int c = 0; c < channels; c++) pixels[(y * width + x) * channels + c] = (inside ? label : ground)[c];
            }
        return new Raster(width, height, channels, pixels, 300, 300);
    }

    static void Near(Point2[] expected, Point2[] found, double within)
    {
        Assert.Equal(4, found.Length);
        // The corners may start at any of the four, so each expected corner is matched to the nearest found.
        foreach (var corner in expected)
            Assert.True(found.Min(f => Point2.Distance(f, corner)) < within, $"no corner near {corner}: {string.Join(", ", found)}");
    }

    [Fact]
    public void FindsTheCornersOfATurnedFaceOnALargeGreyPicture()
    {
        // 1300 wide: widened to colour and shrunk to 1000 to be searched, then the corners refined at full size.
        double turn = 4 * Math.PI / 180;
        var middle = new Point2(650, 500);
        Point2 At(double u, double v) => middle + new Point2(u * Math.Cos(turn) - v * Math.Sin(turn), u * Math.Sin(turn) + v * Math.Cos(turn));
        Point2[] face = [At(-420, -260), At(420, -260), At(420, 260), At(-420, 260)];
        var picture = Drawn(1300, 1000, 1, face, [70], [225]);

        var found = FaceFinder.Find(picture);

        Assert.NotNull(found);
        Near(face, found.Corners, 3);
        Assert.True(found.Confidence > 0.5);
    }

    [Fact]
    public void CornersInsideAScannerBandAreGivenInTheWholePicture()
    {
        // A flat band of 40 pixels is left out of the search; the corners must come back in the whole picture's pixels.
        Point2[] face = [new(260, 200), new(700, 220), new(690, 520), new(250, 500)];
        var picture = Drawn(900, 700, 3, face, [150, 60, 40], [200, 235, 240]);
        for (int y = 0; y < 700; y++)
            for (int x = 0; x < 900; x++)
                if (x < 40 || y < 40 || x >= 860 || y >= 660)
                    picture.Pixels.AsSpan((y * 900 + x) * 3, 3).Fill(255);

        var found = FaceFinder.Find(picture);

        Assert.NotNull(found);
        Near(face, found.Corners, 2);
    }
}
