// Stand-in for ArchiveTools.Shared (the maker's library): a rectangle or ellipse selection being drawn or reshaped by its grips, written from DiskScan's calls.
using System.Windows;
using System.Windows.Input;

namespace ArchiveTools.Shared.Processing;

/// <summary>What part of a rectangle is held: nothing, the inside (to move it), an edge or a corner.</summary>
public enum RectangleGrip
{
    None,
    Move,
    Left,
    Top,
    Right,
    Bottom,
    TopLeft,
    TopRight,
    BottomLeft,
    BottomRight,
}

/// <summary>
/// A rectangle or ellipse selection in the making, in the 0–1 coordinates of the box the picture is shown in. It is
/// drawn by a drag (Shift makes it square, Alt draws it from its centre), then stays live, to be moved by its inside or
/// reshaped by its edges and corners (Shift keeps a corner's proportions), until kept or given up.
/// </summary>
public sealed class RectangleDraft
{
    private const double GripPx = 8, ClickPx = 3;

    private NormPoint _start, _pressAt;
    private Point _pressScreen;
    private bool _moved, _keepShape;
    private (double L, double T, double R, double B) _taken;
    private double _l, _t, _r, _b;

    private RectangleDraft(string page, SelectionOp? op, bool ellipse) => (Page, Op, Ellipse) = (page, op, ellipse);

    public string Page { get; }
    /// <summary>Add (Shift) or Subtract (Ctrl) at the press that began it; null replaces the selection.</summary>
    public SelectionOp? Op { get; }
    public bool Ellipse { get; }
    /// <summary>It has been drawn with a size, and can be moved and reshaped.</summary>
    public bool Live { get; private set; }
    /// <summary>It is being drawn by the first drag.</summary>
    public bool Drawing { get; private set; }
    /// <summary>The grip held by the button, or None.</summary>
    public RectangleGrip Held { get; private set; }
    /// <summary>The grip under the pointer, as the caller last found it.</summary>
    public RectangleGrip Over { get; set; }
    /// <summary>Where its shape is in the selection it was put into; −1 before it is put.</summary>
    public int ShapeIndex { get; private set; } = -1;
    /// <summary>The selection before it was first put, to go back to when it is given up.</summary>
    public List<SelectionShape>? Before { get; private set; }

    /// <summary>Begins drawing at <paramref name="at"/>; the modifiers decide the operation as for the lasso.</summary>
    public static RectangleDraft Begin(string page, NormPoint at, Point screen, ModifierKeys modifiers, bool ellipse) =>
        new(page, modifiers.HasFlag(ModifierKeys.Shift) ? SelectionOp.Add
            : modifiers.HasFlag(ModifierKeys.Control) ? SelectionOp.Subtract : null, ellipse)
        {
            _start = at, _pressAt = at, _pressScreen = screen, Drawing = true,
            _l = at.X, _r = at.X, _t = at.Y, _b = at.Y,
        };

    /// <summary>The grip at a screen point: a handle, the inside, or None.</summary>
    public RectangleGrip GripAt(Point at, Func<NormPoint, Point> screen)
    {
        foreach (var (grip, handle) in Handles(screen))
            if (handle.Contains(at)) return grip;
        return OnScreen(screen).Contains(at) ? RectangleGrip.Move : RectangleGrip.None;
    }

    /// <summary>Takes hold of a grip; Shift on a corner keeps the proportions while it is dragged.</summary>
    public void Take(RectangleGrip grip, NormPoint at, Point screen, ModifierKeys modifiers)
    {
        Held = grip;
        _pressAt = at;
        _pressScreen = screen;
        _moved = false;
        _taken = (_l, _t, _r, _b);
        _keepShape = modifiers.HasFlag(ModifierKeys.Shift);
    }

    /// <summary>Follows the pointer while drawing or holding a grip; <paramref name="shown"/> is the shown box's size on screen.</summary>
    public void Drag(NormPoint at, ModifierKeys modifiers, Size shown)
    {
        double w = Math.Max(1e-9, shown.Width), h = Math.Max(1e-9, shown.Height);
        double px = (at.X - _pressAt.X) * w, py = (at.Y - _pressAt.Y) * h;
        _moved |= px * px + py * py > ClickPx * ClickPx;
        if (Drawing)
        {
            double dx = at.X - _start.X, dy = at.Y - _start.Y;
            if (modifiers.HasFlag(ModifierKeys.Shift))
            {
                var side = Math.Max(Math.Abs(dx) * w, Math.Abs(dy) * h);
                (dx, dy) = (Math.CopySign(side / w, dx), Math.CopySign(side / h, dy));
            }
            var centred = modifiers.HasFlag(ModifierKeys.Alt);
            (_l, _r) = Ordered(centred ? _start.X - dx : _start.X, _start.X + dx);
            (_t, _b) = Ordered(centred ? _start.Y - dy : _start.Y, _start.Y + dy);
            Live = (_r - _l) * w >= 2 && (_b - _t) * h >= 2;
            return;
        }
        double mx = at.X - _pressAt.X, my = at.Y - _pressAt.Y;
        var (l, t, r, b) = _taken;
        if (Held == RectangleGrip.Move)
        {
            if (modifiers.HasFlag(ModifierKeys.Shift))
                if (Math.Abs(mx * w) > Math.Abs(my * h)) my = 0; else mx = 0;
            (_l, _t, _r, _b) = (l + mx, t + my, r + mx, b + my);
        }
        else if (Held != RectangleGrip.None)
        {
            bool left = Held is RectangleGrip.Left or RectangleGrip.TopLeft or RectangleGrip.BottomLeft,
                right = Held is RectangleGrip.Right or RectangleGrip.TopRight or RectangleGrip.BottomRight,
                top = Held is RectangleGrip.Top or RectangleGrip.TopLeft or RectangleGrip.TopRight,
                bottom = Held is RectangleGrip.Bottom or RectangleGrip.BottomLeft or RectangleGrip.BottomRight;
            if (left) l += mx;
            if (right) r += mx;
            if (top) t += my;
            if (bottom) b += my;
            if ((left || right) && (top || bottom) && (_keepShape || modifiers.HasFlag(ModifierKeys.Shift)))
            {
                // The corner keeps the taken proportions, sized by the larger of its two moves.
                var (tl, tt, tr, tb) = _taken;
                var scale = Math.Max(Math.Abs(r - l) / Math.Max(1e-9, tr - tl), Math.Abs(b - t) / Math.Max(1e-9, tb - tt));
                double nw = (tr - tl) * scale, nh = (tb - tt) * scale;
                if (left) l = r - nw; else r = l + nw;
                if (top) t = b - nh; else b = t + nh;
            }
            (_l, _r) = Ordered(l, r);
            (_t, _b) = Ordered(t, b);
        }
    }

