// Stand-in for ArchiveTools.Shared (the maker's library): the colour pass over a raster, written from DiskScan's calls.
using ArchiveTools.Shared.Processing.Imaging;

namespace ArchiveTools.Shared.Processing;

public static class ColourWork
{
    /// <summary>The whole colour pass in place where <paramref name="keep"/> is true: mode, reduction, dither, edits and despeckling.</summary>
    public static void Apply(Raster colour, ColourSettings settings, bool[] keep) => throw new NotImplementedException("issue 4");
}
