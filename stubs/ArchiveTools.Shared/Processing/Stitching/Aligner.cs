// Stand-in for ArchiveTools.Shared (the maker's library): finding how stitch pieces overlap, written from DiskScan's calls.
namespace ArchiveTools.Shared.Processing.Stitching;

/// <summary>The pieces, the pairs found to overlap, and where each placed piece goes (by its index).</summary>
public sealed record Alignment(IReadOnlyList<StitchInput> Inputs, IReadOnlyList<(int A, int B)> Matches, IReadOnlyDictionary<int, Similarity> Places);

public static class Aligner
{
    /// <summary>Finds the overlaps between the pieces and places them; <paramref name="keepPlaced"/> keeps the given placements, <paramref name="partial"/> allows a match of only some.</summary>
    public static Alignment Align(IReadOnlyList<StitchInput> pieces, IProgress<(string Msg, double Fraction)>? progress, CancellationToken token,
        bool keepPlaced, bool partial)
        => throw new NotImplementedException("issue 6");
}
