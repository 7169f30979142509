// Stand-in for ArchiveTools.Shared (the maker's library): the compression of a scan's TIFF, written from DiskScan's calls.
using System.Windows.Media;
using System.Windows.Media.Imaging;
using ArchiveTools.Shared.Infrastructure;

namespace ArchiveTools.Shared.Scanning;

/// <summary>The kind of pixels a TIFF holds, which decides what compression fits it.</summary>
public enum TiffKind { BlackWhite, Grey, Colour }

/// <summary>The compression a TIFF is written with.</summary>
public enum TiffPacking { None, Lzw, Zip, Ccitt4 }

/// <summary>Chooses how a scan is written as a TIFF.</summary>
public static class ScanTiff
{
    /// <summary>
    /// The picture in a plain pixel format a TIFF takes as it is: palettes of greys become black and white (two) or grey,
    /// other palettes and odd formats colour; black and white, grey and 24-, 32- and 48-bit colour stay.
    /// </summary>
    public static BitmapSource Plain(BitmapSource picture)
    {
        var format = picture.Format;
        if (format == PixelFormats.BlackWhite || format == PixelFormats.Gray8 || format == PixelFormats.Gray16
            || format == PixelFormats.Bgr24 || format == PixelFormats.Rgb24 || format == PixelFormats.Bgr32
            || format == PixelFormats.Bgra32 || format == PixelFormats.Rgb48)
            return picture;
        var greys = picture.Palette is { } palette && palette.Colors.All(c => c.R == c.G && c.G == c.B);
        var to = greys && format == PixelFormats.Indexed1 ? PixelFormats.BlackWhite
            : greys || format == PixelFormats.Gray2 || format == PixelFormats.Gray4 ? PixelFormats.Gray8
            : PixelFormats.Bgr24;
        var plain = new FormatConvertedBitmap(picture, to, null, 0);
        plain.Freeze();
        return plain;
    }

    /// <summary>Black and white, grey, or colour.</summary>
    public static TiffKind KindOf(BitmapSource picture) =>
        picture.Format == PixelFormats.BlackWhite ? TiffKind.BlackWhite
        : picture.Format == PixelFormats.Gray8 || picture.Format == PixelFormats.Gray16 ? TiffKind.Grey
        : TiffKind.Colour;

    /// <summary>
    /// The compression for this kind of pixels: Saved is the one kept in the running program's scan settings; Default
    /// (or none said) is the format's own, CCITT4 for black and white and Zip otherwise.
    /// </summary>
    public static TiffPacking For(ScanCompression? compression, TiffKind kind)
    {
        if (compression == ScanCompression.Saved)
            compression = RunningSettings.Scan?.ScanCompression;
        return compression switch
        {
            ScanCompression.None => TiffPacking.None,
            ScanCompression.Lzw => TiffPacking.Lzw,
            ScanCompression.Zip => TiffPacking.Zip,
            _ => kind == TiffKind.BlackWhite ? TiffPacking.Ccitt4 : TiffPacking.Zip,
        };
    }

    /// <summary>The WPF encoder's option for a compression.</summary>
    public static TiffCompressOption Option(TiffPacking packing) => packing switch
    {
        TiffPacking.None => TiffCompressOption.None,
        TiffPacking.Lzw => TiffCompressOption.Lzw,
        TiffPacking.Ccitt4 => TiffCompressOption.Ccitt4,
        _ => TiffCompressOption.Zip,
    };
}
