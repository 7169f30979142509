// Stand-in for ArchiveTools.Shared (the maker's library): laying aligned pieces onto one sheet, written from DiskScan's calls.
using ArchiveTools.Shared.Processing.Imaging;

namespace ArchiveTools.Shared.Processing.Stitching;

/// <summary>The sheet, which of its pixels a piece covers, and where each piece went on it.</summary>
public sealed record Composition(Raster Sheet, bool[] Covered, IReadOnlyDictionary<int, Similarity> Places);

public static class Compositor
{
    public static Composition Compose(Alignment alignment, StitchEdges edges, IProgress<(string Msg, double Fraction)>? progress, CancellationToken token)
        => throw new NotImplementedException("issue 6");
}
