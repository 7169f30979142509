using System.Text.Json.Serialization;
using ArchiveTools.Shared.Scanning;
using DiskScan.Disks;
namespace DiskScan.Processing;

/// <summary>What a project keeps in its working file: each picture's mark, what was found on the disks, the export format, the scan frames and the pictures on its list.</summary>
public sealed class Project
{
    public List<ScanArea>? ScanFrames { get; set; }

    /// <summary>The pictures on the project's list, unset until the list is first changed, before which the pictures already worked on stand for it.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public List<string>? Listed { get; set; }

    public Dictionary<string, PictureEntry> Pictures { get; set; } = new(StringComparer.OrdinalIgnoreCase);

    public DisksJob Disks { get; set; } = new();

    public ExportFormat Export { get; set; } = ExportFormat.Png;

    /// <summary>The pictures on the list, or those worked on where no list was kept yet.</summary>
    public IReadOnlyList<string> ListedPictures() => Listed ?? WorkedOn();

    /// <summary>Put pictures on the list, each once, after those already there.</summary>
    public void List(IEnumerable<string> pictures)
    {
        // The first change sets the list from the pictures worked on, so those stay on it rather
        // than the list starting empty.
        var list = Listed ??= WorkedOn();
        var seen = new HashSet<string>(list, StringComparer.OrdinalIgnoreCase);
        foreach (var picture in pictures)
            if (seen.Add(picture)) list.Add(picture);
    }

    /// <summary>Those of the pictures that are not on the list.</summary>
    public IReadOnlyList<string> NotListed(IEnumerable<string> pictures)
    {
        var listed = new HashSet<string>(ListedPictures(), StringComparer.OrdinalIgnoreCase);
        return pictures.Where(p => !listed.Contains(p)).ToList().AsReadOnly();
    }

    /// <summary>Take pictures off the list, returning how many lines went.</summary>
    public int Unlist(IEnumerable<string> pictures)
    {
        var list = Listed ??= WorkedOn();
        var removed = 0;
        foreach (var picture in pictures)
            removed += list.RemoveAll(p => string.Equals(p, picture, StringComparison.OrdinalIgnoreCase));
        return removed;
    }

    /// <summary>Every picture the project holds anything for, each once, in the order they are first met.</summary>
    List<string> WorkedOn()
    {
        var on = new List<string>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        void Add(string? picture)
        {
            if (!string.IsNullOrEmpty(picture) && seen.Add(picture)) on.Add(picture);
        }
        // A key names its scan after any '|' and before any '#' that follows it.
        static string Scan(string key)
        {
            // With no '|' IndexOf gives -1, so the whole key is taken.
            var rest = key.Substring(key.IndexOf('|') + 1);
            var hash = rest.LastIndexOf('#');
            // A '#' at the very start is kept, as cutting there would leave nothing.
            return hash <= 0 ? rest : rest.Substring(0, hash);
        }

        foreach (var key in Pictures.Keys) Add(key);
        foreach (var key in Disks.Scans.Keys) Add(key);
        foreach (var key in Disks.PictureStrokes.Keys) Add(key);
        foreach (var disk in Disks.Disks ?? new List<DiskEntry>())
            foreach (var frame in new[] { disk.Front, disk.Back, disk.Spine, disk.SleeveFront, disk.SleeveBack })
                Add(frame?.Scan);
        foreach (var key in Disks.Labels.Keys.Concat(Disks.Flaps.Keys).Concat(Disks.Strokes.Keys).Concat(Disks.Levels.Keys).Concat(Disks.Colours.Keys).Concat(Disks.Stitches.Keys))
            Add(Scan(key));
        // The found frames are read under the same lock the file is written under.
        lock (DiskFound.Gate)
            foreach (var key in Disks.Found?.Frames.Keys ?? Enumerable.Empty<string>())
                Add(key);
        return on;
    }

    public PictureMark? MarkOf(string picture) => Pictures.TryGetValue(picture, out var entry) ? entry.Mark : null;

    /// <summary>Set a picture's mark, dropping its entry when the mark is cleared.</summary>
    public void SetMark(string picture, PictureMark? mark)
    {
        if (mark is null)
        {
            Pictures.Remove(picture);
            return;
        }
        if (!Pictures.TryGetValue(picture, out var entry)) Pictures[picture] = entry = new PictureEntry();
        entry.Mark = mark;
    }

    /// <summary>Whether the project holds nothing a new one would not.</summary>
    [JsonIgnore]
    public bool IsEmpty => Pictures.Count == 0 && Disks.IsEmpty && ScanFrames is null && Export == ExportFormat.Png && Listed is not { Count: > 0 };
}
