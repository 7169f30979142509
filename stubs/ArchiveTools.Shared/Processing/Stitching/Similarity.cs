// Stand-in for ArchiveTools.Shared (the maker's library): the pieces of a stitch and their transforms, written from DiskScan's calls.
using ArchiveTools.Shared.Processing.Imaging;

namespace ArchiveTools.Shared.Processing.Stitching;

/// <summary>A turn by <see cref="Degrees"/> about the origin, a scale and a move: x' = s(x cos − y sin) + tx, y' = s(x sin + y cos) + ty.</summary>
public sealed record Similarity(double Degrees, double Scale, double Tx, double Ty)
{
    public static Similarity Of(double degrees, double scale, double tx, double ty) => new(degrees, scale, tx, ty);

    public PointD Apply(double x, double y)
    {
        double a = Degrees * Math.PI / 180, cos = Scale * Math.Cos(a), sin = Scale * Math.Sin(a);
        return new(x * cos - y * sin + Tx, x * sin + y * cos + Ty);
    }
}

/// <summary>One piece to stitch: its picture, the pixels to ignore, and where it is placed now (if it is).</summary>
public sealed class StitchInput
{
    public required Raster Image { get; init; }
    public bool[]? Unused { get; init; }
    public Similarity? Placed { get; init; }
}

/// <summary>What is done at the edges where pieces meet.</summary>
public enum StitchEdges { Leave, Blend }
