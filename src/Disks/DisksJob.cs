using ArchiveTools.Shared.Processing;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DiskScan.Disks;

/// <summary>
/// The sidecar document for one job: the disks found on its picture scans, their
/// labels, flaps, retouch strokes, levels, colours, palettes and stitch joins, keyed
/// by frame ("scan#n").
/// </summary>
public sealed class DisksJob
{
    public Dictionary<string, PictureDisks> Scans { get; set; } = new(System.StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, DiskFrame> Labels { get; set; } = [];
    public Dictionary<string, List<List<MmPoint>>> Flaps { get; set; } = [];

    public Dictionary<string, List<RetouchStroke>> Strokes { get; set; } = [];

    public Dictionary<string, List<RetouchStroke>> PictureStrokes { get; set; } = new(System.StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, PictureLevels> Levels { get; set; } = [];
    public Dictionary<string, ColourSettings> Colours { get; set; } = [];
    public List<NamedPalette> Palettes { get; set; } = [];
    public Dictionary<string, StitchJoin> Stitches { get; set; } = [];
    public const string LabelStrokesPrefix = "label|";

    public List<DiskEntry> Disks { get; set; }

    /// <summary>Set once the frames' own stroke lists have been copied under their
    /// label keys.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public bool? LabelStrokesOwn { get; set; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Dictionary<string, PictureLevels> LabelAndSleeveLevels
    {
        // An empty dictionary reads as null, so WhenWritingNull leaves the property out of the
        // file. Reading null back restores an empty dictionary.
        get => OneLevels.Count == 0 ? null : OneLevels;
        set => OneLevels = value ?? [];
    }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Dictionary<string, ColourSettings> LabelAndSleeveColours
    {
        get => OneColours.Count == 0 ? null : OneColours;
        set => OneColours = value ?? [];
    }

    [JsonIgnore]
    public bool LooksShared { get; set; }

    private const int LooksVersion = 1;

    /// <summary>Written only when the looks are shared and there is something to share.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? Looks
    {
        // Stitch looks count too. The version is written only when LooksShared holds and some look
        // exists.
        get => LooksShared && (Levels.Count > 0 || Colours.Count > 0
            || OneLevels.Count > 0 || OneColours.Count > 0
            || Stitches.Values.Any(s => s.Levels != null || s.Colours != null))
            ? LooksVersion : null;
        // A missing or null value compares false, so LooksShared stays false.
        set => LooksShared = value >= 1;
    }

    [JsonIgnore]
    public Dictionary<string, PictureLevels> OneLevels { get; set; } = [];

    [JsonIgnore]
    public Dictionary<string, ColourSettings> OneColours { get; set; } = [];
    public RetouchSettings Retouch { get; set; } = new();

    /// <summary>Copies each disk frame's stroke list under its label key, where that
    /// key has none yet.</summary>
    public void OwnLabelStrokes()
    {
        if (LabelStrokesOwn == true)
            return;
        // Front is counted only when HasFront is set. Back and front can share a key, and the set
        // keeps each one once.
        foreach (var frameKey in (Disks ?? []).SelectMany(d => new[] { d.HasFront ? d.Front : null, d.Back })
            .OfType<FrameRef>().Select(f => f.Key).ToHashSet())
        {
            // Existing label keys are never overwritten. Empty stroke lists are not copied.
            if (Strokes.TryGetValue(frameKey, out var strokes) && strokes.Count > 0
                && !Strokes.ContainsKey(LabelStrokesPrefix + frameKey))
            {
                // The list is copied, so later edits under either key do not show under the other.
                Strokes[LabelStrokesPrefix + frameKey] = [.. strokes];
                // The flag is set only when something was copied. A job with nothing to copy
                // checks again on the next call.
                LabelStrokesOwn = true;
            }
        }
    }
    internal static FrameRef StrokesFrame(string key) =>
        Parse(key.StartsWith(LabelStrokesPrefix, System.StringComparison.Ordinal)
            ? key[LabelStrokesPrefix.Length..] : key);
    private static string StrokesMoved(string key,
        System.Func<FrameRef, FrameRef> moved)
    {
        // The "label|" prefix survives renumbering: "label|s#3" becomes "label|s#2".
        var prefix = key.StartsWith(LabelStrokesPrefix,
            System.StringComparison.Ordinal) ? LabelStrokesPrefix : "";
        var frame = moved(StrokesFrame(key));
        return frame == null ? null : prefix + frame.Key;
    }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public FoundOnScans Found { get; set; }

    [JsonIgnore]
    public bool IsEmpty => Scans.Values.All(s => s.Frames == null && s.ScannerId.Length == 0)
        && this.Disks == null && Labels.Count == 0 && Flaps.Count == 0
        && Strokes.Count == 0 && PictureStrokes.Count == 0
        && Levels.Count == 0 && Colours.Count == 0 && Palettes.Count == 0
        && Stitches.Count == 0 && OneLevels.Count == 0 && OneColours.Count == 0
        && (Found?.IsEmpty ?? true);

    /// <summary>A frame was removed from a scan: everything keyed on it goes, and the
    /// later frames of that scan slide down by one.</summary>
    public void FrameRemoved(string scan, int index)
    {
        // Only frames of the named scan, in any case, move. The removed index is dropped and later
        // ones shift down: removing #2 turns "s#3" into "s#2", while "s#1" stays.
        FrameRef Moved(FrameRef r) => r == null || !string.Equals(r.Scan, scan, System.StringComparison.OrdinalIgnoreCase) ? r
            : r.Index == index ? null : r.Index > index ? r with { Index = r.Index - 1 } : r;
        Labels = Labels.Select(l => (f: Moved(Parse(l.Key)), l.Value)).Where(l => l.f != null)
            .ToDictionary(l => l.f.Key, l => l.Value);
        Flaps = Flaps.Select(f => (fr: Moved(Parse(f.Key)), f.Value)).Where(f => f.fr != null)
            .ToDictionary(f => f.fr.Key, f => f.Value);
        Strokes = Strokes.Select(s => (k: StrokesMoved(s.Key, Moved), s.Value)).Where(s => s.k != null)
            .ToDictionary(s => s.k, s => s.Value);
        Levels = Levels.Select(l => (f: Moved(Parse(l.Key)), l.Value)).Where(l => l.f != null)
            .ToDictionary(l => l.f.Key, l => l.Value);
        Colours = Colours.Select(c => (f: Moved(Parse(c.Key)), c.Value)).Where(c => c.f != null)
            .ToDictionary(c => c.f.Key, c => c.Value);
        // The key is renamed and the join is copied with its part sources moved. A join whose key
        // frame went is dropped together with its pieces.
        Stitches = Stitches.Select(s => (k: StitchKey(s.Key, Moved), s.Value))
            .Where(s => s.k != null).ToDictionary(s => s.k, s => StitchMoved(s.Value, Moved));
        OneLevels = LooksFollowing(OneLevels, Moved);
        OneColours = LooksFollowing(OneColours, Moved);
        // With no disk list there is nothing more to renumber. Every keyed dictionary above has
        // already been updated.
        if (Disks == null) return;
        // A stitched disk is rebuilt from its remaining pieces, and this changes the join in
        // place. An entry that maps to null is removed by OfType.
        this.Disks = Disks.Select(d => d.Stitch is { } join ? StitchEntry(join, Moved) : d.Mapped(Moved))
            .OfType<DiskEntry>().ToList();
    }

    public void ScanRemoved(string scan)
    {
        bool OfScan(string key) => Parse(key) is FrameRef r
            && string.Equals(r.Scan, scan, System.StringComparison.OrdinalIgnoreCase);
        FrameRef Moved(FrameRef r) => r == null
            || !string.Equals(r.Scan, scan, System.StringComparison.OrdinalIgnoreCase) ? r : null;
        // Scans and PictureStrokes compare keys ignoring case, so the removal matches any casing.
        // The frame-keyed dictionaries below also match the scan name ignoring case.
        Scans.Remove(scan);
        Labels = Labels.Where(l => !OfScan(l.Key)).ToDictionary(l => l.Key, l => l.Value);
        Flaps = Flaps.Where(f => !OfScan(f.Key)).ToDictionary(f => f.Key, f => f.Value);
        // Label-prefixed stroke keys are parsed past their prefix, so "label|" keys of this scan
        // go as well.
        Strokes = Strokes.Where(s => StrokesMoved(s.Key, Moved) != null)
            .ToDictionary(s => s.Key, s => s.Value);
        Levels = Levels.Where(l => !OfScan(l.Key)).ToDictionary(l => l.Key, l => l.Value);
        Colours = Colours.Where(c => !OfScan(c.Key)).ToDictionary(c => c.Key, c => c.Value);
        PictureStrokes.Remove(scan);
        Stitches = Stitches.Select(s => (k: StitchKey(s.Key, Moved), j: StitchMoved(s.Value, Moved)))
            .Where(s => s.k != null).ToDictionary(s => s.k, s => s.j);
        // The stitch moves above only touch "part:" sources. Pieces and sections taken straight
        // from this picture are stripped here.
        foreach (var join in Stitches.Values)
        {
            join.Pieces.RemoveAll(p => PieceOn(p.Source));
            join.Sections?.RemoveAll(s => SectionOn(s.Source));
        }
        OneLevels = LooksFollowing(OneLevels, Moved);
        OneColours = LooksFollowing(OneColours, Moved);

        bool PieceOn(string source) => string.Equals(source, DiskStitch.PicturePrefix + scan,
            System.StringComparison.OrdinalIgnoreCase);

        bool SectionOn(string source) => string.Equals(source, DiskStitch.PicturePrefix + scan,
            System.StringComparison.OrdinalIgnoreCase);

        if (Disks == null) return;
        Disks = Disks.Select(d => d.Stitch is { } join ? StitchEntry(join, Moved) : d.Mapped(Moved))
            .OfType<DiskEntry>().ToList();
    }

    /// <summary>Per-stitch looks follow their stitch key; gone where the key is.</summary>
    private static Dictionary<string, T> LooksFollowing<T>(Dictionary<string, T> looks,
        System.Func<FrameRef, FrameRef> moved) =>
        looks.Select(l => (k: StitchKey(l.Key, moved), l.Value)).Where(l => l.k != null)
            .ToDictionary(l => l.k, l => l.Value);

    /// <summary>A stitch key ends in its part's frame: renamed where that frame moved,
    /// gone where it was removed. A "new:" key is kept as it is.</summary>
    private static string StitchKey(string key, System.Func<FrameRef, FrameRef> moved)
    {
        var pipe = key.IndexOf('|');
        // "new:" parts name no frame yet, so no frame removal can touch them.
        if (pipe > 0 && key[(pipe + 1)..].StartsWith(DiskStitch.NewPrefix,
            System.StringComparison.Ordinal))
            return key;
        // A key with no '|' after its first character, or whose tail is not a frame, maps to null
        // and is dropped by callers.
        var part = pipe > 0 ? moved(Parse(key[(pipe + 1)..])) : null;
        return part == null ? null : key[..(pipe + 1)] + part.Key;
    }

    /// <summary>A copy of the join whose "part:" pieces and sections follow their
    /// frames; those whose frame was removed are dropped.</summary>
    private static StitchJoin StitchMoved(StitchJoin join, System.Func<FrameRef, FrameRef> moved)
    {
        string Source(string source)
        {
            if (!source.StartsWith(DiskStitch.PartPrefix, System.StringComparison.Ordinal))
                return source;
            var frame = moved(Parse(source[DiskStitch.PartPrefix.Length..]));
            return frame == null ? null : DiskStitch.PartPrefix + frame.Key;
        }
        // The join is copied before its sources are rewritten, so the dictionary's original join
        // is left as it was.
        var copy = join.Copy();
        copy.Pieces = copy.Pieces.Where(p => Source(p.Source) != null)
            .Select(p => { p.Source = Source(p.Source); return p; }).ToList();
        copy.Sections = copy.Sections?.Where(s => Source(s.Source) != null)
            .Select(s => { s.Source = Source(s.Source); return s; }).ToList();
        return copy;
    }

    /// <summary>A stitched disk after its frames moved: pieces whose frame is gone are
    /// dropped, and with them the join's mode, strokes and looks; no frames left, no
    /// disk.</summary>
    private static DiskEntry StitchEntry(StitchJoin stitch, System.Func<FrameRef, FrameRef> moved)
    {
        int was = stitch.Pieces.Count;
        // Pieces are removed before the remaining sources are rewritten. Otherwise moved(...)
        // could return null for a dropped frame, and .Key would throw.
        stitch.Pieces.RemoveAll(p => moved(DiskStitch.FrameOf(p.Source)) == null);
        foreach (var p in stitch.Pieces)
            p.Source = DiskStitch.PartPrefix + moved(DiskStitch.FrameOf(p.Source)).Key;
        // Once a piece is lost, the join's mode, strokes and looks were made for a different set
        // of pieces, so they are cleared rather than kept.
        if (stitch.Pieces.Count < was)
        {
            stitch.Mode = null; stitch.Strokes.Clear();
            stitch.Levels = null; stitch.Colours = null;
        }
        var first = DiskStitch.Frames(stitch).FirstOrDefault();
        return first == null ? null : new DiskEntry { Front = first, Stitch = stitch };
    }

    /// <summary>Keys are frames ("scan#n").</summary>
    internal static FrameRef Parse(string key)
    {
        // Splits at the last '#', so a scan name may itself contain '#': "a#b#3" gives scan "a#b",
        // index 3. A key starting with '#', or with a non-numeric tail, is not a frame and yields
        // null.
        int hash = key.LastIndexOf('#');
        return hash > 0 && int.TryParse(key[(hash + 1)..], out int n)
            ? new FrameRef(key[..hash], n) : null;
    }
}
