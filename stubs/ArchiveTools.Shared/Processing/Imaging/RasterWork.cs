// Stand-in for ArchiveTools.Shared (the maker's library): resampling, widening and levelling a raster, written from DiskScan's calls.
namespace ArchiveTools.Shared.Processing.Imaging;

public sealed partial class Raster
{
    /// <summary>Shrinks the raster in place so its longer side is at most <paramref name="longest"/> pixels.</summary>
    public void ShrinkToFit(int longest) => throw new NotImplementedException("issue 4");

    /// <summary>Widens a grey raster to three channels in place.</summary>
    public void ToColour() => throw new NotImplementedException("issue 4");

    /// <summary>Applies levels in place: black and white points in percent, and the gamma.</summary>
    public void Level(double blackPct, double whitePct, double gamma) => throw new NotImplementedException("issue 4");
}
