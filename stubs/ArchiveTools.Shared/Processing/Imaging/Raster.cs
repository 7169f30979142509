// Stand-in for ArchiveTools.Shared (the maker's library): the 8-bit picture buffer, written from DiskScan's calls.
namespace ArchiveTools.Shared.Processing.Imaging;

/// <summary>How a raster's pixels are to be treated when it is resampled.</summary>
public enum PixelKind { Smooth, Sharp }

/// <summary>An 8-bit picture held in memory: one channel (grey) or three (blue, green, red), row after row.</summary>
public sealed partial class Raster(int width, int height, int channels, byte[] pixels, double dpiX, double dpiY)
{
    public int Width { get; private set; } = width;
    public int Height { get; private set; } = height;
    public int Channels { get; private set; } = channels;
    public byte[] Pixels { get; private set; } = pixels;
    public double DpiX { get; private set; } = dpiX;
    public double DpiY { get; private set; } = dpiY;
    /// <summary>The horizontal resolution, taken as the picture's.</summary>
    public double Dpi => DpiX;
    public PixelKind Kind { get; init; }
    public bool IsGray => Channels == 1;

    public Raster Clone() => new(Width, Height, Channels, (byte[])Pixels.Clone(), DpiX, DpiY) { Kind = Kind };
}
