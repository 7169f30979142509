using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using ArchiveTools.Shared.Scanning;

namespace DiskScan.Views;

/// <summary>
/// The preview of the glass, with the places to scan on it in mm: a drag on the glass draws one,
/// a drag inside one moves it, a drag on its edge or corner sizes it, and Delete takes the
/// selected one off.
/// </summary>
public sealed class GlassView : FrameworkElement
{
    private const double Grip = 6;
    private const double Smallest = 5;

    private static readonly Pen Edge = Frozen(new Pen(Brushes.DodgerBlue, 1.5));
    private static readonly Pen Picked = Frozen(new Pen(Brushes.Orange, 2.5));
    private static readonly Brush Fill = Frozen(new SolidColorBrush(Color.FromArgb(40, 30, 144, 255)));
    private static readonly Brush Bed = Frozen(new SolidColorBrush(Color.FromRgb(230, 230, 230)));

    private Size _glass;
    private BitmapSource? _picture;
    private List<ScanArea> _frames = [];
    private int _selected = -1;
    // The frame held, how its sides follow the pointer (-1, 0 or 1 each; 0 and 0 moves it), where
    // the drag began in mm and the frame as it was then. A drawn frame is held at its first corner.
    private (int Index, int Sx, int Sy, Point From, ScanArea Was)? _drag;

    public GlassView()
    {
        Focusable = true;
        ClipToBounds = true;
    }

    /// <summary>The frames were drawn, moved, sized or taken off.</summary>
    public event EventHandler<IReadOnlyList<ScanArea>>? FramesChanged;

    /// <summary>Another frame, or none, is selected, or the selected one changed.</summary>
    public event EventHandler? SelectedChanged;

    /// <summary>The frame selected, null when none.</summary>
    public ScanArea? Selected => _selected >= 0 ? _frames[_selected] : null;

    /// <summary>Shows the glass, its size in mm, its preview (none yet is blank) and the frames on it.</summary>
    public void Show(Size glass, BitmapSource? picture, IReadOnlyList<ScanArea> frames)
    {
        _glass = glass;
        _picture = picture;
        _frames = [.. frames];
        _drag = null;
        Select(-1);
        InvalidateVisual();
    }

    /// <summary>A new preview of the whole glass, under the frames already drawn.</summary>
    public void ShowPicture(BitmapSource picture)
    {
        _picture = picture;
        InvalidateVisual();
    }

    /// <summary>Sizes the selected frame from its top left corner, kept on the glass.</summary>
    public void SetSelectedSize(double width, double height)
    {
        if (Selected is not { } area) return;
        var sized = Kept(area with { Width = Math.Max(Smallest, width), Height = Math.Max(Smallest, height) });
        if (sized == area) return;
        _frames[_selected] = sized;
        Changed();
    }

    // --- Mapping: the glass fits the control, mm to screen -------------------------------------

    private double Scale => _glass.Width > 0 && _glass.Height > 0
        ? Math.Min(ActualWidth / _glass.Width, ActualHeight / _glass.Height) : 0;

    private Point Origin => new((ActualWidth - _glass.Width * Scale) / 2, (ActualHeight - _glass.Height * Scale) / 2);

    private Rect OnScreen(ScanArea a) =>
        new(Origin.X + a.X * Scale, Origin.Y + a.Y * Scale, a.Width * Scale, a.Height * Scale);

    private Point Mm(Point screen) => Scale > 0
        ? new((screen.X - Origin.X) / Scale, (screen.Y - Origin.Y) / Scale) : default;

    /// <summary>The frame moved back onto the glass where it hangs over, and no bigger than it.</summary>
    private ScanArea Kept(ScanArea a)
    {
        double w = Math.Min(a.Width, _glass.Width), h = Math.Min(a.Height, _glass.Height);
        return new ScanArea(Math.Clamp(a.X, 0, _glass.Width - w), Math.Clamp(a.Y, 0, _glass.Height - h), w, h);
    }

    // --- Drawing ---------------------------------------------------------------------------------

    protected override void OnRender(DrawingContext dc)
    {
        dc.DrawRectangle(Brushes.Transparent, null, new Rect(RenderSize));
        if (Scale <= 0) return;
        var glass = new Rect(Origin, new Size(_glass.Width * Scale, _glass.Height * Scale));
        dc.DrawRectangle(Bed, null, glass);
        if (_picture is not null) dc.DrawImage(_picture, glass);
        for (int i = 0; i < _frames.Count; i++)
        {
            var box = OnScreen(_frames[i]);
            dc.DrawRectangle(Fill, i == _selected ? Picked : Edge, box);
            if (i != _selected) continue;
            foreach (var (sx, sy) in Grips)
                dc.DrawRectangle(Brushes.White, Edge, new Rect(
                    box.X + (sx + 1) * box.Width / 2 - 3, box.Y + (sy + 1) * box.Height / 2 - 3, 6, 6));
        }
    }

    private static readonly (int, int)[] Grips = [(-1, -1), (0, -1), (1, -1), (1, 0), (1, 1), (0, 1), (-1, 1), (-1, 0)];

    // --- Mouse and keys --------------------------------------------------------------------------

