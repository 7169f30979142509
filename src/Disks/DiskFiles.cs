using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using ArchiveTools.Shared.Infrastructure.Tool;
using ArchiveTools.Shared.Processing;
using ArchiveTools.Shared.Processing.Pdf;
using Serilog;

namespace DiskScan.Disks;

/// <summary>Writing cut-outs to disk, and the file extension each format is saved under.</summary>
public static class DiskFiles
{
    /// <summary>
    /// A4 in PDF points, 210 by 297 millimetres at 72 points per inch.
    /// </summary>
    private const double A4Width = 595.276; // points
    private const double A4Height = 841.89;
    private const int JpegQuality = 95;

    public static string Extension(ExportFormat format)
    {
        return format switch
        {
            ExportFormat.Tiff => ".tif",
            ExportFormat.Jpg => ".jpg",
            ExportFormat.Pdf => ".pdf",
            _ => ".png"
        };
    }

    /// <summary>
    /// Writes a cut-out in the chosen format: PDF carries DPI as page size and transparency as
    /// an alpha channel, like PNG; TIFF through the Windows codec with Zip (lossless);
    /// JPEG has no alpha channel, so the cut is flattened onto white at the given quality.
    /// </summary>
    public static void Write(CutOut part, string path, ExportFormat format)
    {
        switch (format)
        {
            case ExportFormat.Png:
                part.Save(path, true);
                return;
            case ExportFormat.Pdf:
                PartPdf(part, path);
                return;
        }

        var source = part.AsPicture();
        // Writing goes to a temporary file that then replaces the target, so a failed encode
        // leaves any earlier file in place.
        var partial = path + ".tmp";
        BitmapEncoder encoder;
        if (format == ExportFormat.Jpg)
        {
            // Flattening blends each channel with white by alpha, rounded: a channel of 0 at alpha
            // 128 gives (0 + 255 × 127 + 127) / 255 = 127.
            var flat = new byte[part.Width * part.Height * 3];
            for (var i = 0; i < part.Width * part.Height; i++)
            {
                var alpha = part.Pixels[i * 4 + 3];
                for (var c = 0; c < 3; c++) flat[i * 3 + c] = (byte)((part.Pixels[i * 4 + c] * alpha + 255 * (255 - alpha) + 127) / 255);
            }

            source = BitmapSource.Create(part.Width, part.Height, part.Dpi, part.Dpi, PixelFormats.Bgr24, null, flat, part.Width * 3);
            encoder = new JpegBitmapEncoder { QualityLevel = JpegQuality };
        }
        else
        {
            encoder = new TiffBitmapEncoder { Compression = TiffCompressOption.Zip };
        }

        encoder.Frames.Add(BitmapFrame.Create(source));
        using (var stream = new FileStream(partial, FileMode.Create))
            encoder.Save(stream);
        File.Move(partial, path, true);
    }

    /// <summary>
    /// One part as a one-page PDF, the page exactly the part's true size at its DPI.
    /// </summary>
    public static void PartPdf(CutOut part, string path)
    {
        // Pixels become points at 72 per inch; 600 pixels at 300 DPI give 144 points, two inches.
        var width = part.Width * 72.0 / part.Dpi;
        var height = part.Height * 72.0 / part.Dpi;
        Pdf(part, width, height, 0, 0, path);
    }

    /// <summary>
    /// The sleeve at its full size, centred on an A4 page that is turned to landscape where the
    /// sleeve fits only that way. The returned flag is whether it fits the page.
    /// </summary>
    public static bool SleevePdf(CutOut sleeve, string path)
    {
        var width = sleeve.Width * 72.0 / sleeve.Dpi;
        var height = sleeve.Height * 72.0 / sleeve.Dpi;
        // Fits is true when either orientation holds the sleeve; it is only a report, and the
        // sleeve is drawn at full size either way.
        var fits = (width <= A4Width && height <= A4Height) || (width <= A4Height && height <= A4Width);
        double pageWidth;
        double pageHeight;
        // Landscape is chosen only when portrait is too small and landscape is big enough; a
        // sleeve too large for both stays on portrait and spills evenly past all edges.
        if ((width > A4Width || height > A4Height) && width <= A4Height && height <= A4Width)
        {
            pageWidth = A4Height;
            pageHeight = A4Width;
        }
        else
        {
            pageWidth = A4Width;
            pageHeight = A4Height;
        }

        // Offsets centre the sleeve and turn negative when it is larger than the page.
        Pdf(sleeve, pageWidth, pageHeight, (pageWidth - width) / 2.0, (pageHeight - height) / 2.0, path);
        return fits;
    }

