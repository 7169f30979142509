namespace DiskScan.Disks;

/// <summary>
/// Represents a point in 2D space with X and Y coordinates.
/// </summary>
/// <param name="X">The X coordinate of the point.</param>
/// <param name="Y">The Y coordinate of the point.</param>
public sealed record MmPoint(double X, double Y);
