/*
 * Holds the tool's settings as plain settable properties with starting values, with one object
 * serving both the shared tool settings interface and the scan settings interface.
 */
using ArchiveTools.Shared.Infrastructure;
using ArchiveTools.Shared.Processing.Imaging;
using ArchiveTools.Shared.Scanning;
namespace DiskScan.Infrastructure;

public sealed class AppSettings : IToolSettings, IScanSettings
{
    public string ScannerId { get; set; } = "";
    public string ScannerName { get; set; } = "";
    public int Resolution { get; set; } = 600;
    /// <summary>
    /// With no starting value given, Format and Mode start at their enums' zero values.
    /// </summary>
    public ScanFormat Format { get; set; }
    public ScanColour Mode { get; set; }
    public int? MemoryMb { get; set; }
    /// <summary>
    /// Each key maps to its own list of scan areas; the dictionary starts empty rather than null.
    /// </summary>
    public Dictionary<string, List<ScanArea>> ScanFrames { get; set; } = new();
    public double ContinuousPause { get; set; } = 10.0;
    public bool LevelsFolded { get; set; }
    public bool StitchSnap { get; set; }
    /// <summary>
    /// Null until a value is set, since neither layer position has a starting value.
    /// </summary>
    public double? LayersLeft { get; set; }
    public double? LayersTop { get; set; }
    public ColorScheme ColorScheme { get; set; }
    public ScanCompression ScanCompression { get; set; } = ScanCompression.Default;
    public string TempFolder { get; set; } = "temp";
    public string UpdateChannel { get; set; } = "stable";
    public bool AutoUpdate { get; set; } = true;
    /// <summary>
    /// With no starting value, this is DateTime.MinValue until a check time is stored.
    /// </summary>
    public DateTime LastUpdateCheck { get; set; }
    /// <summary>The colours used last.</summary>
    public List<Bgr?> LastColours { get; set; } = [];
    /// <summary>The groups of the colour menu left folded.</summary>
    public List<string> FoldedColourGroups { get; set; } = [];
}
