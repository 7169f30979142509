// Stand-in for ArchiveTools.Shared (the maker's library): where a reduction put each colour, written from DiskScan's calls.
using ArchiveTools.Shared.Processing.Imaging;

namespace ArchiveTools.Shared.Processing;

/// <summary>Which reduced colour ("part") ended up where, so edits and strokes follow the parts.</summary>
public sealed class ColourSnap
{
    readonly IReadOnlyList<Bgr> _parts;
    readonly Dictionary<Bgr, Bgr> _edits;
    readonly bool[]? _keep;
    readonly IReadOnlyList<Bgr> _shown;

    ColourSnap(IReadOnlyList<Bgr> parts, Dictionary<Bgr, Bgr> edits, bool[]? keep)
    {
        (_parts, _edits, _keep) = (parts, edits, keep);
        _shown = [.. parts.Select(p => edits.GetValueOrDefault(p, p)).Distinct()];
    }

    /// <summary>The parts of a reduced raster (its colours where <paramref name="keep"/> is true), or null when the settings reduce nothing.</summary>
    public static ColourSnap? For(Raster reduced, ColourSettings settings, bool[] keep)
    {
        if (!settings.ReduceColours && settings.Mode != ColourMode.BlackWhite) return null;
        var parts = new HashSet<Bgr>();
        int c = reduced.Channels;
        for (int i = 0; i < keep.Length; i++)
            if (keep[i]) parts.Add(c == 1 ? new(reduced.Pixels[i], reduced.Pixels[i], reduced.Pixels[i]) : new(reduced.Pixels[i * c], reduced.Pixels[i * c + 1], reduced.Pixels[i * c + 2]));
        if (parts.Count == 0) return null;
        var edits = new Dictionary<Bgr, Bgr>();
        foreach (var edit in settings.Edits ?? []) edits[edit.From] = edit.To;
        return new([.. parts], edits, keep);
    }

    /// <summary>The parts of several pieces as one, or null when none has any.</summary>
    public static ColourSnap? Joined(IEnumerable<ColourSnap?> snaps)
    {
        var all = snaps.OfType<ColourSnap>().ToList();
        if (all.Count == 0) return null;
        var edits = new Dictionary<Bgr, Bgr>();
        foreach (var (from, to) in all.SelectMany(s => s._edits)) edits.TryAdd(from, to);
        return new([.. all.SelectMany(s => s._parts).Distinct()], edits, null);
    }

    /// <summary>The shown colour (a part as its edit makes it) nearest <paramref name="colour"/>.</summary>
    public Bgr Keep(Bgr colour) => ColourWork.Nearest(_shown, colour.B, colour.G, colour.R);

    /// <summary>Applies the edits through the parts to three-channel pixels laid out as the reduced raster.</summary>
    public void Recolour(byte[] pixels) => ColourWork.Recolour(pixels, _keep, _edits);
}
