using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace DiskScan.Disks;

public sealed record CutOut(byte[] Pixels, int Width, int Height, double Dpi)
{
	public BitmapSource AsPicture()
	{
		// Stride assumes Bgra32 with four bytes per pixel, so Pixels must hold at least Width *
		// Height * 4 bytes.
		var output = BitmapSource.Create(Width, Height, Dpi, Dpi, PixelFormats.Bgra32, null, Pixels, Width * 4);

		// Frozen so the bitmap can be used from other threads.
		output.Freeze();

		return output;
	}

	public void Save(string path, bool overwrite = false)
	{
		var encoder = new PngBitmapEncoder();

		encoder.Frames.Add(BitmapFrame.Create(AsPicture()));

		// Write to temporary file to avoid accidental partially complete image file.
		string tmpFile = path + ".tmp";

		try
		{
			// CreateNew throws if a .tmp file is there already; any failure here removes the .tmp,
			// so the next save is not blocked by it.
			using (var outStream = new FileStream(tmpFile, FileMode.CreateNew))
				encoder.Save(outStream);

			File.Move(tmpFile, path, overwrite);
		}
		catch
		{
			// Clean up temporary file.
			File.Delete(tmpFile);

			throw;
		}
	}
}
