// Stand-in for ArchiveTools.Shared (the maker's library): what scanners give and are asked for, written from DiskScan's calls.
namespace ArchiveTools.Shared.Scanning;

/// <summary>A scanner: the name its driver knows it by, and the name shown.</summary>
public sealed record ScannerInfo(string Id, string Name);

/// <summary>The colour a scan is made in; Colour and Greyscale are other names of Color and Gray.</summary>
public enum ScanColour { Color, Gray, BlackWhite, Colour = Color, Greyscale = Gray }

public enum ScanFormat { Tiff, Png, Jpeg }

/// <summary>How a scan's file is compressed: Default as the format itself saves (TIFF: CCITT4 for black and white, Zip otherwise), Saved as the running program's scan settings say, or a TIFF's compression chosen; no compression at all is asked for with null.</summary>
public enum ScanCompression { Default, Saved, None, Lzw, Zip }

/// <summary>What a scanner can do.</summary>
public sealed record ScannerAbilities(ScanSource? Flatbed);

/// <summary>A scanner's flatbed: its resolutions, file formats, whether it scans in colour, and the glass in millimetres.</summary>
public sealed record ScanSource(IReadOnlyList<int> Resolutions, IReadOnlyList<ScanFormat> Formats, bool Colour, double WidthMm, double HeightMm)
{
    /// <summary>Whether it scans in that colour: colour only when it scans in colour, grey and black and white always.</summary>
    public bool Gives(ScanColour colour) => colour != ScanColour.Color || Colour;
}

/// <summary>A scan asked for: the dots per inch, its colour, its file format, and its compression (null: none).</summary>
public sealed record ScanSettings(int Dpi, ScanColour Colour, ScanFormat Format)
{
    public ScanCompression? Compression { get; init; }
}

public sealed record ScanProgress(int Percent);

/// <summary>A scan as its file: the bytes and the extension with its dot (".png", ".tif" or ".jpg").</summary>
public sealed record ScannedPicture(byte[] Data, string Extension);

/// <summary>A rectangle on the glass in millimetres.</summary>
public sealed record ScanArea(double X, double Y, double Width, double Height);
