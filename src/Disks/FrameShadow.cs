using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;

namespace DiskScan.Disks;

/// <summary>
/// Frames dragged out of the view: their outlines go along under the mouse, over the whole
/// page, until they are let go.
/// </summary>
public static class FrameShadow
{
    /// <summary>
    /// Drags <paramref name="data"/> out of <paramref name="view"/>, its <paramref name="outlines"/>
    /// (in the view's own coordinates) following the mouse over <paramref name="page"/>.
    /// </summary>
    /// <returns>What the drop did; None when nothing took it.</returns>
    public static DragDropEffects Carry(UIElement page, UIElement view, IEnumerable<IEnumerable<Point>> outlines,
        DataObject data, DragDropEffects allowed)
    {
        var start = Mouse.GetPosition(page);
        var shadow = new Shadow(page, outlines.Select(o => o.Select(p => view.TranslatePoint(p, page)).ToList()).ToList());
        var layer = AdornerLayer.GetAdornerLayer(page);
        layer?.Add(shadow);
        // While dragging, WPF raises no mouse moves; the source's feedback comes with each one.
        void Follow(object sender, GiveFeedbackEventArgs e)
        {
            if (GetCursorPos(out var at)) shadow.Move(page.PointFromScreen(new Point(at.X, at.Y)) - start);
        }
        view.GiveFeedback += Follow;
        try
        {
            return DragDrop.DoDragDrop(view, data, allowed);
        }
        finally
        {
            view.GiveFeedback -= Follow;
            layer?.Remove(shadow);
        }
    }

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool GetCursorPos(out ScreenPoint point);

    private struct ScreenPoint
    {
        public int X, Y;
    }

    /// <summary>The outlines drawn over the page, moved by how far the mouse has gone.</summary>
    private sealed class Shadow : Adorner
    {
        private readonly List<List<Point>> _outlines;
        private static readonly Pen Line = Frozen(new Pen(new SolidColorBrush(Color.FromArgb(220, 0, 120, 215)), 2));
        private static readonly Brush Fill = Frozen(new SolidColorBrush(Color.FromArgb(48, 0, 120, 215)));
        private Vector _moved;

        // Not hit, so the drop goes to what lies under it.
        public Shadow(UIElement page, List<List<Point>> outlines) : base(page)
        {
            _outlines = outlines;
            IsHitTestVisible = false;
        }

        public void Move(Vector by)
        {
            _moved = by;
            InvalidateVisual();
        }

        protected override void OnRender(DrawingContext drawing)
        {
            drawing.PushTransform(new TranslateTransform(_moved.X, _moved.Y));
            foreach (var outline in _outlines.Where(o => o.Count > 1))
            {
                var geometry = new StreamGeometry();
                using (var figure = geometry.Open())
                {
                    figure.BeginFigure(outline[0], true, true);
                    figure.PolyLineTo(outline.Skip(1).ToList(), true, true);
                }
                drawing.DrawGeometry(Fill, Line, geometry);
            }
            drawing.Pop();
        }

        private static T Frozen<T>(T freezable) where T : Freezable
        {
            freezable.Freeze();
            return freezable;
        }
    }
}
