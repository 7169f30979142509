using System.Buffers.Binary;
using System.Text;
using ArchiveTools.Shared.Processing.Imaging;

namespace DiskScan.Tests;

public class PictureFileTests
{
    [Fact]
    public void HeadersGiveSizeAndResolutionOfTiffPngAndJpeg()
    {
        var folder = Directory.CreateTempSubdirectory().FullName;
        try
        {
            // PNG: IHDR, then pHYs at 11811 pixels a metre (300 dpi).
            var png = new MemoryStream();
            png.Write([0x89, (byte)'P', (byte)'N', (byte)'G', 13, 10, 26, 10]);
            Chunk(png, "IHDR", [.. Big(640), .. Big(480), 8, 2, 0, 0, 0]);
            Chunk(png, "pHYs", [.. Big(11811), .. Big(11811), 1]);
            Chunk(png, "IEND", []);
            // TIFF, little-endian: width as SHORT, height as LONG, 200 pixels a centimetre (508 dpi).
            var tiff = new byte[8 + 2 + 4 * 12 + 4 + 8];
            "II*\0"u8.CopyTo(tiff);
            tiff[4] = 8;
            tiff[8] = 4;
            Entry(tiff, 0, 256, 3, 1, 1200);
            Entry(tiff, 1, 257, 4, 1, 70000);
            Entry(tiff, 2, 282, 5, 1, (uint)(tiff.Length - 8));
            Entry(tiff, 3, 296, 3, 1, 3);
            BinaryPrimitives.WriteUInt32LittleEndian(tiff.AsSpan(tiff.Length - 8), 400);
            BinaryPrimitives.WriteUInt32LittleEndian(tiff.AsSpan(tiff.Length - 4), 2);
            // JPEG: JFIF at 150 dpi, then a baseline frame of 321 by 123.
            byte[] jpeg = [0xFF, 0xD8, 0xFF, 0xE0, 0, 16, .. "JFIF\0"u8, 1, 1, 1, 0, 150, 0, 150, 0, 0,
                0xFF, 0xC0, 0, 11, 8, 0, 123, 1, 65, 1, 1, 0x11, 0, 0xFF, 0xD9];

            Assert.Equal(new ImageHeader(640, 480, 11811 * 0.0254, 11811 * 0.0254), Header("a.png", png.ToArray()));
            Assert.Equal(new ImageHeader(1200, 70000, 508, 508), Header("b.tif", tiff));
            Assert.Equal(new ImageHeader(321, 123, 150, 150), Header("c.jpg", jpeg));
            Assert.Throws<InvalidDataException>(() => Header("d.png", Encoding.ASCII.GetBytes("not a picture")));
        }
        finally { Directory.Delete(folder, true); }

        ImageHeader Header(string name, byte[] bytes)
        {
            var path = Path.Combine(folder, name);
            File.WriteAllBytes(path, bytes);
            return ImageFile.Header(path);
        }
    }

    static byte[] Big(int value)
    {
        var bytes = new byte[4];
        BinaryPrimitives.WriteInt32BigEndian(bytes, value);
        return bytes;
    }

    static void Chunk(Stream s, string type, byte[] data)
    {
        s.Write(Big(data.Length));
        s.Write(Encoding.ASCII.GetBytes(type));
        s.Write(data);
        s.Write(new byte[4]);
    }

    static void Entry(byte[] tiff, int index, ushort tag, ushort type, uint count, uint value)
    {
        var at = tiff.AsSpan(10 + index * 12);
        BinaryPrimitives.WriteUInt16LittleEndian(at, tag);
        BinaryPrimitives.WriteUInt16LittleEndian(at[2..], type);
        BinaryPrimitives.WriteUInt32LittleEndian(at[4..], count);
        if (type == 3) BinaryPrimitives.WriteUInt16LittleEndian(at[8..], (ushort)value);
        else BinaryPrimitives.WriteUInt32LittleEndian(at[8..], value);
    }
}
