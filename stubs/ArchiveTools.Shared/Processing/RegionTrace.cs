// Stand-in for ArchiveTools.Shared (the maker's library): tracing a selection's outline, written from DiskScan's calls.
namespace ArchiveTools.Shared.Processing;

public static class RegionTrace
{
    /// <summary>The outline of the selection on a width by height picture, as rings in 0..1.</summary>
    public static List<List<NormPoint>> Outline(List<SelectionShape> shapes, int width, int height) => throw new NotImplementedException("issue 5");
}
