// Stand-in for ArchiveTools.Shared (the maker's library): the pen's round outline under the pointer, written from DiskScan's calls.
using System.Windows;
using System.Windows.Media;

namespace ArchiveTools.Shared.Processing;

/// <summary>Draws what the pointer shows over a picture.</summary>
public static class MagnifierCapture
{
    /// <summary>
    /// The pen's outline at <paramref name="at"/>: a dark ring just outside the diameter and a light one just inside, so it
    /// shows on any picture; under 4 pixels across, a small cross instead.
    /// </summary>
    public static void DrawPen(DrawingContext dc, Point at, double diameter, Pen dark, Pen light)
    {
        if (diameter < 4)
        {
            foreach (var pen in new[] { dark, light })
            {
                dc.DrawLine(pen, new Point(at.X - 4, at.Y), new Point(at.X + 4, at.Y));
                dc.DrawLine(pen, new Point(at.X, at.Y - 4), new Point(at.X, at.Y + 4));
            }
            return;
        }
        dc.DrawEllipse(null, dark, at, (diameter + 1) / 2, (diameter + 1) / 2);
        dc.DrawEllipse(null, light, at, (diameter - 1) / 2, (diameter - 1) / 2);
    }
}
