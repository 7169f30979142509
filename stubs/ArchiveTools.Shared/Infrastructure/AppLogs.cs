// Stand-in for ArchiveTools.Shared (the maker's library): sizes as the logs and lists show them, written from DiskScan's calls.
using System.Globalization;

namespace ArchiveTools.Shared.Infrastructure;

public static class AppLogs
{
    /// <summary>A size in bytes for people: "512 bytes", "1.2 MB".</summary>
    public static string Describe(long bytes)
    {
        if (bytes < 1024) return bytes == 1 ? "1 byte" : $"{bytes} bytes";
        string[] units = ["KB", "MB", "GB", "TB"];
        double size = bytes;
        int unit = -1;
        do { size /= 1024; unit++; } while (size >= 1024 && unit < units.Length - 1);
        return (size < 10 ? size.ToString("0.#", CultureInfo.CurrentCulture) : size.ToString("0", CultureInfo.CurrentCulture)) + " " + units[unit];
    }
}