    /// <summary>
    /// The cut on its own page: one image carrying the cut as its transparency, at the size its
    /// DPI gives it, placed the given amount from the page's lower-left corner.
    /// </summary>
    private static void Pdf(CutOut cut, double pageWidth, double pageHeight, double x, double y, string path)
    {
        var imageWidth = cut.Width * 72.0 / cut.Dpi;
        var imageHeight = cut.Height * 72.0 / cut.Dpi;
        var count = cut.Width * cut.Height;
        var rgb = new byte[count * 3];
        var alpha = new byte[count];
        for (var i = 0; i < count; i++)
        {
            // Pixels are stored blue, green, red, alpha; PDF wants red, green, blue, so the first
            // and third bytes swap.
            rgb[i * 3] = cut.Pixels[i * 4 + 2];
            rgb[i * 3 + 1] = cut.Pixels[i * 4 + 1];
            rgb[i * 3 + 2] = cut.Pixels[i * 4];
            alpha[i] = cut.Pixels[i * 4 + 3];
        }

        var writer = new PdfWriter();
        // Alpha goes in a separate grey soft mask, which PDF uses for an image's transparency.
        var smask = PdfStream.Deflated(alpha);
        smask.Set("Type", "XObject").Set("Subtype", "Image").Set("Width", cut.Width).Set("Height", cut.Height)
            .Set("ColorSpace", "DeviceGray").Set("BitsPerComponent", 8);
        var image = PdfStream.Deflated(rgb);
        image.Set("Type", "XObject").Set("Subtype", "Image").Set("Width", cut.Width).Set("Height", cut.Height)
            .Set("ColorSpace", "DeviceRGB").Set("BitsPerComponent", 8)
            .Set("SMask", writer.Add(smask));

        // The cm matrix scales the unit image square to its size in points and moves it to x, y
        // measured from the lower-left corner.
        var commands = $"q {PdfNumber.Format(imageWidth)} 0 0 {PdfNumber.Format(imageHeight)} {PdfNumber.Format(x)} {PdfNumber.Format(y)} cm /Im0 Do Q";
        var content = writer.Add(PdfStream.Deflated(System.Text.Encoding.ASCII.GetBytes(commands)));
        // The page tree's number is reserved first because the page must point to its parent
        // before the parent, which lists the page, can be written.
        var pages = writer.Reserve();
        var page = writer.Add(new PdfDictionary().Set("Type", "Page").Set("Parent", pages)
            .Set("MediaBox", PdfArray.Numbers(0, 0, pageWidth, pageHeight))
            .Set("Resources", new PdfDictionary().Set("XObject", new PdfDictionary().Set("Im0", writer.Add(image))))
            .Set("Contents", content));
        writer.Set(pages, new PdfDictionary().Set("Type", "Pages").Set("Kids", new PdfArray(page)).Set("Count", 1));
        var catalog = writer.Add(new PdfDictionary().Set("Type", "Catalog").Set("Pages", pages));
        var document = writer.Add(new PdfDictionary()
            .Set("Creator", PdfString.Text(Identity.DisplayName)).Set("Producer", PdfString.Text(Identity.DisplayName)));
        var partial = path + ".tmp";
        using (var stream = new FileStream(partial, FileMode.Create))
            writer.Save(stream, catalog, document);
        File.Move(partial, path, true);
    }
}
