namespace DiskScan.Disks;

/// <summary>How pieces are stitched: laid where they sit, matched by what they show, or joined
/// with their places fixed (overlapping or edge to edge).</summary>
public enum StitchMode { Layered, Matched, Overlap, Abut }
