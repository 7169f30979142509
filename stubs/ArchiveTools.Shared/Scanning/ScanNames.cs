// Stand-in for ArchiveTools.Shared (the maker's library): naming and writing scans, written from DiskScan's calls.
using System.Text.RegularExpressions;

namespace ArchiveTools.Shared.Scanning;

public static partial class ScanNames
{
    /// <summary>Writes the picture into the folder as "Scan N" with the next number free, and gives its full path.</summary>
    public static string Write(string folder, ScannedPicture picture)
    {
        Directory.CreateDirectory(folder);
        int next = Directory.EnumerateFiles(folder, "Scan *")
            .Select(f => Numbered().Match(Path.GetFileNameWithoutExtension(f)))
            .Where(m => m.Success).Select(m => int.Parse(m.Groups[1].Value)).DefaultIfEmpty(0).Max() + 1;
        var path = Path.Combine(folder, $"Scan {next:D3}{picture.Extension}");
        var part = path + ".part";
        File.WriteAllBytes(part, picture.Data);
        File.Move(part, path);
        return path;
    }

    [GeneratedRegex(@"^Scan (\d{1,9})$")]
    private static partial Regex Numbered();
}
