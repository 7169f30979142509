using DiskScan.Disks;

namespace DiskScan.Tests;

public class DiskSizesTests
{
    [Theory]
    [InlineData(66, 100, DiskKind.Cartridge)]      // a cartridge before the tape it is also near
    [InlineData(94, 90, DiskKind.ThreeAndHalf)]    // turned, short side to short side
    [InlineData(64, 104, DiskKind.Tape)]           // tape and cassette case both near: the nearer wins
    [InlineData(69, 107, DiskKind.CassetteCase)]
    [InlineData(146, 120, DiskKind.Sleeve)]
    [InlineData(4, 60, DiskKind.Spine)]
    [InlineData(4, 96, DiskKind.Other)]            // too long for a spine
    public void KindGoesBySize(double width, double height, DiskKind kind)
        => Assert.Equal(kind, DiskSizes.Kind(width, height));
}
