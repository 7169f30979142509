// Stand-in for ArchiveTools.Shared (the maker's library): which files are pictures, written from DiskScan's calls.
namespace ArchiveTools.Shared.Processing.Imaging;

public static class Originals
{
    static readonly string[] Extensions = [".tif", ".tiff", ".png", ".jpg", ".jpeg"];

    /// <summary>Whether the file is a picture, by its extension.</summary>
    public static bool IsImage(string path) => Extensions.Contains(Path.GetExtension(path), StringComparer.OrdinalIgnoreCase);
}
