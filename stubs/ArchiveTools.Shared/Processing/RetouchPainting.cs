// Stand-in for ArchiveTools.Shared (the maker's library): replaying recorded strokes, written from DiskScan's calls.
using ArchiveTools.Shared.Processing.Imaging;

namespace ArchiveTools.Shared.Processing;

public static class RetouchPainting
{
    /// <summary>Paints the strokes (points in 0..1 of the raster) onto the raster, and its alpha when given.</summary>
    public static void Paint(Raster work, IReadOnlyList<RetouchStroke> strokes, bool rasterise, ColourSnap? snap, byte[]? alpha)
        => throw new NotImplementedException("issue 5");
}
