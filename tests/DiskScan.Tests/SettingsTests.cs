/*
 * Round-trips AppSettings through JSON, checking that per-scanner frames, colours with gaps and
 * enum choices come back. It also checks which temp folder names TempStore accepts as lying within
 * the project folder.
 */
using System.Text.Json;
using ArchiveTools.Shared.Infrastructure;
using ArchiveTools.Shared.Processing.Imaging;
using ArchiveTools.Shared.Scanning;
using DiskScan.Disks;
using DiskScan.Infrastructure;

namespace DiskScan.Tests;

public class SettingsTests
{
    [Fact]
    public void SettingsWrittenAndReadBackKeepTheirScanFramesColoursAndChoices()
    {
        var settings = new AppSettings
        {
            Mode = ScanColour.Greyscale,
            Format = ScanFormat.Png,
            ScanCompression = ScanCompression.Zip,
            ScanFrames = { ["Epson V600"] = [new ScanArea(10, 20, 90.5, 94), new ScanArea(110, 20, 90, 94)] },
            LastColours = [new Bgr(1, 2, 3), null, Bgr.Black],
        };

        var text = JsonSerializer.Serialize(settings, SettingsStore.Options);
        var read = JsonSerializer.Deserialize<AppSettings>(text, SettingsStore.Options)!;

        Assert.Contains("\"Png\"", text);
        // Frames are keyed by scanner name, and the 90.5 width shows fractional sizes are kept.
        Assert.Equal(settings.ScanFrames["Epson V600"], read.ScanFrames["Epson V600"]);
        // The null in the middle of LastColours must come back in place.
        Assert.Equal(settings.LastColours, read.LastColours);
        // The mode set as Greyscale is expected to read back equal to Gray.
        Assert.Equal((ScanColour.Gray, ScanFormat.Png, ScanCompression.Zip), (read.Mode, read.Format, read.ScanCompression));
        // Resolution was never set, so the expected 600 comes from the defaults.
        Assert.Equal(600, read.Resolution);
    }

    [Fact]
    public void OnlyATempFolderWithinTheProjectFolderIsKept()
    {
        // As the settings window checks the name before it keeps it.
        Assert.True(TempStore.IsFolderName("temp"));
        // A nested relative name under the project folder is accepted.
        Assert.True(TempStore.IsFolderName("work/temp"));
        // Empty, blank and dot names, a name climbing out with "..", and an absolute path are all
        // refused.
        foreach (var name in new[] { "", " ", ".", "..", "../temp", Path.GetTempPath() })
            Assert.False(TempStore.IsFolderName(name));
        // A sibling whose name starts as the root's does is not within it.
        Assert.Null(TempStore.FolderOf(Path.Combine(Path.GetTempPath(), "Box"), "../Box temp"));
    }
}
