// Stand-in for ArchiveTools.Shared (the maker's library): colours read off the picture shown, written from DiskScan's calls.
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using ArchiveTools.Shared.Processing.Imaging;

namespace ArchiveTools.Shared.Processing;

/// <summary>Samples a shown picture at a point in its 0–1 coordinates.</summary>
public static class PagePicture
{
    /// <summary>The colour of the pixel at <paramref name="at"/>; null off the picture or on a clear pixel.</summary>
    public static Bgr? PixelAt(BitmapSource picture, NormPoint at) =>
        Opaque(picture, (int)Math.Floor(at.X * picture.PixelWidth), (int)Math.Floor(at.Y * picture.PixelHeight), 0) is [var one] ? one : null;

    /// <summary>The colours of the pixels within <paramref name="radius"/> picture pixels of <paramref name="at"/>, clear ones left out.</summary>
    public static IReadOnlyList<Bgr> CircleAt(BitmapSource picture, NormPoint at, double radius) =>
        Opaque(picture, (int)Math.Floor(at.X * picture.PixelWidth), (int)Math.Floor(at.Y * picture.PixelHeight), radius);

    private static List<Bgr> Opaque(BitmapSource picture, int x, int y, double radius)
    {
        var r = (int)Math.Ceiling(radius);
        int left = Math.Max(0, x - r), top = Math.Max(0, y - r);
        int right = Math.Min(picture.PixelWidth, x + r + 1), bottom = Math.Min(picture.PixelHeight, y + r + 1);
        if (right <= left || bottom <= top) return [];
        var area = new Int32Rect(left, top, right - left, bottom - top);
        var bgra = picture.Format == PixelFormats.Bgra32 ? picture : new FormatConvertedBitmap(picture, PixelFormats.Bgra32, null, 0);
        var pixels = new byte[area.Width * area.Height * 4];
        bgra.CopyPixels(area, pixels, area.Width * 4, 0);
        List<Bgr> found = [];
        for (int row = 0; row < area.Height; row++)
            for (int column = 0; column < area.Width; column++)
            {
                double dx = area.X + column - x, dy = area.Y + row - y;
                var i = (row * area.Width + column) * 4;
                if (dx * dx + dy * dy <= radius * radius && pixels[i + 3] > 0)
                    found.Add(new Bgr(pixels[i], pixels[i + 1], pixels[i + 2]));
            }
        return found;
    }
}
