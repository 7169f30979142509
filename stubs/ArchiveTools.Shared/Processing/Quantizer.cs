// Stand-in for ArchiveTools.Shared (the maker's library): choosing a picture's colours, written from DiskScan's calls.
using ArchiveTools.Shared.Processing.Imaging;

namespace ArchiveTools.Shared.Processing;

public static class Quantizer
{
    /// <summary>At most <paramref name="count"/> colours that stand for the raster, the locked ones among them.</summary>
    public static IReadOnlyList<Bgr> ColoursOf(Raster raster, int count, IReadOnlyList<Bgr>? locked) => throw new NotImplementedException("issue 4");
}
