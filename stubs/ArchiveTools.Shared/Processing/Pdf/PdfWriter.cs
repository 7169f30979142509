// Stand-in for ArchiveTools.Shared (the maker's library): a small PDF writer, written from DiskScan's calls.
using System.Globalization;
using System.IO.Compression;
using System.Text;

namespace ArchiveTools.Shared.Processing.Pdf;

/// <summary>A reference to an indirect object of a <see cref="PdfWriter"/>.</summary>
public sealed record PdfRef(int Number);

/// <summary>A PDF dictionary; values are names (strings), numbers, references, arrays, dictionaries or strings.</summary>
public sealed class PdfDictionary
{
    private readonly List<(string Key, object Value)> entries = [];

    public PdfDictionary Set(string key, object value)
    {
        entries.RemoveAll(e => e.Key == key);
        entries.Add((key, value));
        return this;
    }

    internal void Write(StringBuilder to)
    {
        to.Append("<<");
        foreach (var (key, value) in entries)
        {
            to.Append(' ');
            PdfWriter.Write(to, key);
            to.Append(' ');
            PdfWriter.Write(to, value);
        }
        to.Append(" >>");
    }
}

/// <summary>A stream object: its dictionary and its (compressed) bytes.</summary>
public sealed class PdfStream
{
    internal readonly PdfDictionary Dictionary = new();
    internal byte[] Data = [];

    /// <summary>A stream of the bytes compressed with FlateDecode.</summary>
    public static PdfStream Deflated(byte[] data)
    {
        var packed = new MemoryStream();
        using (var z = new ZLibStream(packed, CompressionLevel.Optimal))
            z.Write(data);
        var stream = new PdfStream { Data = packed.ToArray() };
        stream.Set("Filter", "FlateDecode");
        return stream;
    }

    public PdfStream Set(string key, object value)
    {
        Dictionary.Set(key, value);
        return this;
    }
}

public sealed class PdfArray(params object[] items)
{
    internal readonly object[] Items = items;

    public static PdfArray Numbers(params double[] numbers) => new(numbers.Cast<object>().ToArray());
}

/// <summary>A PDF text string.</summary>
public sealed class PdfString
{
    internal string Value = "";

    public static PdfString Text(string text) => new() { Value = text };
}

public static class PdfNumber
{
    /// <summary>A number as PDF writes it: invariant and short.</summary>
    public static string Format(double value)
    {
        var text = Math.Round(value, 4).ToString("0.####", CultureInfo.InvariantCulture);
        return text == "-0" ? "0" : text;
    }
}

/// <summary>Collects numbered objects and writes them as a PDF file with its cross-reference table and trailer.</summary>
public sealed class PdfWriter
{
    private readonly List<object?> objects = [];

    public PdfRef Add(PdfDictionary dictionary) => Added(dictionary);

    public PdfRef Add(PdfStream stream) => Added(stream);

    /// <summary>A number for an object to be set later.</summary>
    public PdfRef Reserve() => Added(null);

    public void Set(PdfRef reference, PdfDictionary dictionary) => objects[reference.Number - 1] = dictionary;

    public void Save(Stream stream, PdfRef catalog, PdfRef info)
    {
        long at = 0;
        void Put(byte[] bytes)
        {
            stream.Write(bytes);
            at += bytes.Length;
        }
        void Text(string text) => Put(Encoding.Latin1.GetBytes(text));
        // The binary comment tells readers the file holds eight-bit data.
        Text("%PDF-1.4\n%\u00e2\u00e3\u00cf\u00d3\n");
        var offsets = new long[objects.Count];
        for (int n = 0; n < objects.Count; n++)
        {
            offsets[n] = at;
            var text = new StringBuilder().Append(n + 1).Append(" 0 obj\n");
            switch (objects[n])
            {
                case PdfDictionary d:
                    d.Write(text);
                    Text(text.Append("\nendobj\n").ToString());
                    break;
                case PdfStream s:
                    s.Set("Length", s.Data.Length).Dictionary.Write(text);
                    Text(text.Append("\nstream\n").ToString());
                    Put(s.Data);
                    Text("\nendstream\nendobj\n");
                    break;
                default:
                    throw new InvalidOperationException($"Object {n + 1} was reserved but never set.");
            }
        }
        var table = new StringBuilder().Append($"xref\n0 {objects.Count + 1}\n0000000000 65535 f \n");
        foreach (var offset in offsets)
            table.Append(offset.ToString("D10", CultureInfo.InvariantCulture)).Append(" 00000 n \n");
        var trailer = new PdfDictionary().Set("Size", objects.Count + 1).Set("Root", catalog).Set("Info", info);
        trailer.Write(table.Append("trailer\n"));
        Text(table.Append($"\nstartxref\n{at}\n%%EOF\n").ToString());
    }

    private PdfRef Added(object? value)
    {
        objects.Add(value);
        return new PdfRef(objects.Count);
    }

    /// <summary>Writes a value: a string as a name, a number, a reference, an array, a dictionary or a text string.</summary>
    internal static void Write(StringBuilder to, object value)
    {
        switch (value)
        {
            case string name:
                to.Append('/');
                foreach (var c in Encoding.UTF8.GetBytes(name))
                    if (c is > 32 and < 127 && !"#()<>[]{}/%".Contains((char)c))
                        to.Append((char)c);
                    else
                        to.Append('#').Append(c.ToString("X2"));
                break;
            case int or long:
                to.Append(Convert.ToString(value, CultureInfo.InvariantCulture));
                break;
            case double or float:
                to.Append(PdfNumber.Format(Convert.ToDouble(value, CultureInfo.InvariantCulture)));
                break;
            case PdfRef r:
                to.Append(r.Number).Append(" 0 R");
                break;
            case PdfArray a:
                to.Append('[');
                for (int n = 0; n < a.Items.Length; n++)
                {
                    if (n > 0) to.Append(' ');
                    Write(to, a.Items[n]);
                }
                to.Append(']');
                break;
            case PdfDictionary d:
                d.Write(to);
                break;
            case PdfString s when s.Value.All(c => c is >= ' ' and <= '~'):
                to.Append('(');
                foreach (var c in s.Value)
                    (c is '(' or ')' or '\\' ? to.Append('\\') : to).Append(c);
                to.Append(')');
                break;
            case PdfString s:
                // Beyond plain ASCII a text string is UTF-16, big-endian, after its byte order mark.
                to.Append("<FEFF").Append(Convert.ToHexString(Encoding.BigEndianUnicode.GetBytes(s.Value))).Append('>');
                break;
            default:
                throw new ArgumentException($"A {value.GetType().Name} cannot be written into a PDF.", nameof(value));
        }
    }
}
