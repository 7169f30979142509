namespace DiskScan.Disks;

/// <summary>How pieces are stitched: laid where they sit, matched by what they show from
/// where they are placed or afresh, or with places fixed, overlapping or edge to edge.</summary>
public enum StitchMode { Layered, Placed, Matched, Overlap, Abut }
