namespace DiskScan.Disks;

/// <summary>
/// One disk found in a scan: where it is on the picture, its size, how it is turned,
/// its corners, its kind and its count of turns.
/// </summary>
public sealed record FoundDisk(double CentreX, double CentreY, double Width, double Height, double Angle, DiskKind Kind)
{
    /// <summary>
    /// Corners and Turns are set only by object initialisers; a record built without them leaves
    /// Corners null and Turns zero.
    /// </summary>
    public IReadOnlyList<MmPoint> Corners { get; init; }
    public int Turns { get; init; }
}
