// What EmptyGlass calls that needs Windows (the scanner stand-in and lid measuring through ScanMemory); the tests never reach it.
using ArchiveTools.Shared.Processing.Imaging;

namespace DiskScan.Disks
{
    public static partial class DiskFinder
    {
        public static Bgr LidOf(string path, bool sheet) => throw new PlatformNotSupportedException("Lids are measured on Windows.");
    }
}

namespace ArchiveTools.Shared.Scanning
{
    internal static class Scanners
    {
        public static Task<ScannerAbilities?> AbilitiesAsync(string id) => throw new PlatformNotSupportedException("Scanners are on Windows.");
        public static Task<ScannedPicture> ScanBedAsync(string id, ScanSettings settings, ScanArea? area, IProgress<ScanProgress>? progress, CancellationToken token)
            => throw new PlatformNotSupportedException("Scanners are on Windows.");
    }
}
