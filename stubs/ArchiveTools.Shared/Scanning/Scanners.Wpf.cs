// Stand-in for ArchiveTools.Shared (the maker's library): the scanners, written from DiskScan's calls.
// A plain stand-in for the scanner device: it scans from a picture of the whole glass named by the environment variable
// DISKSCAN_GLASS (a picture file, or a folder whose pictures it takes in turn); without it there is no scanner.
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using ArchiveTools.Shared.Processing;
using ArchiveTools.Shared.Processing.Imaging;

namespace ArchiveTools.Shared.Scanning;

public static class Scanners
{
    const string Variable = "DISKSCAN_GLASS";
    static readonly ScannerInfo Glass = new("glass picture", "Glass picture (stand-in scanner)");
    static readonly int[] Resolutions = [75, 100, 150, 200, 300, 400, 600, 1200];
    static int _taken;

    /// <summary>The glass picture the next scan takes, or null when none is set.</summary>
    static string? Next()
    {
        var named = Environment.GetEnvironmentVariable(Variable);
        if (string.IsNullOrWhiteSpace(named)) return null;
        if (File.Exists(named)) return named;
        if (!Directory.Exists(named)) return null;
        var pictures = Directory.GetFiles(named).Where(Originals.IsImage).Order(NaturalComparer.Instance).ToList();
        return pictures.Count == 0 ? null : pictures[_taken % pictures.Count];
    }

    /// <summary>The scanners there are: the glass picture's, when one is set.</summary>
    public static Task<IReadOnlyList<ScannerInfo>> FindAsync()
        => Task.FromResult<IReadOnlyList<ScannerInfo>>(Next() is null ? [] : [Glass]);

    /// <summary>A flatbed the size of the glass picture in millimetres, or null for an unknown scanner.</summary>
    public static Task<ScannerAbilities?> AbilitiesAsync(string id) => Task.Run(() =>
    {
        if (id != Glass.Id || Next() is not { } picture) return null;
        var header = ImageFile.Header(picture);
        double dpi = DpiOf(header.DpiX), dpiY = DpiOf(header.DpiY);
        return (ScannerAbilities?)new ScannerAbilities(new ScanSource(Resolutions, [ScanFormat.Tiff, ScanFormat.Png, ScanFormat.Jpeg], true,
            header.Width * 25.4 / dpi, header.Height * 25.4 / dpiY));
    });

    // A picture that gives no resolution is taken to be at 600 dpi.
    static double DpiOf(double dpi) => dpi > 1 ? dpi : 600;

    /// <summary>Scans the area of the glass (the whole glass when null) at the dpi, colour and format asked for, as a file in memory.</summary>
    public static Task<ScannedPicture> ScanBedAsync(string id, ScanSettings settings, ScanArea? area, IProgress<ScanProgress>? progress, CancellationToken token)
        => Task.Run(() =>
        {
            if (id != Glass.Id || Next() is not { } path) throw new InvalidOperationException($"There is no scanner {id}.");
            progress?.Report(new(0));
            var header = ImageFile.Header(path);
            double dpiX = DpiOf(header.DpiX), dpiY = DpiOf(header.DpiY);
            BitmapSource glass;
            using (var file = File.OpenRead(path))
                glass = BitmapDecoder.Create(file, BitmapCreateOptions.PreservePixelFormat | BitmapCreateOptions.IgnoreColorProfile, BitmapCacheOption.OnLoad).Frames[0];
            token.ThrowIfCancellationRequested();

            // The area in the glass picture's pixels, kept on the glass.
            area ??= new ScanArea(0, 0, header.Width * 25.4 / dpiX, header.Height * 25.4 / dpiY);
            int left = Math.Clamp((int)Math.Round(area.X * dpiX / 25.4), 0, glass.PixelWidth - 1);
            int top = Math.Clamp((int)Math.Round(area.Y * dpiY / 25.4), 0, glass.PixelHeight - 1);
            int right = Math.Clamp((int)Math.Round((area.X + area.Width) * dpiX / 25.4), left + 1, glass.PixelWidth);
            int bottom = Math.Clamp((int)Math.Round((area.Y + area.Height) * dpiY / 25.4), top + 1, glass.PixelHeight);
            BitmapSource scan = new CroppedBitmap(glass, new Int32Rect(left, top, right - left, bottom - top));
            scan = new FormatConvertedBitmap(scan, PixelFormats.Bgr24, null, 0);
            scan = new TransformedBitmap(scan, new ScaleTransform(settings.Dpi / dpiX, settings.Dpi / dpiY));
            var format = settings.Colour switch
            {
                ScanColour.Gray => PixelFormats.Gray8,
                ScanColour.BlackWhite => PixelFormats.BlackWhite,
                _ => PixelFormats.Bgr24,
            };
            if (format != PixelFormats.Bgr24) scan = new FormatConvertedBitmap(scan, format, null, 0);

            // Read off band by band, as a scanner gives its lines.
            int width = scan.PixelWidth, height = scan.PixelHeight, stride = (width * format.BitsPerPixel + 7) / 8;
            var pixels = new byte[stride * height];
            const int Bands = 20;
            for (int band = 0; band < Bands; band++)
            {
                token.ThrowIfCancellationRequested();
                int from = height * band / Bands, to = height * (band + 1) / Bands;
                if (to > from) scan.CopyPixels(new Int32Rect(0, from, width, to - from), pixels, stride, from * stride);
                progress?.Report(new(5 + 90 * (band + 1) / Bands));
            }
            var scanned = BitmapSource.Create(width, height, settings.Dpi, settings.Dpi, format, null, pixels, stride);

            (BitmapEncoder encoder, string extension) = settings.Format switch
            {
                ScanFormat.Png => ((BitmapEncoder)new PngBitmapEncoder(), ".png"),
                ScanFormat.Jpeg => (new JpegBitmapEncoder { QualityLevel = 95 }, ".jpg"),
                // Null asks for none; otherwise as ScanTiff chooses, so Saved follows the scan settings as a cut frame does.
                _ => (new TiffBitmapEncoder { Compression = settings.Compression is null ? TiffCompressOption.None
                    : ScanTiff.Option(ScanTiff.For(settings.Compression, ScanTiff.KindOf(scanned))) }, ".tif"),
            };
            encoder.Frames.Add(BitmapFrame.Create(scanned));
            using var encoded = new MemoryStream();
            encoder.Save(encoded);
            token.ThrowIfCancellationRequested();
            Interlocked.Increment(ref _taken);
            progress?.Report(new(100));
            return new ScannedPicture(encoded.ToArray(), extension);
        }, token);
}
