// Stand-in for ArchiveTools.Shared (the maker's library): one press of the magic wand, written from DiskScan's calls.
using System.Windows;

namespace ArchiveTools.Shared.Processing;

/// <summary>
/// A magic-wand press: the pixels it searches (a copy), the seed pixel, and the threshold that follows the drag, with
/// the outline last found for it.
/// </summary>
public sealed class WandPress(string page, SelectionOp? op, Point start, double threshold, byte[] pixels, int width,
    int height, int stride, (int X, int Y) seed, bool antialias, bool diagonal)
{
    public string Page { get; } = page;
    public SelectionOp? Op { get; } = op;
    /// <summary>Where the press went down on screen.</summary>
    public Point Start { get; } = start;
    public double StartThreshold { get; } = threshold;
    /// <summary>The threshold now asked for.</summary>
    public double Threshold { get; set; } = threshold;
    public byte[] Pixels { get; } = pixels;
    public int Width { get; } = width;
    public int Height { get; } = height;
    public int Stride { get; } = stride;
    public (int X, int Y) Seed { get; } = seed;
    public bool Antialias { get; } = antialias;
    public bool Diagonal { get; } = diagonal;
    /// <summary>Similar colours anywhere on the part, not only those joined to the seed.</summary>
    public bool Anywhere { get; init; }
    /// <summary>The button has been let go.</summary>
    public bool Released { get; set; }
    /// <summary>A search is running.</summary>
    public bool Running { get; set; }
    /// <summary>The threshold of the last search done, and the rings it found in 0–1 coordinates.</summary>
    public (double, List<List<NormPoint>>)? Found { get; set; }
}
