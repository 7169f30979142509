// Stand-in for ArchiveTools.Shared (the maker's library): selections made into coverage and filled, written from DiskScan's calls.
using ArchiveTools.Shared.Processing.Imaging;

namespace ArchiveTools.Shared.Processing;

public static class RegionCoverage
{
    /// <summary>The selection's coverage (0..1) of every pixel of a width by height picture.</summary>
    public static float[] Everywhere(List<SelectionShape> shapes, int width, int height, double scale) => throw new NotImplementedException("issue 5");

    /// <summary>The selection's coverage over the rectangle it touches.</summary>
    public static (float[] Coverage, int X, int Y, int Width, int Height) Of(List<SelectionShape> shapes, int width, int height, double scale)
        => throw new NotImplementedException("issue 5");

    /// <summary>Fills three-channel pixels through a coverage; the rectangle changed.</summary>
    public static (int X, int Y, int Width, int Height) Lay(byte[] pixels, int stride, (float[] Coverage, int X, int Y, int Width, int Height) coverage,
        Bgr colour, double opacity, bool levelled, bool grounded, ColourSnap? snap, byte[]? alpha, bool clearing)
        => throw new NotImplementedException("issue 5");
}
