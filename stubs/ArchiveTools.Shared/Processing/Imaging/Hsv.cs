// Stand-in for ArchiveTools.Shared (the maker's library): colour notation, written from DiskScan's calls.
namespace ArchiveTools.Shared.Processing.Imaging;

public static class Hsv
{
    /// <summary>The colour as "#RRGGBB".</summary>
    public static string ToHex(Bgr colour) => $"#{colour.R:X2}{colour.G:X2}{colour.B:X2}";
}
