using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using ArchiveTools.Shared.Infrastructure;
using ArchiveTools.Shared.Scanning;

namespace DiskScan.Disks;

/// <summary>One found thing, and the stamp it was found on. <c>On</c> holds that stamp;
/// a find is only taken again while the stamp still matches.</summary>
public sealed class Found<T>
{
    public string On { get; set; } = "";
    public T Value { get; set; } = default!;
}

/// <summary>The frames of one line, and whether they lie against the glass.</summary>
public sealed class FoundFrames
{
    public List<DiskFrame> Frames { get; set; } = [];
    public bool AgainstGlass { get; set; }
}

/// <summary>One label: its frame, and the turns its text was read with.</summary>
public sealed class FoundLabel
{
    public DiskFrame Frame { get; set; } = null!;

    /// <summary>The turns the text read of it.</summary>
    public int? TextTurns { get; set; }
}

/// <summary>Everything a job's finders have found on its scans, kept on the job
/// instead of found again at every turn.</summary>
public sealed class FoundOnScans
{
    /// <summary>The frames of each line, by its picture names.</summary>
    public Dictionary<string, Found<FoundFrames>> Frames { get; set; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Each side's label, by that side's file.</summary>
    public Dictionary<string, Found<FoundLabel>> Labels { get; set; } = [];

    /// <summary>The cut edges found in each flap.</summary>
    public Dictionary<string, Found<List<List<MmPoint>>>> Flaps { get; set; } = [];

    /// <summary>The pieces the seams are rebuilt from on each sheet, by that sheet's file.</summary>
    public Dictionary<string, Found<List<StitchPiece>>> Stitches { get; set; } = [];

    /// <summary>Whether it holds nothing.</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public bool IsEmpty => Frames.Count == 0 && Labels.Count == 0 && Flaps.Count == 0 && Stitches.Count == 0;
}

/// <summary>Keeping the finders' answers on the job, so they are taken again
/// instead of found again.</summary>
public static class DiskFound
{
    /// <summary>The lock around the job's finds.</summary>
    public static readonly object Gate = new();

    /// <summary>Takes the kept find when its stamp still matches; otherwise finds it and keeps it.</summary>
    internal static T Kept<T>(DisksJob job, Func<FoundOnScans, Dictionary<string, Found<T>>> of, string key, string on, Func<T> find)
    {
        // Two callers that miss at once may both run the finder; the later Keep overwrites the
        // earlier, and both return their own value.
        if (TryKept(job, of, key, on, out var hit)) return hit;

        var value = find();
        Keep(job, of, key, on, value);

        return value;
    }

    internal static bool TryKept<T>(DisksJob job, Func<FoundOnScans, Dictionary<string, Found<T>>> of, string key, string on, out T value)
    {
        value = default!;
        if (job == null || key == null) return false;

        lock (Gate)
        {
            var found = job.Found;
            // A stamp that differs in any way, even an empty one against a real one, counts as a
            // miss and the finder runs again.
            if (found == null || !of(found).TryGetValue(key, out var hit) || hit.On != on) return false;

            // Hands back a serialized round-trip copy, so a caller that changes what it got never
            // changes the kept find under the lock.
            value = Copy(hit.Value);
            return true;
        }
    }

    internal static void Keep<T>(DisksJob job, Func<FoundOnScans, Dictionary<string, Found<T>>> of, string key, string on, T value)
    {
        if (job == null || key == null) return;

        // Copied before the lock is taken, so serializing a large value never holds up other
        // readers; the caller may go on changing its own value afterwards.
        var copy = Copy(value);
        lock (Gate)
        {
            of(job.Found ??= new())[key] = new() { On = on, Value = copy };
        }
    }

    internal static List<string> Keys<T>(DisksJob job, Func<FoundOnScans, Dictionary<string, Found<T>>> of)
    {
        lock (Gate)
        {
            return job.Found == null ? [] : of(job.Found).Keys.ToList();
        }
    }

    /// <summary>Taking a line's frames away.</summary>
    internal static void Forget(DisksJob job, string picture)
    {
        lock (Gate)
        {
            var found = job.Found;
            if (found == null) return;

            found.Frames.Remove(picture);
            // Dropping an emptied store back to null keeps a job with no finds looking the same as
            // one that never had any.
            if (found.IsEmpty) job.Found = null;
        }
    }

    /// <summary>Name, write time and length of a file.</summary>
    internal static string Stamp(string? path)
    {
        if (path == null) return "-";

        var info = new FileInfo(path);
        // A missing file stamps as its bare name, so it never matches the stamp taken once the
        // file exists; a null path stamps as "-".
        return info.Exists ? $"{info.Name}@{info.LastWriteTimeUtc.Ticks}:{info.Length}" : info.Name;
    }

    /// <summary>The stamp of one part: the version, both files, the area and the frame.</summary>
    internal static string PartOn(string? path, string? glass, ScanArea area, DiskFrame frame, int version)
        => $"{version}|{Stamp(path)}|{Stamp(glass)}|{area}|{Json(frame)}";

    internal static string Hashed(string on)
        => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(on))).ToLowerInvariant();

    internal static string Json<T>(T value) => JsonSerializer.Serialize(value, Compact);

    /// <summary>
    /// Built from the settings' options so stamps and copies serialize members the same way, only
    /// without indentation.
    /// </summary>
    private static readonly JsonSerializerOptions Compact = new(SettingsStore.Options) { WriteIndented = false };

    private static T Copy<T>(T value) => value == null
        ? default!
        : JsonSerializer.Deserialize<T>(JsonSerializer.Serialize(value, Compact), Compact)!;
}
