// Stand-in for ArchiveTools.Shared (the maker's library): a small PDF writer, written from DiskScan's calls.
namespace ArchiveTools.Shared.Processing.Pdf;

/// <summary>A reference to an indirect object of a <see cref="PdfWriter"/>.</summary>
public sealed record PdfRef(int Number);

/// <summary>A PDF dictionary; values are names (strings), numbers, references, arrays, dictionaries or strings.</summary>
public sealed class PdfDictionary
{
    public PdfDictionary Set(string key, object value) => throw new NotImplementedException("issue 6");
}

/// <summary>A stream object: its dictionary and its (compressed) bytes.</summary>
public sealed class PdfStream
{
    /// <summary>A stream of the bytes compressed with FlateDecode.</summary>
    public static PdfStream Deflated(byte[] data) => throw new NotImplementedException("issue 6");

    public PdfStream Set(string key, object value) => throw new NotImplementedException("issue 6");
}

public sealed class PdfArray
{
    public PdfArray(params object[] items) => throw new NotImplementedException("issue 6");

    public static PdfArray Numbers(params double[] numbers) => throw new NotImplementedException("issue 6");
}

/// <summary>A PDF text string.</summary>
public sealed class PdfString
{
    public static PdfString Text(string text) => throw new NotImplementedException("issue 6");
}

public static class PdfNumber
{
    /// <summary>A number as PDF writes it: invariant and short.</summary>
    public static string Format(double value) => throw new NotImplementedException("issue 6");
}

/// <summary>Collects numbered objects and writes them as a PDF file with its cross-reference table and trailer.</summary>
public sealed class PdfWriter
{
    public PdfRef Add(PdfDictionary dictionary) => throw new NotImplementedException("issue 6");

    public PdfRef Add(PdfStream stream) => throw new NotImplementedException("issue 6");

    /// <summary>A number for an object to be set later.</summary>
    public PdfRef Reserve() => throw new NotImplementedException("issue 6");

    public void Set(PdfRef reference, PdfDictionary dictionary) => throw new NotImplementedException("issue 6");

    public void Save(Stream stream, PdfRef catalog, PdfRef info) => throw new NotImplementedException("issue 6");
}
