using ArchiveTools.Shared.Processing.Imaging;
using ArchiveTools.Shared.Scanning;

namespace DiskScan.Disks;

/// <summary>The finder's work on scans named by their files, read through <see cref="ScanMemory"/>.</summary>
public static partial class DiskFinder
{
    /// <summary>A scan read against its empty glass, or against the lid's own colour with none.</summary>
    /// <param name="path">The scan.</param>
    /// <param name="glass">The empty glass it was scanned on, if one is kept.</param>
    /// <param name="area">Where on the glass it was scanned, in mm; null for the whole bed.</param>
    public static Reading Read(string path, string? glass, ScanArea? area)
    {
        var small = ScanMemory.Small(path);
        return Against(path, small, Measure(small, glass is null ? null : ScanMemory.Small(glass), area));
    }

    /// <summary>The ground a scan lies on, as <see cref="Read"/> reads it against.</summary>
    public static Ground Measure(string scan, string? glass, ScanArea? area)
        => Measure(ScanMemory.Small(scan), glass is null ? null : ScanMemory.Small(glass), area);

    /// <summary>The lid's colour on a picture: all of it for an empty glass (<paramref name="sheet"/>), else its outer tenth.</summary>
    public static Bgr LidOf(string path, bool sheet) => Lid(ScanMemory.Small(path), sheet);
}
