/*
 * Checks the fade factors SoftEdge.Factors gives for an alpha mask and how SoftEdge.Of applies
 * them. Opaque pixels near clear ground are faded, while the picture's own border does not count
 * as clear ground.
 */
using DiskScan.Disks;

namespace DiskScan.Tests;

public class SoftEdgeTests
{
    [Fact]
    public void TheEdgeFadesTowardTheClearGroundButNotAtThePicturesBorder()
    {
        // A 10 × 10 opaque square in the middle of a clear 20 × 20 cut, and a cut opaque all over.
        var square = new byte[20 * 20];
        for (var y = 5; y < 15; y++)
            for (var x = 5; x < 15; x++) square[y * 20 + x] = 255;
        var whole = Enumerable.Repeat((byte)255, 20 * 20).ToArray();

        var factors = SoftEdge.Factors(square, 20, 20, 300);
        var opaque = SoftEdge.Factors(whole, 20, 20, 300);

        // The clear corner stays 0 whatever its factor.
        Assert.Equal(0, SoftEdge.Of(square[0], factors[0]));
        // Pixel (10, 5) lies on the square's top row, next to clear ground, so it is faded below
        // half.
        Assert.InRange(SoftEdge.Of(square[5 * 20 + 10], factors[5 * 20 + 10]), 1, 127);
        // The centre is five pixels from any clear pixel and stays fully opaque.
        Assert.Equal(255, SoftEdge.Of(square[10 * 20 + 10], factors[10 * 20 + 10]));
        // A mask opaque right up to the border gets factor 255 everywhere.
        Assert.All(opaque, f => Assert.Equal(255, f));
    }
}