    /// <summary>Lets go of the button; true when the press was a click, the pointer not moved from where it went down.</summary>
    public bool Release(Point at)
    {
        var click = !_moved && (at - _pressScreen).Length <= ClickPx;
        Drawing = false;
        Held = RectangleGrip.None;
        return click;
    }

    /// <summary>Its outline as a closed ring: the four corners, or 72 points round the ellipse.</summary>
    public IEnumerable<NormPoint> Ring()
    {
        if (!Ellipse)
            return [new(_l, _t), new(_r, _t), new(_r, _b), new(_l, _b)];
        double cx = (_l + _r) / 2, cy = (_t + _b) / 2, rx = (_r - _l) / 2, ry = (_b - _t) / 2;
        return Enumerable.Range(0, 72).Select(i => new NormPoint(cx + rx * Math.Cos(i * Math.PI / 36), cy + ry * Math.Sin(i * Math.PI / 36)));
    }

    /// <summary>
    /// The selection with its shape put in: the first time after what <paramref name="were"/> holds (or in place of it,
    /// with no operation), then in its own place. Null when it would take away from an empty selection.
    /// </summary>
    public List<SelectionShape>? Put(List<SelectionShape>? were, SelectionShape shape)
    {
        if (ShapeIndex >= 0 && were is not null && ShapeIndex < were.Count)
        {
            List<SelectionShape> changed = [.. were];
            changed[ShapeIndex] = shape;
            return changed;
        }
        if (Op == SelectionOp.Subtract && were is not { Count: > 0 })
            return null;
        Before = were;
        List<SelectionShape> put = Op is null ? [shape] : [.. were ?? [], shape];
        ShapeIndex = put.Count - 1;
        return put;
    }

    /// <summary>Its box on screen.</summary>
    public Rect OnScreen(Func<NormPoint, Point> screen) => new(screen(new(_l, _t)), screen(new(_r, _b)));

    /// <summary>The eight handles on screen, at its corners and the middles of its edges.</summary>
    public IEnumerable<(RectangleGrip Grip, Rect Handle)> Handles(Func<NormPoint, Point> screen)
    {
        var box = OnScreen(screen);
        double cx = (box.Left + box.Right) / 2, cy = (box.Top + box.Bottom) / 2;
        (RectangleGrip, Rect) At(RectangleGrip grip, double x, double y) => (grip, new Rect(x - GripPx / 2, y - GripPx / 2, GripPx, GripPx));
        yield return At(RectangleGrip.TopLeft, box.Left, box.Top);
        yield return At(RectangleGrip.TopRight, box.Right, box.Top);
        yield return At(RectangleGrip.BottomLeft, box.Left, box.Bottom);
        yield return At(RectangleGrip.BottomRight, box.Right, box.Bottom);
        yield return At(RectangleGrip.Left, box.Left, cy);
        yield return At(RectangleGrip.Right, box.Right, cy);
        yield return At(RectangleGrip.Top, cx, box.Top);
        yield return At(RectangleGrip.Bottom, cx, box.Bottom);
    }

    /// <summary>The pointer's shape over a grip; null over none.</summary>
    public static Cursor? CursorOf(RectangleGrip grip) => grip switch
    {
        RectangleGrip.Move => Cursors.SizeAll,
        RectangleGrip.Left or RectangleGrip.Right => Cursors.SizeWE,
        RectangleGrip.Top or RectangleGrip.Bottom => Cursors.SizeNS,
        RectangleGrip.TopLeft or RectangleGrip.BottomRight => Cursors.SizeNWSE,
        RectangleGrip.TopRight or RectangleGrip.BottomLeft => Cursors.SizeNESW,
        _ => null,
    };

    private static (double, double) Ordered(double a, double b) => a <= b ? (a, b) : (b, a);
}
