namespace DiskScan.Disks;

public static partial class DiskStitch
{
    // What a piece of a join was scanned as.
    public const string Front = "front";
    public const string Spine = "spine";
    public const string Back = "back";
    public const string SleeveFront = "sleeve front";
    public const string SleeveBack = "sleeve back";
    public const string FlapPrefix = "sleeve flap:";
    public const string PartPrefix = "part:";
    public const string PicturePrefix = "picture:";

    /// <summary>The prefix for a disk that has no front yet, keyed by its id.</summary>
    public const string NewPrefix = "new:";


    /// <summary>The design a scan belongs to, whether it is still whole or already taken apart.</summary>
    public static FrameRef? FrameOf(string source) => source.StartsWith(PartPrefix, StringComparison.Ordinal)
        ? DisksJob.Parse(source[PartPrefix.Length..])
        : null;

    /// <summary>Every design a join keeps, once each.</summary>
    public static IEnumerable<FrameRef> Frames(StitchJoin join)
        => join.Pieces.Select(p => FrameOf(p.Source)).OfType<FrameRef>();

    /// <summary>One saved joining for a design. A label and a sleeve printed on the same paper
    /// carry their own pieces, so a design can hold a joining of each.</summary>
    public static string Key(bool sleeve, FrameRef front) => (sleeve ? "sleeve" : "label") + "|" + front.Key;

    public static string Key(bool sleeve, DiskEntry entry)
    {
        // A disk that already has a front, or that has no id to key by, is always kept under its
        // front's key.
        if (entry.HasFront || entry.Id is null)
            return Key(sleeve, entry.Front);
        // A disk with no front yet has its joining kept under its id instead.
        return (sleeve ? "sleeve" : "label") + "|" + NewPrefix + entry.Id;
    }
}
