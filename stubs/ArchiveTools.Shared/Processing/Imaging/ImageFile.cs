// Stand-in for ArchiveTools.Shared (the maker's library): reading picture files' headers, written from DiskScan's calls.
using System.Buffers.Binary;
using System.Text;

namespace ArchiveTools.Shared.Processing.Imaging;

/// <summary>A picture's size in pixels and its resolution in dots per inch (0 where the file gives none).</summary>
public sealed record ImageHeader(int Width, int Height, double DpiX, double DpiY);

/// <summary>Picture files.</summary>
public static partial class ImageFile
{
    /// <summary>The size and resolution of a TIFF, PNG or JPEG, read from its header without decoding the pixels.</summary>
    public static ImageHeader Header(string path)
    {
        using var file = File.OpenRead(path);
        if (file.Length < 8) throw new InvalidDataException($"{path} is too short to be a picture.");
        var start = Read(file, 8);
        if (start[0] == 0x89 && start[1] == 'P' && start[2] == 'N' && start[3] == 'G') return Png(file);
        if (start[0] == 0xFF && start[1] == 0xD8) return Jpeg(file);
        if ((start[0] == 'I' && start[1] == 'I') || (start[0] == 'M' && start[1] == 'M')) return Tiff(file, true)!;
        throw new InvalidDataException($"{path} is not a TIFF, PNG or JPEG picture.");
    }

    static byte[] Read(Stream s, int count)
    {
        var bytes = new byte[count];
        s.ReadExactly(bytes);
        return bytes;
    }

    static ImageHeader Png(Stream s)
    {
        s.Position = 8;
        int width = 0, height = 0;
        double dpiX = 0, dpiY = 0;
        while (s.Position + 8 <= s.Length)
        {
            var head = Read(s, 8);
            int length = BinaryPrimitives.ReadInt32BigEndian(head);
            string type = Encoding.ASCII.GetString(head, 4, 4);
            if (type == "IDAT" || type == "IEND") break;
            var data = Read(s, length);
            s.Position += 4;
            if (type == "IHDR")
            {
                width = BinaryPrimitives.ReadInt32BigEndian(data);
                height = BinaryPrimitives.ReadInt32BigEndian(data.AsSpan(4));
            }
            // Pixels per metre, when the unit byte says metres.
            else if (type == "pHYs" && data[8] == 1)
            {
                dpiX = BinaryPrimitives.ReadUInt32BigEndian(data) * 0.0254;
                dpiY = BinaryPrimitives.ReadUInt32BigEndian(data.AsSpan(4)) * 0.0254;
            }
        }
        if (width <= 0 || height <= 0) throw new InvalidDataException("The PNG has no size.");
        return new(width, height, dpiX, dpiY);
    }

    static ImageHeader Jpeg(Stream s)
    {
        s.Position = 2;
        double dpiX = 0, dpiY = 0;
        while (s.Position + 4 <= s.Length)
        {
            if (s.ReadByte() != 0xFF) throw new InvalidDataException("The JPEG's segments are broken.");
            int marker = s.ReadByte();
            while (marker == 0xFF) marker = s.ReadByte();
            if (marker is 0xD8 or (>= 0xD0 and <= 0xD7) or 0x01) continue;
            int length = BinaryPrimitives.ReadUInt16BigEndian(Read(s, 2)) - 2;
            long next = s.Position + length;
            if (marker is >= 0xC0 and <= 0xCF and not 0xC4 and not 0xC8 and not 0xCC)
            {
                var frame = Read(s, 5);
                return new(BinaryPrimitives.ReadUInt16BigEndian(frame.AsSpan(3)), BinaryPrimitives.ReadUInt16BigEndian(frame.AsSpan(1)), dpiX, dpiY);
            }
            if (marker == 0xE0 && length >= 12 && dpiX == 0)
            {
                var app = Read(s, 12);
                if (Encoding.ASCII.GetString(app, 0, 5) == "JFIF\0" && app[7] is 1 or 2)
                {
                    double per = app[7] == 1 ? 1 : 2.54;
                    dpiX = BinaryPrimitives.ReadUInt16BigEndian(app.AsSpan(8)) * per;
                    dpiY = BinaryPrimitives.ReadUInt16BigEndian(app.AsSpan(10)) * per;
                }
            }
            else if (marker == 0xE1 && length > 14)
            {
                var app = Read(s, length);
                if (Encoding.ASCII.GetString(app, 0, 6) == "Exif\0\0" && Tiff(new MemoryStream(app, 6, length - 6), false) is { DpiX: > 0 } exif)
                    (dpiX, dpiY) = (exif.DpiX, exif.DpiY);
            }
            else if (marker == 0xD9) break;
            s.Position = next;
        }
        throw new InvalidDataException("The JPEG has no frame header.");
    }

    /// <summary>The first directory of a TIFF structure beginning the stream; without <paramref name="sized"/> only the resolution counts.</summary>
    static ImageHeader? Tiff(Stream s, bool sized)
    {
        s.Position = 0;
        var head = Read(s, 8);
        bool little = head[0] == 'I';
        uint U32(ReadOnlySpan<byte> b) => little ? BinaryPrimitives.ReadUInt32LittleEndian(b) : BinaryPrimitives.ReadUInt32BigEndian(b);
        ushort U16(ReadOnlySpan<byte> b) => little ? BinaryPrimitives.ReadUInt16LittleEndian(b) : BinaryPrimitives.ReadUInt16BigEndian(b);
        if (U16(head.AsSpan(2)) != 42) throw new InvalidDataException("The TIFF header is broken.");
        s.Position = U32(head.AsSpan(4));
        int count = U16(Read(s, 2));
        var entries = Read(s, count * 12);
        long width = 0, height = 0;
        double resX = 0, resY = 0;
        int unit = 2;
        double Rational(uint offset)
        {
            s.Position = offset;
            var r = Read(s, 8);
            uint den = U32(r.AsSpan(4));
            return den == 0 ? 0 : (double)U32(r) / den;
        }
        for (int i = 0; i < count; i++)
        {
            var e = entries.AsSpan(i * 12, 12);
            int tag = U16(e), type = U16(e[2..]);
            uint value = type == 3 ? U16(e[8..]) : U32(e[8..]);
            switch (tag)
            {
                case 256: width = value; break;
                case 257: height = value; break;
                case 282 when type == 5: resX = Rational(value); break;
                case 283 when type == 5: resY = Rational(value); break;
                case 296: unit = (int)value; break;
            }
        }
        double per = unit switch { 2 => 1, 3 => 2.54, _ => 0 };
        if (sized && (width <= 0 || height <= 0)) throw new InvalidDataException("The TIFF has no size.");
        return new((int)width, (int)height, resX * per, (resY > 0 ? resY : resX) * per);
    }
}
