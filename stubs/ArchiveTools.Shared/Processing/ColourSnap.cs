// Stand-in for ArchiveTools.Shared (the maker's library): where a reduction put each colour, written from DiskScan's calls.
using ArchiveTools.Shared.Processing.Imaging;

namespace ArchiveTools.Shared.Processing;

/// <summary>Which reduced colour ("part") ended up where, so edits and strokes follow the parts.</summary>
public sealed class ColourSnap
{
    /// <summary>The parts of a reduced raster, or null when the settings reduce nothing.</summary>
    public static ColourSnap? For(Raster reduced, ColourSettings settings, bool[] keep) => throw new NotImplementedException("issue 4");

    /// <summary>The parts of several pieces as one, or null when none has any.</summary>
    public static ColourSnap? Joined(IEnumerable<ColourSnap?> snaps) => throw new NotImplementedException("issue 4");

    /// <summary>The reduced colour nearest <paramref name="colour"/>.</summary>
    public Bgr Keep(Bgr colour) => throw new NotImplementedException("issue 4");

    /// <summary>Applies the edits through the parts to three-channel pixels.</summary>
    public void Recolour(byte[] pixels) => throw new NotImplementedException("issue 4");
}
