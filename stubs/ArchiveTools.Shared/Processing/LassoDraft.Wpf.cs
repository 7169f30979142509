// Stand-in for ArchiveTools.Shared (the maker's library): a lasso selection being drawn, written from DiskScan's calls.
using System.Windows;

namespace ArchiveTools.Shared.Processing;

/// <summary>
/// A lasso in the making on one page, its points in the picture's 0–1 coordinates: drawn freehand while the button is
/// held, or point by point with clicks, and closed near its start.
/// </summary>
public sealed class LassoDraft(string page, SelectionOp? op, NormPoint start)
{
    private const double NearPx = 10;

    public string Page { get; } = page;
    /// <summary>Add or Subtract, from the modifiers at the first press; null replaces the selection.</summary>
    public SelectionOp? Op { get; } = op;
    public List<NormPoint> Points { get; } = [start];
    /// <summary>The button is down: moves add points.</summary>
    public bool Held { get; set; } = true;
    /// <summary>The pointer has once been well away from the first point.</summary>
    public bool LeftStart { get; set; }
    /// <summary>The pointer was last found near the first point.</summary>
    public bool Snapped { get; set; }

    /// <summary>The screen point is within 10 pixels of the first point, once the pointer has left it.</summary>
    public bool NearStart(Point at, Func<NormPoint, Point> screen) =>
        LeftStart && (screen(Points[0]) - at).Length <= NearPx;
}
