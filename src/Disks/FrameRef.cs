using System.Text.Json.Serialization;

namespace DiskScan.Disks;

/// <summary>
/// A stable handle on a frame, identified by its scan and its index there rather
/// than its place in the panel's display.
/// </summary>
public sealed record FrameRef(string Scan, int Index)
{
    /// <summary>
    /// Scan and index together form the key, so two refs with equal values give the same key.
    /// </summary>
    [JsonIgnore] public string Key => $"{Scan}#{Index}";
}
