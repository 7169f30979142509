// Stand-in for ArchiveTools.Shared (the maker's library): reading a picture for the screen, written from DiskScan's calls.
using System.Windows.Media.Imaging;

namespace ArchiveTools.Shared.Processing.Imaging;

public static partial class ImageFile
{
    /// <summary>
    /// The picture decoded by WPF's decoders, its longer side brought down to <paramref name="longest"/> pixels while
    /// decoding (a smaller one stays as it is), frozen so any thread can show it.
    /// </summary>
    public static BitmapSource ReadForScreen(string path, int longest)
    {
        var header = Header(path);
        using var file = File.OpenRead(path);
        var picture = new BitmapImage();
        picture.BeginInit();
        picture.CacheOption = BitmapCacheOption.OnLoad;
        picture.StreamSource = file;
        if (Math.Max(header.Width, header.Height) > longest)
        {
            if (header.Width >= header.Height) picture.DecodePixelWidth = longest;
            else picture.DecodePixelHeight = longest;
        }
        picture.EndInit();
        picture.Freeze();
        return picture;
    }
}
