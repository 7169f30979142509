namespace DiskScan.Disks;

/// <summary>The disks found in one image, and whether it scans face-in-glass.</summary>
public sealed record FoundDisks(IReadOnlyList<FoundDisk> Disks, bool AgainstGlass);
