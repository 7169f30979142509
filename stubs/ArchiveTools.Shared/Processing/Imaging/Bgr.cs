// Stand-in for ArchiveTools.Shared (the maker's library): the colour value, written from DiskScan's calls.
using System.Text.Json.Serialization;

namespace ArchiveTools.Shared.Processing.Imaging;

/// <summary>An 8-bit colour in blue, green, red order, as the pixel buffers hold it.</summary>
public readonly record struct Bgr(byte B, byte G, byte R)
{
    public static Bgr Black => default;

    /// <summary>The grey the colour looks, 0..255 (Rec. 601 weights).</summary>
    [JsonIgnore] public int Gray => (B * 114 + G * 587 + R * 299 + 500) / 1000;
}