    /// <summary>Which sides of the selected frame a point grips, (0, 0) inside it, null off it.</summary>
    private (int Sx, int Sy)? GripOf(int index, Point screen)
    {
        var box = OnScreen(_frames[index]);
        if (!Rect.Inflate(box, Grip, Grip).Contains(screen)) return null;
        if (index != _selected) return box.Contains(screen) ? (0, 0) : null;
        int Side(double at, double low, double high) => Math.Abs(at - low) <= Grip ? -1 : Math.Abs(at - high) <= Grip ? 1 : 0;
        return (Side(screen.X, box.Left, box.Right), Side(screen.Y, box.Top, box.Bottom));
    }

    protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
    {
        Focus();
        if (Scale <= 0) return;
        var at = e.GetPosition(this);
        var mm = Mm(at);
        // The selected frame is tried first, so its grips win over a frame beneath them.
        int hit = _selected >= 0 && GripOf(_selected, at) is not null ? _selected
            : Enumerable.Range(0, _frames.Count).LastOrDefault(i => GripOf(i, at) is not null, -1);
        if (hit >= 0)
        {
            if (hit != _selected) Select(hit);
            var (sx, sy) = GripOf(hit, at)!.Value;
            _drag = (hit, sx, sy, mm, _frames[hit]);
        }
        else if (new Rect(_glass).Contains(mm))
        {
            // A new frame starts as a point and grows with the drag from its first corner.
            _frames.Add(new ScanArea(mm.X, mm.Y, 0, 0));
            Select(_frames.Count - 1);
            _drag = (_selected, 1, 1, mm, _frames[_selected]);
        }
        else
        {
            Select(-1);
            return;
        }
        CaptureMouse();
        InvalidateVisual();
        e.Handled = true;
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        var at = e.GetPosition(this);
        if (_drag is not { } drag)
        {
            var grip = _selected >= 0 ? GripOf(_selected, at) : null;
            Cursor = grip switch
            {
                (0, 0) => Cursors.SizeAll,
                (-1, -1) or (1, 1) => Cursors.SizeNWSE,
                (-1, 1) or (1, -1) => Cursors.SizeNESW,
                (0, _) => Cursors.SizeNS,
                (_, 0) => Cursors.SizeWE,
                _ => Cursors.Cross,
            };
            return;
        }
        var mm = Mm(at);
        double dx = mm.X - drag.From.X, dy = mm.Y - drag.From.Y;
        var was = drag.Was;
        ScanArea now;
        if (drag.Sx == 0 && drag.Sy == 0)
            now = Kept(was with { X = was.X + dx, Y = was.Y + dy });
        else
        {
            // Each gripped side follows the pointer; a side dragged past the other swaps with it.
            double left = was.X, top = was.Y, right = was.X + was.Width, bottom = was.Y + was.Height;
            if (drag.Sx < 0) left += dx; else if (drag.Sx > 0) right += dx;
            if (drag.Sy < 0) top += dy; else if (drag.Sy > 0) bottom += dy;
            left = Math.Clamp(left, 0, _glass.Width); right = Math.Clamp(right, 0, _glass.Width);
            top = Math.Clamp(top, 0, _glass.Height); bottom = Math.Clamp(bottom, 0, _glass.Height);
            now = new ScanArea(Math.Min(left, right), Math.Min(top, bottom), Math.Abs(right - left), Math.Abs(bottom - top));
        }
        _frames[drag.Index] = now;
        InvalidateVisual();
    }

    protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
    {
        if (_drag is not { } drag) return;
        _drag = null;
        ReleaseMouseCapture();
        var now = _frames[drag.Index];
        // A frame drawn too small to scan is a click on the glass: it goes, and nothing is selected.
        if (now.Width < Smallest || now.Height < Smallest)
        {
            if (drag.Was is { Width: 0, Height: 0 })
            {
                _frames.RemoveAt(drag.Index);
                Select(-1);
                InvalidateVisual();
                return;
            }
            _frames[drag.Index] = now = Kept(now with { Width = Math.Max(Smallest, now.Width), Height = Math.Max(Smallest, now.Height) });
        }
        if (now != drag.Was) Changed();
    }

    protected override void OnLostMouseCapture(MouseEventArgs e)
    {
        // Capture taken away mid-drag puts the frame back as it was, and a frame being drawn goes.
        if (_drag is not { } drag) return;
        _drag = null;
        if (drag.Was is { Width: 0, Height: 0 })
        {
            _frames.RemoveAt(drag.Index);
            Select(-1);
        }
        else _frames[drag.Index] = drag.Was;
        InvalidateVisual();
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        if (e.Key is not (Key.Delete or Key.Back) || _selected < 0 || _drag is not null) return;
        _frames.RemoveAt(_selected);
        _selected = -1;
        Changed();
        e.Handled = true;
    }

    private void Select(int index)
    {
        _selected = index;
        SelectedChanged?.Invoke(this, EventArgs.Empty);
    }

    private void Changed()
    {
        InvalidateVisual();
        FramesChanged?.Invoke(this, _frames.ToList());
        SelectedChanged?.Invoke(this, EventArgs.Empty);
    }

    private static T Frozen<T>(T freezable) where T : Freezable
    {
        freezable.Freeze();
        return freezable;
    }
}
