// Stand-in for ArchiveTools.Shared (the maker's library): replaying recorded strokes, written from DiskScan's calls.
using ArchiveTools.Shared.Processing.Imaging;

namespace ArchiveTools.Shared.Processing;

public static class RetouchPainting
{
    /// <summary>
    /// Paints the strokes (points and regions in 0..1 of the raster, three channels) onto the raster, and its alpha when given, as the
    /// retouch paints them live: pens and regions scaled from the dpi each was recorded at to the raster's. Rasterise is not used:
    /// DiskScan passes false, and the strokes are painted as pixels either way.
    /// </summary>
    public static void Paint(Raster work, IReadOnlyList<RetouchStroke> strokes, bool rasterise, ColourSnap? snap, byte[]? alpha)
    {
        int width = work.Width, height = work.Height, stride = width * 3;
        var before = new byte[work.Pixels.Length];
        var alphaBefore = alpha is null ? null : new byte[alpha.Length];
        foreach (var stroke in strokes)
        {
            double scale = work.Dpi / Math.Max(1, stroke.Dpi);
            if (stroke.Tool == RetouchTool.Fill)
            {
                if (stroke.Region is { Count: > 0 } region)
                    RegionCoverage.Lay(work.Pixels, stride, RegionCoverage.Of(region, width, height, scale), stroke.Colour, stroke.Opacity,
                        false, false, snap, stroke.Clearing || stroke.Shows ? alpha : null, stroke.Clearing);
                continue;
            }
            if (stroke.Points.Count == 0)
                continue;
            (double X, double Y)? offset = stroke.Source is { } source ? (source.X - stroke.Points[0].X, source.Y - stroke.Points[0].Y) : null;
            LiveStroke.Replay(stroke, [.. stroke.Points.Select(p => (p.X * width, p.Y * height))], offset, work.Dpi, stroke.Colour,
                work.Pixels, before, width, height, stride, false, false, _ => { }, (alpha!, alphaBefore!), snap,
                stroke.Region is { Count: > 0 } within ? RegionCoverage.Everywhere(within, width, height, scale) : null);
        }
    }
}
