namespace DiskScan.Disks;

/// <summary>
/// <para>
/// <b>An empty glass kept for a scanner.</b>
/// </para>
/// </summary>
/// <param name="Path">Where the background's picture is kept.</param>
/// <param name="Name">The name it was kept under.</param>
/// <param name="Scanned">When the scanner scanned it.</param>
public sealed record GlassProfile(string Path, string Name, DateTime Scanned);
