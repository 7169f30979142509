/*
 * Runs interactive retouching of one cut-out part shown in a DiskView. It covers brush, eraser,
 * clone and heal strokes painted live into a colour buffer and a separate alpha plane, selections
 * kept per part key (lasso, rectangle or ellipse, magic wand, similar colours), fills, an
 * eyedropper and level-shade picking. Load must run first: it sets the key, the buffers and the
 * live bitmap, and Unload clears them. The view's mouse and key events arrive in Down, Move, Up
 * and KeyDown, which dispatch on the current tool. Finished strokes are appended to the part's
 * stroke list and reported through StrokesChanged. The latest live change can be undone from a
 * before-copy; any other change is repainted by Rebuild from all strokes on a background task.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using ArchiveTools.Shared.Dialogs;
using ArchiveTools.Shared.Processing;
using ArchiveTools.Shared.Processing.Imaging;
using ArchiveTools.Shared.Views;
using RetouchTools = ArchiveTools.Shared.Views.RetouchTools;

namespace DiskScan.Disks;

public sealed class DiskRetouch
{
    /// <summary>
    /// Drag length in screen units below which the eyedropper samples one pixel rather than a
    /// circle. DrawSampleCircle also draws no circle below this radius.
    /// </summary>
    private const double SampleDrag = 3;

    private const string EyedropperTip =
        "Click on the picture for a pixel's colour, or drag a circle for its colour; Esc to cancel.";

    /// <summary>
    /// The shared pens and brush are frozen once through Frozen, so every Render reuses the same
    /// objects unchanged.
    /// </summary>
    private static readonly Pen DarkWide =
        Frozen(new Pen(Brushes.Black, 3));
    private static readonly Pen Dark =
        Frozen(new Pen(Brushes.Black, 1));
    private static readonly Pen Light =
        Frozen(new Pen(Brushes.White, 1));
    private static readonly Pen Dashed =
        Frozen(new Pen(Brushes.White, 1) { DashStyle = new DashStyle([4, 4], 0) });
    private static readonly Brush HandleLit =
        Frozen(new SolidColorBrush(Color.FromArgb(90, 0, 120, 215)));

    private readonly DiskView _view;
    private readonly RetouchTools _tools;
    private readonly FrameworkElement _owner;

    /// <summary>
    /// Key of the loaded part; null means nothing is loaded, and most handlers return early on it.
    /// Selections, redo lists, the clone source and the last stroke end are matched against this
    /// key.
    /// </summary>
    private string? _key;

    private string _name = "";
    /// <summary>
    /// The unpainted cut-out. Its Dpi feeds the Dpi property, and Rebuild repaints all strokes onto
    /// it.
    /// </summary>
    private CutOut? _plain;

    /// <summary>
    /// Picture of the unpainted part. SampleAt prefers it, so the eyedropper takes colours from the
    /// cut-out as it was, not from the retouched pixels.
    /// </summary>
    private BitmapSource? _plainPicture;
    /// <summary>
    /// Converts between part-normalised points and scan coordinates. Strokes and selections are
    /// stored in scan coordinates and mapped back through FromScan before painting or drawing.
    /// </summary>
    private CutMapping _map;

    /// <summary>
    /// Converts stored ("kept") colours to the colours seen on screen and back; null means the two
    /// are the same.
    /// </summary>
    private PictureLevels? _levels;

    private ColourSnap? _snap;

    /// <summary>
    /// The list passed to Load is used itself, not a copy, so adds and removes here also change the
    /// caller's list. StrokesChanged hands the same list back.
    /// </summary>
    private List<RetouchStroke> _strokes = [];

    /// <summary>
    /// Colour of the part as shown, three bytes a pixel with a stride of width times three, as Show
    /// reads it.
    /// </summary>
    private byte[] _pixels = [];

    /// <summary>
    /// Copy of _pixels taken by KeepBefore when a live stroke or fill begins. UndoLive copies it
    /// back.
    /// </summary>
    private byte[] _before = [];

    /// <summary>
    /// BGRA buffer of four bytes a pixel that Show fills from the colour and alpha planes and
    /// writes into _live.
    /// </summary>
    private byte[] _shown = [];
    /// <summary>
    /// One alpha byte a pixel. _alphaBefore is its copy from before the latest live change, kept
    /// alongside _before.
    /// </summary>
    private byte[] _alpha = [];
    private byte[] _alphaBefore = [];
    /// <summary>
    /// Per-pixel edge factors from SoftEdge, present only while _softens is true. Show blends them
    /// into the alpha it writes.
    /// </summary>
    private byte[]? _soft;
    private bool _softens;
    /// <summary>
    /// The bitmap on screen; null once unloaded, and painting methods return early without it.
    /// </summary>
    private WriteableBitmap? _live;
    private int _width;
    private int _height;

    /// <summary>
    /// Per-part stack of undone strokes. Any new stroke or fill on a part drops that part's stack,
    /// so redo only follows straight undos.
    /// </summary>
    private readonly Dictionary<string, List<RetouchStroke>> _redo = [];

    private LiveStroke? _stroke;
    private (double X, double Y) _last;
    /// <summary>
    /// True while _before and _alphaBefore hold the state just before the latest live change to the
    /// current buffers. Only then can UndoLive restore it instead of rebuilding.
    /// </summary>
    private bool _undoable;

    /// <summary>
    /// Generation counter raised by Load, Unload and every Rebuild. A background rebuild whose
    /// number no longer matches is discarded.
    /// </summary>
    private int _rebuilds;

    /// <summary>
    /// Set when a rebuild finishes while a stroke is still being drawn; FinishStroke runs Rebuild
    /// again once the stroke is recorded.
    /// </summary>
    private bool _rebuildAfterStroke;

    /// <summary>
    /// Timing figures for LogStroke, in Stopwatch ticks, reset at each BeginLive.
    /// </summary>
    private int _strokeMoves;
    private long _paintTicks;
    private long _longestGap;
    private long _lastStep;
    private long _healTicks;

    /// <summary>
    /// Scan-coordinate points of the stroke being drawn; non-null means the pen is down.
    /// </summary>
    private List<NormPoint>? _drawing;

    /// <summary>
    /// Offset in part-normalised units from the start of a clone or heal stroke to its source, set
    /// by StartClone.
    /// </summary>
    private (double X, double Y) _drawingOffset;

    /// <summary>
    /// Clone source as a part key and a scan point. It is only used while the same part is loaded.
    /// </summary>
    private (string Key, NormPoint At)? _cloneSource;

    /// <summary>
    /// End of the last recorded stroke, the start point for Shift-click straight lines on the same
    /// part.
    /// </summary>
    private (string Key, NormPoint At)? _lastStrokeEnd;

    /// <summary>
    /// Copy of the selection list taken at pen-down, stored with the stroke. Later selection edits
    /// therefore do not change the region of a stroke already drawn.
    /// </summary>
    private List<SelectionShape>? _strokeSelection;

    /// <summary>
    /// Selection shapes per part key in scan coordinates, applied in list order.
    /// </summary>
    private readonly Dictionary<string, List<SelectionShape>> _selections = [];

    private LassoDraft? _lasso;

    /// <summary>
    /// Cached traced outline, valid while its page and edit count match the current key and
    /// _selectionEdits.
    /// </summary>
    private (string Page, int Edit, List<List<NormPoint>> Outline)? _outline;

    /// <summary>
    /// Raised on every selection change so OutlineOf traces the outline again.
    /// </summary>
    private int _selectionEdits;

    private WandPress? _wand;

    /// <summary>
    /// Keeps a second similar-colour fill from starting while one is still searching.
    /// </summary>
    private bool _filling;

    /// <summary>
    /// Screen point where an eyedropper or level-pick press began; the sample is taken on release.
    /// _sampleBackground records whether Ctrl alone was held at the press.
    /// </summary>
    private Point? _sampleFrom;
    private bool _sampleBackground;

    /// <summary>
    /// Callback from the tools' colour picker. While it is set, a click samples for it whatever the
    /// tool is, even with no part loaded.
    /// </summary>
    private Action<Bgr>? _eyedropper;

    /// <summary>
    /// Callback that receives the clicked point and a spot size in millimetres; set by PickLevel.
    /// </summary>
    private Action<NormPoint, double>? _levelPick;

    private const double LevelSpotMm = 1;

    /// <summary>
    /// Last pointer position in view coordinates. _over tells whether the pointer is over the view,
    /// which gates the pen outline and previews.
    /// </summary>
    private Point _mouse;
    private bool _over;

    /// <summary>
    /// Timer that advances _antsOffset, which cycles from 0 to 7, to march the selection's dashes.
    /// </summary>
    private DispatcherTimer? _ants;
    private double _antsOffset;

    /// <summary>
    /// Draft rectangle or ellipse. _rectangleLay holds the layout from Lay at the moment the draft
    /// began, so the draft is dropped if the picture's orientation on screen changes.
    /// </summary>
    private RectangleDraft? _rectangle;
    private (Point Left, Point Right) _rectangleLay;

    /// <summary>
    /// Hooks the tools' events for the object's lifetime. PenChanged only redraws, because the pen
    /// outline in Render reads the pen afresh each time.
    /// </summary>
    public DiskRetouch(DiskView view, RetouchTools tools, FrameworkElement owner)
    {
        _view = view;
        _tools = tools;
        _owner = owner;
        _tools.Transparency = true;
        _tools.ToolChanged += OnToolChanged;
        _tools.PenChanged += Redraw;
        _tools.ColourChosen += (foreground, colour) =>
            Said?.Invoke((foreground ? "Foreground" : "Background") + " colour " + Hsv.ToHex(colour));
        _tools.ClearStrokesClicked += ClearStrokes;
        _tools.SelectNoneClicked += SelectNone;
        _tools.EyedropperWanted += OnEyedropper;
    }

    public event Action<string>? Said;
    public event Action<string, List<RetouchStroke>>? StrokesChanged;
    /// <summary>
    /// Asked when Ctrl+Z finds no strokes on the part; a true return means the caller handled the
    /// undo.
    /// </summary>
    public Func<string, bool>? UndoPast
    { get; set; }

    private RetouchSettings Settings => _tools.Settings;

    /// <summary>
    /// Live buffers hold seen colours, while strokes store kept ones. Seen levels a kept colour for
    /// display.
    /// </summary>
    private Bgr Seen(Bgr kept) =>
        _levels?.Levelled(kept) ?? kept;

    /// <summary>
    /// Reverses Seen: the colour is snapped first and then unlevelled, so the stored colour is one
    /// the snap allows.
    /// </summary>
    private Bgr Kept(Bgr seen)
    {
        Bgr snapped = _snap?.Keep(seen) ?? seen;
        return _levels?.Unlevelled(snapped) ?? snapped;
    }

    /// <summary>
    /// Colour used while painting live: snapped but left in seen form, to match the buffers.
    /// </summary>
    private Bgr Painting(Bgr seen) =>
        _snap?.Keep(seen) ?? seen;

    public event Action? LevelPickEnded;

    /// <summary>
    /// The callback stays set until EndLevelPick, and Down sends clicks to sampling while it is
    /// set.
    /// </summary>
    public void PickLevel(Action<NormPoint, double> take)
    {
        _levelPick = take;
        _view.Focus();
        Said?.Invoke("Click on the picture, or drag a circle, for the shade; Esc to stop.");
    }

    /// <summary>
    /// Raises LevelPickEnded only if a pick was actually running, so repeated calls are harmless.
    /// </summary>
    public void EndLevelPick()
    {
        if (_levelPick is null)
            return;
        _levelPick = null;
        LevelPickEnded?.Invoke();
    }

    /// <summary>
    /// The painted cut-out must match the plain one's width and height, because every buffer is
    /// sized from the plain one. Selections, redo lists and the clone source survive across loads
    /// because they are keyed by part; Forget clears them.
    /// </summary>
    public void Load(string key, string name, CutOut plain, CutOut painted, CutMapping map, List<RetouchStroke> strokes, PictureLevels? levels = null, ColourSnap? snap = null)
    {
        _key = key;
        _levels = levels;
        _snap = snap;
        _name = name;
        _plain = plain;
        _plainPicture = plain.AsPicture();
        _map = map;
        _strokes = strokes;
        _width = plain.Width;
        _height = plain.Height;
        // Colour plane from the painted part, three bytes a pixel.
        _pixels = DiskStrokes.ColourOf(painted).Pixels;
        _before = new byte[_pixels.Length];
        // _shown starts as a copy of the painted BGRA pixels, so later writes leave painted.Pixels
        // untouched.
        _shown = (byte[])painted.Pixels.Clone();
        _alpha = AlphaOf(painted);
        _alphaBefore = new byte[_width * _height];
        // Edge softening applies only when the view has no painted layer to show the picture in.
        _softens = _view.PaintedLayer < 0;
        _live = new WriteableBitmap(_width, _height, plain.Dpi, plain.Dpi, PixelFormats.Bgra32, null);

        // Fills _shown and writes the whole bitmap before it is shown.
        Soften(whole: true);

        _stroke = null;
        _undoable = false;
        _rebuildAfterStroke = false;
        _drawing = null;
        _lasso = null;
        _rectangle = null;
        _wand = null;
        _sampleFrom = null;
        _outline = null;

        // Discards any rebuild still running for the previous part.
        _rebuilds++;

        // Shown alone, the picture is sized in millimetres: for example 600 pixels at 300 dpi
        // gives 600 × 25.4 / 300 = 50.8 mm.
        if (_view.PaintedLayer >= 0)
            _view.ShowLayerPicture(_live);
        else
            _view.Show(_live, new Size(_width * 25.4 / plain.Dpi, _height * 25.4 / plain.Dpi), plain.Dpi);
        _view.Retouch = this;

        // Reads the pointer now, so the pen outline appears without waiting for a mouse move.
        _mouse = Mouse.GetPosition(_view);
        _over = _view.IsVisible && new Rect(_view.RenderSize).Contains(_mouse);

        Redraw();
    }

    /// <summary>
    /// Releases the view only if it still points here. Selections and redo lists are kept for a
    /// later Load of the same part.
    /// </summary>
    public void Unload()
    {
        if (_view.Retouch == this)
            _view.Retouch = null;
        // Read before _eyedropper is cleared, so an eyedropper that was waiting reopens the tools'
        // picker.
        bool refocus = _eyedropper is not null;

        _key = null;
        _plain = null;
        _plainPicture = null;
        _live = null;
        _stroke = null;
        _drawing = null;
        _lasso = null;
        _rectangle = null;
        _wand = null;
        _sampleFrom = null;
        _eyedropper = null;
        EndLevelPick();
        _over = false;
        // Makes any rebuild still running discard its result.
        _rebuilds++;
        _ants?.Stop();

        if (refocus)
            _tools.ReopenPicker();
    }

    /// <summary>
    /// Drops per-part state for every key. Raising _selectionEdits also invalidates the outline
    /// cache.
    /// </summary>
    public void Forget()
    {
        _redo.Clear();
        _selections.Clear();

        _cloneSource = null;
        _lastStrokeEnd = null;
        _outline = null;
        _selectionEdits++;
    }

    // --- Coordinates ----------------------------------------------------------

    private NormPoint At(Point screen) =>
        _view.PictureAt(screen);

    /// <summary>
    /// Inverse of At: part-normalised point to view coordinates.
    /// </summary>
    private Point Screen(NormPoint p) =>
        _view.ScreenAt(p);

    /// <summary>
    /// Screen point to scan coordinates, the form strokes and selections are stored in.
    /// </summary>
    private NormPoint ToScan(Point screen) =>
        _map!.ToScan(At(screen));

    /// <summary>
    /// Fractional pixel position in the part, not rounded. For example, (0.5, 0.25) on an 800×600
    /// part gives (400, 150).
    /// </summary>
    private (double X, double Y) Pixel(Point screen)
    {
        NormPoint p = At(screen);

        return (p.X * _width, p.Y * _height);
    }

    /// <summary>
    /// Falls back to 300 when nothing is loaded or the part's dpi is 1 or less.
    /// </summary>
    private double Dpi =>
        _plain is { Dpi: > 1 } p ? p.Dpi : 300;

    // --- Mouse ------------------------------------------------------------------

    public void Down(MouseButtonEventArgs e, Point at)
    {
        // Goes on only for the left button, and only when a part is loaded or an eyedropper is
        // waiting. The eyedropper therefore works with nothing loaded.
        if (_key is null && _eyedropper is null || e.ChangedButton != MouseButton.Left)
            return;

        _mouse = at;

        // With the Levels tool, plain clicks do nothing unless a level pick or eyedropper is
        // waiting.
        if (Settings.Tool == RetouchTool.Levels && _levelPick is null && _eyedropper is null)
            return;

        // Sampling beats every tool. The colour is taken on Up, so a drag can set a circle to
        // sample, and capture keeps the release coming even outside the view.
        if (Settings.Tool == RetouchTool.ColourPicker || _eyedropper is not null || _levelPick is not null)
        {
            _sampleFrom = at;
            _sampleBackground = Keyboard.Modifiers == ModifierKeys.Control;
            _view.CaptureMouse();
            return;
        }

        // Selection and fill tools are handled here; brush, eraser, clone and heal fall through to
        // painting.
        switch (Settings.Tool)
        {
            case RetouchTool.Lasso:
                LassoDown(e, at);
                return;
            case RetouchTool.Rectangle:
            case RetouchTool.Ellipse:
                RectangleDown(at);
                return;
            case RetouchTool.MagicWand:
            case RetouchTool.SimilarColours:
                WandDown(at);
                return;
            case RetouchTool.Fill:
                FillAt(at);
                return;
        }

        // Shift-click paints a straight line from the last stroke's end on this part, snapped by
        // LineTo when Ctrl is also held. The whole line is begun, painted and finished at once, so
        // no capture is needed.
        if (Keyboard.Modifiers.HasFlag(ModifierKeys.Shift) && LineFrom() is { } from)
        {
            Point to = LineTo(from, at);

            // StartClone returns false when Alt sets the source or no source exists yet; nothing
            // is painted then.
            if ((Settings.Tool == RetouchTool.Clone || Settings.Tool == RetouchTool.Heal) && !StartClone(from))
                return;

            _drawing = [ToScan(from), ToScan(to)];
            BeginLive(from);
            PaintLive(to);
            FinishStroke();
            return;
        }

        if ((Settings.Tool == RetouchTool.Clone || Settings.Tool == RetouchTool.Heal) && !StartClone(at))
            return;

        // Freehand: capture keeps moves and the release arriving when the pointer leaves the view.
        _drawing = [ToScan(at)];
        _view.CaptureMouse();
        BeginLive(at);
        Redraw();
    }

    public void Move(Point at)
    {
        // With no part loaded, only the eyedropper's sample circle needs to follow the pointer.
        if (_key is null)
        {
            if (_sampleFrom is not null)
            {
                _mouse = at;
                Redraw();
            }
            return;
        }

        var drawing = _drawing;

        // A point is added only when the pointer moved at least one screen unit since the last
        // move event.
        if (drawing is not null && (at - _mouse).Length >= 1)
        {
            drawing.Add(ToScan(at));
            PaintLive(at);
        }

        _mouse = at;
        _over = true;

        // Each active draft gets the move; at most one is normally set, since a press starts only
        // one of them.
        if (_lasso is not null)
            LassoMove(at);

        if (_wand is not null)
            WandMove(at);

        if (_rectangle is not null)
            RectangleMove(at);

        Redraw();
    }

    public void Up(Point at)
    {
        // A pending sample ends first, even with no part loaded, because the eyedropper works
        // without one.
        if (_sampleFrom is { } from)
        {
            _sampleFrom = null;
            _view.ReleaseMouseCapture();
            SampleAt(from, at, _sampleBackground);
            Redraw();
            return;
        }

        if (_key is null)
            return;

        // Order matters: an active rectangle, lasso or wand takes the release before any stroke is
        // finished.
        if (_rectangle is not null)
        {
            RectangleUp(at);
            return;
        }

        if (_lasso is not null)
        {
            LassoUp(at);
            return;
        }

        if (_wand is not null)
        {
            WandUp();
            return;
        }

        if (_drawing is null)
            return;

        _view.ReleaseMouseCapture();
        FinishStroke();
    }

    /// <summary>
    /// A lost capture finishes the stroke as if released. A rectangle still being drawn is dropped,
    /// and a grip being dragged is released at the last known pointer position.
    /// </summary>
    public void CaptureLost()
    {
        if (_drawing is not null)
            FinishStroke();

        if (_rectangle is { Drawing: true })
        {
            _rectangle = null;
            Redraw();
        }
        else if (_rectangle is { Held: not RectangleGrip.None } rectangle)
        {
            rectangle.Release(_mouse);
            Redraw();
        }

        if (_sampleFrom is not null)
        {
            _sampleFrom = null;
            Redraw();
        }
    }

    public void Leave()
    {
        _over = false;
        Redraw();
    }

    /// <summary>
    /// Start of a Shift line on screen, or null when the last stroke was on another part or there
    /// is none.
    /// </summary>
    private Point? LineFrom() =>
        _lastStrokeEnd is { Key: var last, At: var end } && last == _key
            ? Screen(_map!.FromScan(end))
            : null;

    /// <summary>
    /// Without Ctrl the line ends at the pointer. With Ctrl its direction is snapped by
    /// LiveStroke.Snapped.
    /// </summary>
    private static Point LineTo(Point from, Point pointer)
    {
        if (!Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
            return pointer;

        (double x, double y) = LiveStroke.Snapped((from.X, from.Y), (pointer.X, pointer.Y), 15);

        return new Point(x, y);
    }

    /// <summary>
    /// Alt alone sets the source, in scan coordinates, and returns false, so that click paints
    /// nothing.
    /// </summary>
    private bool StartClone(Point at)
    {
        if (Keyboard.Modifiers == ModifierKeys.Alt)
        {
            _cloneSource = (_key!, ToScan(at));
            Said?.Invoke("Clone source set on " + _name);
            Redraw();
            return false;
        }

        if (_cloneSource is not { Key: var key, At: var source } || key != _key)
        {
            Said?.Invoke("Alt and a click sets the clone's source first");
            return false;
        }

        NormPoint start = At(at);
        NormPoint from = _map!.FromScan(source);
        // Offset in part-normalised units. For example, source (0.6, 0.4) and start (0.5, 0.5)
        // give (0.1, −0.1); the source cross in Render follows the pointer at that offset.
        _drawingOffset = (from.X - start.X, from.Y - start.Y);

        return true;
    }

    /// <summary>
    /// Records the finished path as a stroke, drops the part's redo stack, applies heal once over
    /// the whole path, ends live painting, runs any held-back rebuild and reports the change.
    /// </summary>
    private void FinishStroke()
    {
        var drawing = _drawing;

        if (drawing is null || _key is null)
            return;

        _drawing = null;

        RetouchTool tool = Settings.Tool;
        RetouchPen pen = Settings.PenOf(tool);
        // The eraser paints with the background colour; every other tool uses the foreground.
        Bgr colour = tool == RetouchTool.Eraser ? Settings.Background : Settings.Foreground;
        // The stored source is the scan point, not the offset; ReplayLive works the offset out
        // again from the stroke's first point.
        NormPoint? source = (tool == RetouchTool.Clone || tool == RetouchTool.Heal) ? _cloneSource?.At : null;

        List<SelectionShape>? within = _strokeSelection;
        _strokeSelection = null;

        bool clears = Clears(tool);

        // The colour goes through Kept so the stored stroke holds the unlevelled colour, and the
        // selection snapshot restricts it on replay.
        _strokes.Add(new RetouchStroke(tool, drawing, pen.Size, pen.Hardness, pen.Opacity,
            Kept(colour), Dpi, source, within, clears, !clears && tool != RetouchTool.Eraser));
        _redo.Remove(_key);

        _lastStrokeEnd = (_key, drawing[^1]);

        // Heal runs once, after the whole path is painted, and its time is logged with the stroke.
        if (tool == RetouchTool.Heal && _stroke is { } stroke)
        {
            long between = Stopwatch.GetTimestamp();
            Show(stroke.Heal());
            _healTicks = Stopwatch.GetTimestamp() - between;
        }

        EndLive();
        // A rebuild that finished mid-stroke was held back; running it now includes the stroke
        // just added.
        if (_rebuildAfterStroke)
        {
            _rebuildAfterStroke = false;
            Rebuild();
        }

        string what = tool switch
        {
            RetouchTool.Eraser => "Eraser",
            RetouchTool.Clone => "Clone",
            RetouchTool.Heal => "Heal",
            _ => "Brush"
        };
        Commit(what + " stroke on " + _name);
    }

    /// <summary>
    /// Hands the live stroke list to listeners, then redraws and shows the status.
    /// </summary>
    private void Commit(string status)
    {
        string? key = _key;

        if (key is not null)
            StrokesChanged?.Invoke(key, _strokes);

        Redraw();
        Said?.Invoke(status);
    }

    /// <summary>
    /// No selection gives null, meaning unrestricted. Otherwise the shapes are mapped to part
    /// coordinates and turned into per-pixel coverage at the part's size.
    /// </summary>
    private float[]? WithinOnPart(IReadOnlyList<SelectionShape>? shapes)
    {
        if (shapes is not { Count: > 0 })
            return null;

        return RegionCoverage.Everywhere([.. shapes.Select(s => s.Mapped(_map!.FromScan))], _width, _height, 1);
    }

    /// <summary>
    /// The eraser always clears; the brush clears only while the foreground is set to transparent.
    /// </summary>
    private bool Clears(RetouchTool tool) =>
        tool == RetouchTool.Eraser || tool == RetouchTool.Brush && Settings.ForegroundClear;

    private void BeginLive(Point at)
    {
        // The selection is copied before the _live check, so FinishStroke stores it even without a
        // live bitmap.
        _strokeSelection = SelectionOf() is { } allowed ? allowed.ToList() : null;

        if (_live is null)
            return;

        // Saves the buffers before painting, so UndoLive can restore them; _undoable stays false
        // until EndLive.
        KeepBefore();
        _undoable = false;

        RetouchTool tool = Settings.Tool;
        RetouchPen pen = Settings.PenOf(tool);
        Bgr colour = Painting(tool == RetouchTool.Eraser ? Settings.Background : Settings.Foreground);
        bool clone = tool == RetouchTool.Clone || tool == RetouchTool.Heal;
        bool clears = Clears(tool);

        // Offset is passed only for clone and heal. Clearing strokes hand the alpha planes in one
        // slot and other strokes in the last slot, so both kinds write alpha.
        _stroke = LiveStroke.Of(tool, pen, _pixels, _before, _width, _height, _width * 3, colour,
            clone ? _drawingOffset : null,
            false,
            false,
            clears ? (_alpha, _alphaBefore) : null,
            _snap,
            WithinOnPart(_strokeSelection),
            clears ? null : (_alpha, _alphaBefore));
        _last = Pixel(at);

        _strokeMoves = 0;
        _paintTicks = 0;
        _longestGap = 0;
        _healTicks = 0;
        _lastStep = 0;
        // The first step, from the press point to itself, paints the dab under the press.
        PaintStep(_stroke, _last, _last);
    }

    /// <summary>
    /// Paints one segment and writes back only the rectangle Add reports as changed. The longest
    /// gap is measured from the end of one step to the start of the next.
    /// </summary>
    private void PaintStep(LiveStroke stroke, (double X, double Y) from, (double X, double Y) to)
    {
        long began = Stopwatch.GetTimestamp();

        if (_lastStep != 0)
            _longestGap = Math.Max(_longestGap, began - _lastStep);

        Show(stroke.Add(from, to));
        _lastStep = Stopwatch.GetTimestamp();
        _paintTicks += _lastStep - began;
        _strokeMoves++;
    }

    /// <summary>
    /// Converts the pointer to part pixels and paints the segment from the previous position.
    /// </summary>
    private void PaintLive(Point at)
    {
        if (_stroke is not { } stroke)
            return;

        (double X, double Y) p = Pixel(at);

        PaintStep(stroke, _last, p);

        _last = p;
    }

    private void EndLive()
    {
        // Undoable only if a live stroke actually ran; without _live, BeginLive created none.
        _undoable = _stroke is not null;
        _stroke = null;

        if (_undoable)
        {
            LogStroke();
            Soften();
        }
    }

    /// <summary>
    /// Ticks to milliseconds: 2,000,000 ticks at a frequency of 10,000,000 give 200 ms. Math.Max
    /// keeps the per-move average from dividing by zero.
    /// </summary>
    private void LogStroke()
    {
        double Ms(long ticks) => ticks * 1000.0 / Stopwatch.Frequency;

        Serilog.Log.Information("Stroke on a part {Width}x{Height}: {Moves} moves, {Paint:F2} ms of painting a move, longest between moves {Gap:F1} ms, heal {Heal:F0} ms",
            _width, _height, _strokeMoves, Ms(_paintTicks) / Math.Max(1, _strokeMoves), Ms(_longestGap), Ms(_healTicks));
    }

    /// <summary>
    /// Restores only the latest live change and clears _undoable, so a second undo in a row returns
    /// false and the caller rebuilds.
    /// </summary>
    private bool UndoLive()
    {
        if (!_undoable || _live is null)
        {
            _undoable = false;

            return false;
        }

        Buffer.BlockCopy(_before, 0, _pixels, 0, _pixels.Length);
        Buffer.BlockCopy(_alphaBefore, 0, _alpha, 0, _alpha.Length);
        _undoable = false;

        Soften(whole: true);
        return true;
    }

    // --- Strokes ------------------------------------------------------------------

    private void ReplayLive(RetouchStroke stroke)
    {
        if (stroke.Tool == RetouchTool.Fill)
        {
            PaintFillLive(stroke);
            return;
        }

        if (stroke.Points.Count == 0 || _live is null)
            return;

        (double X, double Y)? offset = null;

        // Clone and heal offsets are worked out again from the first point and the stored source,
        // in part-normalised units.
        if ((stroke.Tool == RetouchTool.Clone || stroke.Tool == RetouchTool.Heal) && stroke.Source is { } source)
        {
            NormPoint start = _map!.FromScan(stroke.Points[0]);
            NormPoint from = _map.FromScan(source);
            offset = (from.X - start.X, from.Y - start.Y);
        }

        List<(double X, double Y)> points = [.. stroke.Points.Select(_map!.FromScan).Select(p => (p.X * _width, p.Y * _height))];
        // Seen turns the stored colour back into the shown colour the buffers hold.
        LiveStroke.Replay(stroke, points, offset, Dpi, Seen(stroke.Colour), _pixels, _before, _width, _height, _width * 3,
            false, false, Show, (_alpha, _alphaBefore),
            _snap, WithinOnPart(stroke.Region));

        _undoable = true;
        Soften();
    }

    /// <summary>
    /// Paints a fill stroke's region and keeps a before-copy, so the fill can be undone like a live
    /// stroke.
    /// </summary>
    private void PaintFillLive(RetouchStroke stroke)
    {
        if (stroke.Region is not { Count: > 0 } region || _live is null)
            return;

        KeepBefore();

        // The last argument is the current dpi over the dpi recorded with the stroke; for example
        // 600 / 300 = 2. Math.Max guards a recorded dpi below 1.
        var coverage = RegionCoverage.Of(region.Select(s => s.Mapped(_map!.FromScan)).ToList(), _width, _height, Dpi / Math.Max(1, stroke.Dpi));

        // Alpha is passed only when the fill clears or shows, so a fill with neither flag leaves
        // transparency alone.
        Show(RegionCoverage.Lay(_pixels, _width * 3, coverage,
            Seen(stroke.Colour), stroke.Opacity, false, false, _snap, stroke.Clearing || stroke.Shows ? _alpha : null, stroke.Clearing));

        _undoable = true;
        Soften();
    }

    /// <summary>
    /// Repaints the part from all strokes on a worker thread from snapshots of the list, mapping,
    /// levels and snap. The result is applied on the caller's thread only if it is still current,
    /// which is checked after the await.
    /// </summary>
    private async void Rebuild()
    {
        if (_plain is not { } plain || _key is not { } key)
            return;

        int run = ++_rebuilds;
        List<RetouchStroke> strokes = [.. _strokes];
        CutMapping map = _map!;
        PictureLevels? levels = _levels;
        ColourSnap? snap = _snap;

        CutOut painted;
        try
        {
            // Levelled turns the stored colours into seen ones before they are painted on the
            // plain cut-out.
            painted = await Task.Run(() => DiskStrokes.PaintedOn(plain, map, DiskStrokes.Levelled(strokes, levels), snap));
        }
        catch (Exception ex)
        {
            // Failures are logged and reported; the buffers stay as they were.
            Serilog.Log.Error(ex, "The part could not be made again with its strokes");
            Said?.Invoke(_name + " could not be made again with its strokes: " + ex.Message);
            return;
        }

        // Discarded if another rebuild, Load or Unload ran meanwhile, the part changed, or nothing
        // is loaded.
        if (run != _rebuilds || _key != key || _live is null)
            return;

        // Not applied mid-stroke, because the live stroke holds references to the current buffers;
        // FinishStroke rebuilds again afterwards.
        if (_drawing is not null)
        {
            _rebuildAfterStroke = true;
            return;
        }

        // A stroke added or undone during the wait starts another run instead of showing a stale
        // picture.
        if (!_strokes.SequenceEqual(strokes))
        {
            Rebuild();
            return;
        }

        // New buffers replace the old ones; _shown keeps its size, so it is overwritten in place.
        _pixels = DiskStrokes.ColourOf(painted).Pixels;
        _before = new byte[_pixels.Length];
        _alpha = AlphaOf(painted);
        _alphaBefore = new byte[_width * _height];
        Buffer.BlockCopy(painted.Pixels, 0, _shown, 0, _shown.Length);
        _undoable = false;

        Soften(whole: true);
        Said?.Invoke($"{Capitalised(_name)} shown with its {_strokes.Count} stroke{(_strokes.Count == 1 ? "" : "s")}");
    }

    /// <summary>
    /// Snapshot used by UndoLive; must run before a live change touches the buffers.
    /// </summary>
    private void KeepBefore()
    {
        Buffer.BlockCopy(_pixels, 0, _before, 0, _pixels.Length);
        Buffer.BlockCopy(_alpha, 0, _alphaBefore, 0, _alpha.Length);
    }

    /// <summary>
    /// Picks every fourth byte of the BGRA pixels; pixel 2's alpha is at index 2 × 4 + 3 = 11.
    /// </summary>
    private static byte[] AlphaOf(CutOut cut)
    {
        byte[] alpha = new byte[cut.Width * cut.Height];

        for (int i = 0; i < alpha.Length; i++)
            alpha[i] = cut.Pixels[i * 4 + 3];

        return alpha;
    }

    /// <summary>
    /// Factors are computed again over the whole alpha plane. The whole bitmap is rewritten when
    /// asked, or when softening was or is in use, since the factors can change anywhere. Otherwise
    /// the live steps have already shown their own rectangles.
    /// </summary>
    private void Soften(bool whole = false)
    {
        if (_live is null)
            return;

        bool softened = _soft is not null;
        _soft = _softens ? SoftEdge.Factors(_alpha, _width, _height, Dpi) : null;

        if (whole || softened || _soft is not null)
            Show((0, 0, _width, _height));
    }

    /// <summary>
    /// Copies a changed rectangle from the colour and alpha planes into _shown and then into the
    /// bitmap. The offset is into the full buffer: x 10, y 5 on an 800-wide part gives (5 × 800 +
    /// 10) × 4 = 16,040.
    /// </summary>
    private void Show((int X, int Y, int Width, int Height) changed)
    {
        if (_live is null || changed.Width <= 0 || changed.Height <= 0)
            return;

        for (int y = changed.Y; y < changed.Y + changed.Height; y++)
            for (int x = changed.X; x < changed.X + changed.Width; x++)
            {
                int i = y * _width + x;
                int o = i * 4;
                _shown[o + 0] = _pixels[i * 3 + 0];
                _shown[o + 1] = _pixels[i * 3 + 1];
                _shown[o + 2] = _pixels[i * 3 + 2];
                // With softening, the written alpha combines the pixel's alpha with its edge
                // factor.
                _shown[o + 3] = _soft is { } soft ? SoftEdge.Of(_alpha[i], soft[i]) : _alpha[i];
            }

        _live.WritePixels(new Int32Rect(changed.X, changed.Y, changed.Width, changed.Height), _shown, _width * 4, changed.Y * _width * 4 + changed.X * 4);
    }

    // --- The eyedropper -----------------------------------------------------------

    private void SampleAt(Point from, Point to, bool background)
    {
        // Falls back to the shown picture when no part is loaded; with neither, the eyedropper is
        // cancelled.
        if ((_plainPicture ?? _view.ShownPicture) is not { } picture)
        {
            CancelEyedropper();
            return;
        }

        double length = (to - from).Length;
        // A drag shorter than SampleDrag samples one pixel. Otherwise the length is converted to
        // picture pixels: 30 screen units at 1.5 screen units a pixel gives 20.
        double pixels = length < SampleDrag ? 0 : length / _view.ScreenPerPixel;
        NormPoint at = At(from);

        if (_levelPick is { } take)
        {
            // A level pick gets a size in millimetres, at least 0.5; 20 pixels at 300 dpi gives 20
            // × 25.4 / 300 ≈ 1.69 mm.
            take(at, Math.Max(0.5, pixels * 25.4 / Dpi));
            return;
        }

        // A circle is sampled as Settings.Sampling chooses.
        Bgr? sampled = pixels <= 0
            ? PagePicture.PixelAt(picture, at)
            : ColourSample.Of(PagePicture.CircleAt(picture, at, pixels), Settings.Sampling);

        if (sampled is not { } value)
        {
            // A waiting eyedropper is cancelled quietly; otherwise the user gets a hint.
            if (!CancelEyedropper())
                Said?.Invoke("No colour there: click on the picture.");
            return;
        }

        if (_eyedropper is { } eyedropper)
        {
            eyedropper(value);
            return;
        }

        // Taking a colour also turns off the transparent flag for that slot, so the taken colour
        // is what paints.
        if (background)
        {
            Settings.Background = value;
            Settings.BackgroundClear = false;
        }
        else
        {
            Settings.Foreground = value;
            Settings.ForegroundClear = false;
        }
        _tools.Refresh();
        Said?.Invoke($"{(background ? "Background" : "Foreground")} colour {Hsv.ToHex(value)}, taken on {_name}");
    }

    /// <summary>
    /// The wrapper ends the eyedropper after one colour. The view is claimed if nothing else is
    /// retouching, so clicks reach Down even with no part loaded.
    /// </summary>
    private void OnEyedropper(Action<Bgr> take)
    {
        if (_view.ShownPicture is null)
        {
            _tools.ReopenPicker();
            Said?.Invoke("Nothing is shown to take a colour from.");
            return;
        }

        _eyedropper = colour =>
        {
            take(colour);
            EndEyedropper();
        };

        if (_view.Retouch is null)
            _view.Retouch = this;
        _view.Focus();
        Said?.Invoke(EyedropperTip);
    }

    /// <summary>
    /// Returns whether an eyedropper was waiting, and clears the status when it was.
    /// </summary>
    private bool CancelEyedropper()
    {
        if (_eyedropper is null)
            return false;

        EndEyedropper();
        Said?.Invoke("");
        return true;
    }

    private void EndEyedropper()
    {
        _eyedropper = null;

        // Lets go of the view only if it was claimed just for the eyedropper, with no part loaded.
        if (_key is null && _view.Retouch == this)
            _view.Retouch = null;

        _tools.ReopenPicker();
    }

    // --- Undo and redo ------------------------------------------------------------

    private void UndoStroke()
    {
        // Moves the last stroke to the part's redo stack and shows the change, by restoring the
        // before-copy when possible and otherwise by a full rebuild.
        if (_key is not { } key)
            return;

        // With no strokes on the part, UndoPast may handle the undo elsewhere; true means it did.
        if (_strokes.Count == 0 && (UndoPast?.Invoke(key) ?? false))
            return;

        if (_strokes.Count == 0)
        {
            Said?.Invoke("No stroke to undo on this part");
            return;
        }

        RetouchStroke stroke = _strokes[^1];
        _strokes.RemoveAt(_strokes.Count - 1);

        if (!_redo.TryGetValue(key, out List<RetouchStroke>? undone))
            _redo[key] = undone = [];

        undone.Add(stroke);

        // Only the most recent live change can be restored directly; anything older needs a
        // rebuild from the remaining strokes.
        if (!UndoLive())
            Rebuild();

        Commit("Stroke undone on " + _name);
    }

    private void RedoStroke()
    {
        if (_key is not { } key)
            return;

        // Redo needs a stack for this part; any new stroke removes it.
        if (!_redo.TryGetValue(key, out List<RetouchStroke>? undone) || undone.Count == 0)
        {
            Said?.Invoke("No stroke to redo on this part");
            return;
        }

        RetouchStroke stroke = undone[^1];
        undone.RemoveAt(undone.Count - 1);
        _strokes.Add(stroke);

        // Paints only the redone stroke onto the current buffers.
        ReplayLive(stroke);
        Commit("Stroke redone on " + _name);
    }

    /// <summary>
    /// Asks first, then removes every stroke and the redo stack and rebuilds from the plain
    /// cut-out.
    /// </summary>
    private void ClearStrokes()
    {
        if (_key is not { } key)
            return;

        if (_strokes.Count == 0)
        {
            Said?.Invoke("No strokes on this part");
            return;
        }

        Window? window = Window.GetWindow(_owner);

        if (MessageDialog.Ask(window, "Clear strokes", $"Take all {_strokes.Count} stroke{(_strokes.Count == 1 ? "" : "s")} off {_name}?", "It is then as cut out, without them.", "Clear strokes", null, "Cancel", true, null, null) != Answer.Yes)
            return;

        _strokes.Clear();
        _redo.Remove(key);

        // The before-copy no longer matches, so undo must rebuild from here on.
        _undoable = false;
        Rebuild();
        Commit("Strokes cleared on " + _name);
    }

    // --- The selection ------------------------------------------------------------

    private List<SelectionShape>? SelectionOf() =>
        _key is { } key && _selections.TryGetValue(key, out List<SelectionShape>? shapes) && shapes.Count > 0 ? shapes : null;

    // --- The lasso ---------------------------------------------------------------

    private void LassoDown(MouseButtonEventArgs e, Point at)
    {
        // Position in part-normalised coordinates, which is how lasso points are kept while
        // drawing.
        NormPoint p = At(at);

        // With an open lasso on this part, a double-click or a click near its start closes it. Any
        // other press adds a corner and holds, so dragging adds freehand points.
        if (_lasso is { } draw && draw.Page == _key)
        {
            if (e.ClickCount == 2 || draw.NearStart(at, Screen))
            {
                CloseLasso();
                return;
            }

            draw.Points.Add(p);
            draw.Held = true;
            _view.CaptureMouse();
            Redraw();
            return;
        }

        // A new lasso takes its operation from the modifiers at the first press.
        _lasso = new LassoDraft(_key!, OpOf(Keyboard.Modifiers), p);
        _view.CaptureMouse();
        Redraw();
    }

    /// <summary>
    /// Shift adds and wins over Ctrl; Ctrl subtracts; neither gives null, which replaces the
    /// selection.
    /// </summary>
    private static SelectionOp? OpOf(ModifierKeys modifiers) =>
        modifiers.HasFlag(ModifierKeys.Shift)
            ? SelectionOp.Add
            : modifiers.HasFlag(ModifierKeys.Control)
                ? SelectionOp.Subtract
                : null;

    private void LassoMove(Point at)
    {
        if (_lasso is not { } draw)
            return;

        // Marks once the pointer has gone more than 15 screen units from the start; this is set
        // and never cleared here.
        if ((Screen(draw.Points[0]) - at).Length > 15)
            draw.LeftStart = true;

        if (draw.Held)
        {
            NormPoint point = draw.Points[^1];
            // While held, a point is added each time the pointer is at least 2 screen units from
            // the last one.
            if ((Screen(point) - at).Length >= 2)
                draw.Points.Add(At(at));
        }

        bool snapped = draw.NearStart(at, Screen);

        // The status changes only when the snapped state flips, not on every move.
        if (snapped != draw.Snapped)
        {
            draw.Snapped = snapped;
            Said?.Invoke(snapped ? draw.Held ? "Let go to close" : "Click to close" : "");
        }
    }

    private void LassoUp(Point at)
    {
        // Only a held lasso reacts. After a click-to-add corner, releasing near the start closes
        // it.
        if (_lasso is not { Held: true } draw)
            return;

        draw.Held = false;
        _view.ReleaseMouseCapture();

        if (draw.NearStart(at, Screen))
        {
            CloseLasso();
            return;
        }

        Redraw();
    }

    private void CloseLasso()
    {
        if (_lasso is not { } draw)
            return;

        _lasso = null;
        _view.ReleaseMouseCapture();

        // A lasso with fewer than three points, or one begun on another part, is dropped without
        // changing the selection.
        if (draw.Points.Count < 3 || draw.Page != _key)
        {
            Redraw();
            return;
        }

        // All points become one ring in scan coordinates, combined by the lasso's operation.
        PutToSelection([[.. draw.Points.Select(_map!.ToScan)]], draw.Op, Settings.Lasso);
    }

    // --- The rectangle and the ellipse ---------------------------------------------

    private Rect ShownBox()
    {
        // Screen bounding box of the part's four corners, which holds however the picture is
        // turned or mirrored.
        Rect box = new(Screen(new NormPoint(0, 0)), Screen(new NormPoint(1, 1)));
        box.Union(Screen(new NormPoint(1, 0)));
        box.Union(Screen(new NormPoint(0, 1)));
        return box;
    }

    private NormPoint Shown(Point screen)
    {
        Rect box = ShownBox();
        // Screen to box-normalised: with the box at x 100 and width 400, x 300 gives 0.5. Math.Max
        // guards a zero-sized box.
        return new NormPoint((screen.X - box.X) / Math.Max(1e-9, box.Width), (screen.Y - box.Y) / Math.Max(1e-9, box.Height));
    }

    private Point FromShown(NormPoint p)
    {
        Rect box = ShownBox();
        return new Point(box.X + p.X * box.Width, box.Y + p.Y * box.Height);
    }

    private (Point Left, Point Right) Lay()
    {
        Rect box = ShownBox();

        // Rounds a screen point to the nearest box corner, as 0 or 1 on each axis.
        Point Corner(Point at) => new(
            Math.Abs(at.X - box.Left) <= Math.Abs(at.X - box.Right) ? 0 : 1,
            Math.Abs(at.Y - box.Top) <= Math.Abs(at.Y - box.Bottom) ? 0 : 1);

        // The corners where the part's (0,0) and (1,0) land identify its orientation: upright
        // gives ((0,0),(1,0)) and a horizontal mirror gives ((1,0),(0,0)).
        return (Corner(Screen(new NormPoint(0, 0))), Corner(Screen(new NormPoint(1, 0))));
    }

    private RectangleDraft? RectangleHere()
    {
        // Has a side effect: a draft from another part is ignored, and one whose orientation
        // changed is discarded.
        if (_rectangle is not { Page: var page } draw || page != _key)
            return null;

        if (Lay() != _rectangleLay)
        {
            _rectangle = null;

            return null;
        }

        return draw;
    }

    private void RectangleDown(Point at)
    {
        ModifierKeys modifiers = Keyboard.Modifiers;

        // Pressing a grip of a live draft starts moving or resizing it instead of starting a new
        // draft.
        if (RectangleHere() is { Live: true } draw)
        {
            RectangleGrip grip = draw.GripAt(at, FromShown);

            if (grip is not RectangleGrip.None)
            {
                draw.Take(grip, Shown(at), at, modifiers);
                _view.CaptureMouse();
                Redraw();
                return;
            }
        }

        // A new draft records the orientation, so RectangleHere can drop it if the view turns.
        _rectangle = RectangleDraft.Begin(_key!, Shown(at), at, modifiers, Settings.Tool == RetouchTool.Ellipse);
        _rectangleLay = Lay();
        _view.CaptureMouse();
        Redraw();
    }

    private void RectangleMove(Point at)
    {
        if (RectangleHere() is not { } draw)
            return;

        // While drawing or holding a grip the draft follows the pointer. With a grip held, the
        // shape already in the selection is updated live.
        if (draw.Drawing || draw.Held != RectangleGrip.None)
        {
            draw.Drag(Shown(at), Keyboard.Modifiers, ShownBox().Size);

            if (draw.Held != RectangleGrip.None)
                PutRectangle(draw);
        }
        else
        {
            // Hovering only updates the grip under the pointer, which drives Pointer and the lit
            // handle.
            draw.Over = draw.GripAt(at, FromShown);
        }
    }

    private void RectangleUp(Point at)
    {
        if (_rectangle is not { } draw)
            return;

        // Capture is released even when the draft was dropped as stale.
        if (RectangleHere() is null)
        {
            _view.ReleaseMouseCapture();
            Redraw();
            return;
        }

        bool drawing = draw.Drawing;
        RectangleGrip held = draw.Held;
        bool took = draw.Release(at);
        _view.ReleaseMouseCapture();

        if (drawing)
        {
            // A draft that Release leaves not live is dropped, and one drawn with no modifier also
            // clears the selection.
            if (!draw.Live)
            {
                _rectangle = null;

                if (draw.Op is null)
                    SelectNone();

                Redraw();
                return;
            }

            draw.Over = draw.GripAt(at, FromShown);

            // The draft is put into the selection at once and stays editable; if it cannot be put,
            // it is dropped.
            if (PutRectangle(draw))
                Said?.Invoke("Drag an edge or a corner to resize, inside to move. Enter or a click inside keeps it; Esc gives it up.");
            else
                _rectangle = null;
        }
        else if (took && held == RectangleGrip.Move)
        {
            KeepRectangle();
        }
        else
        {
            draw.Over = draw.GripAt(at, FromShown);
            Redraw();
        }
    }

    /// <summary>
    /// Writes the draft into the part's selection, adding a new shape or replacing the one at
    /// ShapeIndex. Returns false when Put gives null, which the status reports as nothing to take
    /// away from.
    /// </summary>
    private bool PutRectangle(RectangleDraft draft)
    {
        List<SelectionShape>? were = _selections.GetValueOrDefault(draft.Page);
        bool fresh = draft.ShapeIndex < 0;

        // Each ring point goes from box-normalised to screen, then to part, then to scan
        // coordinates.
        List<IReadOnlyList<NormPoint>> rings = [draft.Ring().Select(p => _map!.ToScan(At(FromShown(p)))).ToList()];

        // Replacing keeps the existing shape's operation and options and changes only its rings.
        SelectionShape shape = fresh || were is null || draft.ShapeIndex >= were.Count
            ? new SelectionShape(rings, draft.Op ?? SelectionOp.Add,
                Settings.Lasso.Antialias, Settings.Lasso.FeatherNow)
            : were[draft.ShapeIndex] with { Rings = rings };

        List<SelectionShape>? taken = draft.Put(were, shape);

        if (taken is null)
        {
            Redraw();
            Said?.Invoke("Nothing selected on " + _name + " to take away from");
            return false;
        }

        _selections[draft.Page] = taken;
        _selectionEdits++;
        Redraw();
        return true;
    }

    /// <summary>
    /// The shape is already in the selection from PutRectangle, so keeping only ends the draft and
    /// reports it.
    /// </summary>
    private void KeepRectangle()
    {
        SelectionOp? op = _rectangle?.Op;
        _rectangle = null;
        _view.ReleaseMouseCapture();
        Redraw();
        Said?.Invoke(op switch
        {
            SelectionOp.Add => "Added to the selection on " + _name,
            SelectionOp.Subtract => "Taken away from the selection on " + _name,
            _ => "Selected on " + _name,
        });
    }

    private void GiveUpRectangle()
    {
        // Once put into the selection, giving up restores the list held before the draft, or
        // removes the part's selection if there was none.
        if (_rectangle is { ShapeIndex: >= 0 } draw)
        {
            if (draw.Before is { } before)
                _selections[draw.Page] = before;
            else
                _selections.Remove(draw.Page);
            _selectionEdits++;
            Said?.Invoke(draw.Ellipse ? "Ellipse given up" : "Rectangle given up");
        }

        _rectangle = null;
        _view.ReleaseMouseCapture();
        Redraw();
    }

    /// <summary>
    /// Cursor for the held grip, or for the hovered one when nothing is held; null outside
    /// rectangle and ellipse editing.
    /// </summary>
    public Cursor? Pointer =>
        Settings.Tool is RetouchTool.Rectangle or RetouchTool.Ellipse && _eyedropper is null
                && RectangleHere() is { } draw
            ? RectangleDraft.CursorOf(
                draw.Held != RectangleGrip.None ? draw.Held : draw.Over)
            : null;

    private void DrawRectangle(DrawingContext dc)
    {
        if (RectangleHere() is not { } draw)
            return;

        Rect box = draw.OnScreen(FromShown);

        if (draw.Ellipse)
        {
            Point centre = new(box.X + box.Width / 2, box.Y + box.Height / 2);
            double x = box.Width / 2, y = box.Height / 2;
            // A solid dark line under white dashes keeps the outline visible on any background.
            dc.DrawEllipse(null, Dark, centre, x, y);
            dc.DrawEllipse(null, Dashed, centre, x, y);
        }
        else
        {
            dc.DrawRectangle(null, Dark, box);
            dc.DrawRectangle(null, Dashed, box);
        }

        // Handles show only on a live draft while a grip is held or hovered.
        if (!draw.Live || draw.Held == RectangleGrip.None && draw.Over == RectangleGrip.None)
            return;

        RectangleGrip grip = draw.Held != RectangleGrip.None ? draw.Held : draw.Over;

        foreach ((RectangleGrip held, Rect handle) in draw.Handles(FromShown))
        {
            // Handles too small to inset are skipped; the white inner frame sits one unit inside
            // the dark one.
            if (handle.Width < 2 || handle.Height < 2)
                continue;

            dc.DrawRectangle(held == grip ? HandleLit : null, Dark, handle);
            dc.DrawRectangle(null, Light,
                new Rect(handle.X + 1, handle.Y + 1, handle.Width - 2, handle.Height - 2));
        }
    }

    /// <summary>
    /// Combines new rings with the part's selection. With no operation the list is replaced. Add
    /// and Subtract are appended, and a missing list is created first.
    /// </summary>
    private void PutToSelection(IReadOnlyList<IReadOnlyList<NormPoint>> rings, SelectionOp? op, SelectOptions options)
    {
        if (_key is null)
            return;

        // Subtracting from nothing is refused and reported.
        if (op == SelectionOp.Subtract && SelectionOf() is null)
        {
            Redraw();
            Said?.Invoke("Nothing selected on " + _name + " to take away from");
            return;
        }

        SelectionShape shape = new(rings, op ?? SelectionOp.Add, options.Antialias, options.FeatherNow);

        if (op is null || !_selections.TryGetValue(_key, out List<SelectionShape>? shapes))
            _selections[_key] = shapes = [];
        shapes.Add(shape);

        _selectionEdits++;
        Redraw();
        Said?.Invoke(op switch
        {
            SelectionOp.Add => "Added to the selection on " + _name,
            SelectionOp.Subtract => "Taken away from the selection on " + _name,
            _ => "Selected on " + _name,
        });
    }

    private void GiveUpLasso()
    {
        _lasso = null;
        _view.ReleaseMouseCapture();
        Redraw();
    }

    /// <summary>
    /// Removes the last point; with one point or fewer the lasso is given up.
    /// </summary>
    private void LassoBack()
    {
        if (_lasso is not { } draw)
            return;

        if (draw.Points.Count <= 1)
        {
            GiveUpLasso();

            return;
        }

        draw.Points.RemoveAt(draw.Points.Count - 1);
        Redraw();
    }

    private void SelectNone()
    {
        _lasso = null;
        _wand = null;
        _rectangle = null;

        // Reports only when a selection was actually removed; drafts are dropped either way.
        if (_key is null || !_selections.Remove(_key))
        {
            Redraw();
            return;
        }

        _selectionEdits++;
        Redraw();
        Said?.Invoke("Nothing selected on " + _name);
    }

    private void SelectAll()
    {
        if (_key is null)
            return;

        _lasso = null;
        _wand = null;
        _rectangle = null;

        // Replaces the selection with one shape covering the whole part.
        _selections[_key] = [WholePart()];
        _selectionEdits++;
        Redraw();
        Said?.Invoke("All of " + _name + " selected");
    }

    private void InvertSelection()
    {
        if (_key is null)
            return;

        List<SelectionShape>? source = SelectionOf();

        _lasso = null;
        _wand = null;
        _rectangle = null;

        // The whole part comes first, then each shape with its operation turned: Subtract becomes
        // Add and any other becomes Subtract. For example [Add A, Subtract B] becomes [Whole,
        // Subtract A, Add B].
        _selections[_key] = source is null
            ? [WholePart()]
            : [WholePart(), .. source.Select(s => s with { Op = s.Op == SelectionOp.Subtract ? SelectionOp.Add : SelectionOp.Subtract })];
        _selectionEdits++;
        Redraw();
        Said?.Invoke("The selection on " + _name + " inverted");
    }

    // --- The wand -----------------------------------------------------------------

    private void WandDown(Point at)
    {
        // Needs live pixels to search; nothing happens without a loaded part.
        if (_live is null)
            return;

        (double X, double Y) p = Pixel(at);
        bool anywhere = Settings.Tool == RetouchTool.SimilarColours;

        // The search runs on a copy of the pixels taken at the press, seeded at the floored pixel
        // under the pointer. Diagonal steps apply only to the magic wand; similar colours searches
        // the whole part.
        _wand = new WandPress(_key!, OpOf(Keyboard.Modifiers), at, Settings.ThresholdOf(Settings.Tool),
            (byte[])_pixels.Clone(), _width, _height, _width * 3, ((int)Math.Floor(p.X), (int)Math.Floor(p.Y)),
            Settings.SelectOptionsOf(Settings.Tool).Antialias,
            !anywhere && Settings.WandDiagonal)
        { Anywhere = anywhere };
        _view.CaptureMouse();
        PumpWand(_wand);
    }

    private void WandMove(Point at)
    {
        if (_wand is not { Released: false } press)
            return;

        // Dragging sets the threshold to the start value plus half the summed x and y movement,
        // rounded and clamped to 0–255. Starting at 32 and dragging 20 right and 10 down gives 47.
        double threshold = Math.Clamp(Math.Round(press.StartThreshold + ((at.X - press.Start.X) + (at.Y - press.Start.Y)) / 2), 0, 255);

        if (threshold == press.Threshold)
            return;

        press.Threshold = threshold;
        // The new threshold is saved to the settings, so the next press starts from it.
        Settings.SetThreshold(press.Anywhere ? RetouchTool.SimilarColours : RetouchTool.MagicWand, threshold);
        _tools.Refresh();
        Said?.Invoke($"Threshold {threshold}");
        PumpWand(press);
    }

    private void WandUp()
    {
        if (_wand is not { Released: false } press)
            return;

        // Marks the press released; PumpWand commits once the search matches the final threshold.
        press.Released = true;
        _view.ReleaseMouseCapture();
        PumpWand(press);
    }

    private void GiveUpWand()
    {
        _wand = null;
        _view.ReleaseMouseCapture();
        Redraw();
    }

    /// <summary>
    /// Runs one search at a time and loops until the result matches the current threshold.
    /// Thresholds set during a search are picked up by the next pass, and intermediate ones are
    /// skipped. A call while a search runs returns at once.
    /// </summary>
    private async void PumpWand(WandPress press)
    {
        if (press.Running)
            return;

        try
        {
            while (press.Found?.Item1 != press.Threshold)
            {
                double threshold = press.Threshold;
                press.Running = true;

                List<List<(double X, double Y)>> found = await Task.Run(() => SimilarColours.Area(press.Pixels, press.Width, press.Height, press.Stride,
                    press.Seed.X, press.Seed.Y, threshold, press.Antialias,
                    null, press.Diagonal, press.Anywhere));

                press.Running = false;

                // A press that was replaced or given up stops without touching the wand.
                if (_wand != press)
                    return;

                // Rings come back in part pixels and are stored normalised by the part's size.
                press.Found = (threshold, found.Select(ring => ring.Select(p => new NormPoint(p.X / press.Width, p.Y / press.Height)).ToList()).ToList());
                Redraw();
            }
        }
        catch (Exception ex)
        {
            press.Running = false;
            _wand = null;

            Serilog.Log.Error(ex, "The magic wand could not select on {Part}", _name);
            Said?.Invoke("The similar colours could not be selected: " + ex.Message);
            Redraw();

            return;
        }

        // Commits only if the release has happened and the press is still current.
        if (press.Released && _wand == press)
            CommitWand(press);
    }

    private void CommitWand(WandPress press)
    {
        _wand = null;

        // A result for another part, or an empty one, leaves the selection unchanged.
        if (press.Page != _key || press.Found is not { } found || found.Item2 is not { Count: > 0 })
        {
            Redraw();
            return;
        }

        // Options follow the tool: by-colour settings for similar colours, wand settings for the
        // magic wand.
        PutToSelection(found.Item2.Select(ring => (IReadOnlyList<NormPoint>)ring.Select(_map!.ToScan).ToList()).ToList(), press.Op,
            press.Anywhere ? Settings.ByColour : Settings.Wand);
    }

    // --- Filling a region ----------------------------------------------------------

    private async void FillAt(Point at)
    {
        // Runs only with a part and live bitmap loaded, and ignores presses while a fill search is
        // running.
        if (_filling || _key is not { } key || _live is null)
            return;

        Bgr colour = Settings.FillBackground ? Settings.Background : Settings.Foreground;
        bool clears = Settings.ClearOf(Settings.FillBackground);
        List<SelectionShape>? selection = SelectionOf();

        // In selection mode the selection, or the whole part when there is none, is filled without
        // any colour search.
        if (Settings.FillArea == FillArea.Selection)
        {
            AddFill(selection is null ? [WholePart()] : [.. selection], colour, Settings.FillOpacity, (selection is null ? "Part" : "Selection") + (clears ? " made transparent" : " filled") + " on " + _name, clears);
            return;
        }

        // Copies everything the background search needs, so changes to the fields during the await
        // do not reach it.
        int width = _width;
        int height = _height;
        int stride = _width * 3;
        var pixels = (byte[])_pixels.Clone();
        (double X, double Y) seed = Pixel(at);
        double threshold = Settings.FillThreshold;
        bool antialias = Settings.FillAntialias;
        CutMapping map = _map!;
        // The selection in part coordinates limits the search to selected pixels.
        List<SelectionShape>? within = selection?.Select(s => s.Mapped(map.FromScan)).ToList();

        _filling = true;
        Said?.Invoke("Finding the similar colours on " + _name + "…");

        try
        {
            List<List<(double X, double Y)>> rings = await Task.Run(() =>
            {
                (float[], int, int, int, int)? coverage = within is null ? null : RegionCoverage.Of(within, width, height, 1);

                return SimilarColours.Area(pixels, width, height, stride, (int)Math.Floor(seed.X), (int)Math.Floor(seed.Y), threshold, antialias, coverage, false, false);
            });

            // A result for a part no longer loaded is dropped.
            if (_key != key)
                return;

            if (rings.Count == 0)
            {
                Said?.Invoke("Nothing to fill there");
                return;
            }

            // The found area becomes a shape in scan coordinates. It is added on its own, or
            // intersected after the selection's shapes so the fill stays inside them.
            SelectionShape area = new(rings.Select(ring => (IReadOnlyList<NormPoint>)ring.Select(p => map.ToScan(new NormPoint(p.X / width, p.Y / height))).ToList()).ToList(), selection is null ? SelectionOp.Add : SelectionOp.Intersect, antialias, 0);
            List<SelectionShape> region = selection is null ? [area] : [.. selection, area];

            AddFill(region, colour, Settings.FillOpacity, $"Similar colours {(clears ? "made transparent" : "filled")} on {_name}", clears);
        }
        catch (Exception ex)
        {
            Serilog.Log.Error(ex, "Could not fill the similar colours on {Part}", _name);
            Said?.Invoke("The similar colours could not be filled: " + ex.Message);
        }
        finally
        {
            _filling = false;
        }
    }

    /// <summary>
    /// Makes the selection transparent as a full-opacity clearing fill. Returns false with no
    /// selection, so Delete goes on to other handling.
    /// </summary>
    private bool DeleteSelection()
    {
        if (SelectionOf() is not { } selection)
            return false;

        AddFill([.. selection], Settings.Background, 1, "Selection made transparent on " + _name, clears: true);
        return true;
    }

    /// <summary>
    /// A square reaching 0.01 beyond each edge of the part, in scan coordinates, so the border
    /// pixels lie inside it.
    /// </summary>
    private SelectionShape WholePart() =>
        new([[.. new NormPoint[] { new(-0.01, -0.01), new(1.01, -0.01), new(1.01, 1.01), new(-0.01, 1.01) }.Select(_map!.ToScan)]], SelectionOp.Add, false, 0);

    private void AddFill(List<SelectionShape> region, Bgr colour, double opacity, string status, bool clears = false)
    {
        if (_key is not { } key)
            return;

        // A fill is a stroke with no points, size 0 and hardness 1, whose region carries the area;
        // its colour is stored through Kept.
        var stroke = new RetouchStroke(RetouchTool.Fill, [], 0, 1, opacity, Kept(colour), Dpi, null, region, clears, !clears);
        _strokes.Add(stroke);
        _redo.Remove(key);

        PaintFillLive(stroke);
        Commit(status);
    }

    /// <summary>
    /// Returns true when the key was handled. With no part loaded, only Esc for a waiting
    /// eyedropper is considered.
    /// </summary>
    public bool KeyDown(KeyEventArgs e)
    {
        if (_key is null && !(e.Key == Key.Escape && _eyedropper is not null))
            return false;

        ModifierKeys modifiers = Keyboard.Modifiers;

        // Esc undoes one thing at a time, in this order: a pending sample, then a rectangle, lasso
        // or wand draft, then the eyedropper, level pick, the Levels tool, and last the selection.
        if (e.Key == Key.Escape)
        {
            if (_sampleFrom is not null)
            {
                _sampleFrom = null;
                _view.ReleaseMouseCapture();
                Redraw();
                return true;
            }

            if (_eyedropper is null && _rectangle is not null)
            {
                GiveUpRectangle();
                return true;
            }

            if (_eyedropper is null && _lasso is not null)
            {
                GiveUpLasso();
                return true;
            }

            if (_eyedropper is null && _wand is not null)
            {
                GiveUpWand();
                return true;
            }

            if (CancelEyedropper())
                return true;

            if (_levelPick is not null)
            {
                EndLevelPick();
                Said?.Invoke("");
                return true;
            }

            if (Settings.Tool == RetouchTool.Levels)
            {
                _tools.CloseLevels();
                return true;
            }

            if (SelectionOf() is not null)
            {
                SelectNone();
                return true;
            }

            return false;
        }

        // Enter keeps a live rectangle, but not while one of its grips is held.
        if (_rectangle is { Live: true } rectangle && rectangle.Held == RectangleGrip.None
                && modifiers == ModifierKeys.None && e.Key == Key.Enter)
        {
            KeepRectangle();
            return true;
        }

        // Backspace removes the lasso's last point and Enter closes it, only with no modifiers
        // held.
        bool drawingLasso = _lasso is not null && modifiers == ModifierKeys.None && (e.Key == Key.Back || e.Key == Key.Enter);

        if (drawingLasso)
        {
            if (e.Key == Key.Enter)
                CloseLasso();
            else
                LassoBack();
            return true;
        }

        if (modifiers == ModifierKeys.None && e.Key == Key.Delete && DeleteSelection())
            return true;

        if (modifiers == (ModifierKeys.Control | ModifierKeys.Shift) && e.Key == Key.A)
        {
            SelectNone();
            return true;
        }

        if (modifiers == ModifierKeys.Control && e.Key == Key.A)
        {
            SelectAll();
            return true;
        }

        if (modifiers == ModifierKeys.Control && e.Key == Key.I)
        {
            InvertSelection();
            return true;
        }

        if (modifiers == ModifierKeys.Control && e.Key == Key.Z)
        {
            UndoStroke();
            return true;
        }

        // Ctrl+Y and Ctrl+Shift+Z both redo; modifiers are compared exactly, so Ctrl+Z with Shift
        // is never taken as undo.
        if (modifiers == ModifierKeys.Control && e.Key == Key.Y
            || modifiers == (ModifierKeys.Control | ModifierKeys.Shift) && e.Key == Key.Z)
        {
            RedoStroke();
            return true;
        }

        if (_tools.HandleKey(e))
            return true;

        // Unhandled keys still redraw, because Render reads the modifiers for the Shift line
        // preview; KeyUp redraws for the same reason.
        Redraw();
        return false;
    }

    public void KeyUp() => Redraw();

    // --- Plumbing -------------------------------------------------------------------

    private void OnToolChanged(RetouchTool tool)
    {
        // Drafts belonging to other tools are dropped when the tool changes.
        if (tool != RetouchTool.Lasso)
            _lasso = null;

        if (_rectangle is not null && tool != (_rectangle.Ellipse ? RetouchTool.Ellipse : RetouchTool.Rectangle))
            _rectangle = null;

        if (tool != RetouchTool.MagicWand && tool != RetouchTool.SimilarColours)
            _wand = null;

        if (tool != RetouchTool.Levels)
            EndLevelPick();

        Redraw();
    }

    private void Redraw()
    {
        // Keeps the select-none control in step with whether this part has a selection, then asks
        // the view to draw its marks.
        _tools.CanSelectNone = SelectionOf() is not null;

        _view.DrawMarks();
    }

    public void Render(DrawingContext dc)
    {
        // With no part loaded, only the eyedropper's sample circle can show.
        if (_key is not { } key)
        {
            DrawSampleCircle(dc);
            return;
        }

        DrawSelection(dc, key);
        DrawLasso(dc, key);
        DrawRectangle(dc);

        RetouchTool tool = Settings.Tool;

        // The straight-line preview shows only while hovering with Shift held, no stroke in
        // progress and a pen tool.
        if (_drawing is null && _over && RetouchTools.HasPen(tool) && Keyboard.Modifiers.HasFlag(ModifierKeys.Shift) && LineFrom() is { } lineFrom)
        {
            Point lineTo = LineTo(lineFrom, _mouse);
            dc.DrawLine(DarkWide, lineFrom, lineTo);
            dc.DrawLine(Light, lineFrom, lineTo);
        }

        if ((tool == RetouchTool.Clone || tool == RetouchTool.Heal) && _cloneSource is { Key: var page, At: var scan } && page == key)
        {
            NormPoint mouse = At(_mouse);
            // During a stroke the source cross follows the pointer at the clone offset; otherwise
            // it sits on the stored source.
            Point at = _drawing is not null
                ? Screen(new NormPoint(mouse.X + _drawingOffset.X, mouse.Y + _drawingOffset.Y))
                : Screen(_map!.FromScan(scan));

            foreach (Pen cross in new[] { DarkWide, Light })
            {
                dc.DrawLine(cross, new Point(at.X - 7, at.Y), new Point(at.X + 7, at.Y));
                dc.DrawLine(cross, new Point(at.X, at.Y - 7), new Point(at.X, at.Y + 7));
            }
        }

        // The pen outline is scaled from part pixels to screen units and hidden while the
        // eyedropper waits.
        if (_over && RetouchTools.HasPen(tool) && _eyedropper is null)
            MagnifierCapture.DrawPen(dc, _mouse, Settings.PenOf(tool).Size * _view.ScreenPerPixel, Dark, Light);

        DrawSampleCircle(dc);
    }

    private void DrawSampleCircle(DrawingContext dc)
    {
        if (_sampleFrom is not { } from)
            return;

        // The circle's radius is the drag length, in screen units.
        double r = (_mouse - from).Length;

        if (r < SampleDrag)
            return;

        // Dark and light rings half a unit either side of the radius: r 10 draws radii 10.5 and
        // 9.5.
        dc.DrawEllipse(null, DarkWide, from, (2 * r + 1) / 2, (2 * r + 1) / 2);
        dc.DrawEllipse(null, Light, from, (2 * r - 1) / 2, (2 * r - 1) / 2);
    }

    private void DrawSelection(DrawingContext dc, string key)
    {
        List<List<NormPoint>> rings = [];

        (List<List<NormPoint>> Rings, bool Replaces)? wand = _wand is { Found: { } found } press && press.Page == key
            ? (found.Item2, press.Op is null)
            : null;

        // A wand preview that would replace the selection hides the current outline; an adding or
        // subtracting preview is drawn with it.
        if (wand is not { Replaces: true } && OutlineOf(key) is { } outline)
            rings.AddRange(outline);

        if (wand is { } shown)
            rings.AddRange(shown.Rings);

        if (rings.Count == 0)
        {
            // Nothing to outline stops the marching ants.
            _ants?.Stop();

            return;
        }

        StreamGeometry geometry = new();

        using (StreamGeometryContext sgc = geometry.Open())
            foreach (List<NormPoint> ring in rings.Where(ring => ring.Count > 0))
            {
                sgc.BeginFigure(Screen(ring[0]), isFilled: false, isClosed: true);
                sgc.PolyLineTo(ring.Skip(1).Select(Screen).ToList(), isStroked: true, isSmoothJoin: false);
            }

        geometry.Freeze();
        dc.DrawGeometry(null, Light, geometry);
        // A new pen is made on each render because its dash offset changes with every timer tick.
        dc.DrawGeometry(null, new Pen(Brushes.Black, 1) { DashStyle = new DashStyle([4, 4], _antsOffset) }, geometry);
        MarchAnts();
    }

    /// <summary>
    /// Creates the timer once. Each tick moves the dashes one unit, wrapping at 8, the length of
    /// one dash and one gap. The timer stops itself once no part is loaded or the view belongs to
    /// another retouch.
    /// </summary>
    private void MarchAnts()
    {
        if (_ants is null)
        {
            _ants = new DispatcherTimer(DispatcherPriority.Render) { Interval = TimeSpan.FromMilliseconds(150) };
            _ants.Tick += (_, _) =>
            {
                if (_key is null || _view.Retouch != this)
                {
                    _ants.Stop();
                    return;
                }

                _antsOffset = (_antsOffset + 1) % 8;
                _view.DrawMarks();
            };
        }

        if (!_ants.IsEnabled)
            _ants.Start();
    }

    /// <summary>
    /// Traces the selection's outline in part coordinates and caches it until the part or the edit
    /// count changes.
    /// </summary>
    private List<List<NormPoint>>? OutlineOf(string key)
    {
        if (SelectionOf() is not { } shapes)
            return null;

        if (_outline is { } cached && cached.Page == key && cached.Edit == _selectionEdits)
            return cached.Outline;

        List<SelectionShape> resolved = [.. shapes.Select(s => s.Mapped(_map!.FromScan))];
        List<List<NormPoint>> traced = RegionTrace.Outline(resolved, _width, _height);
        _outline = (key, _selectionEdits, traced);

        return traced;
    }

    private void DrawLasso(DrawingContext dc, string key)
    {
        if (_lasso is not { } draw || draw.Page != key)
            return;

        // The lasso stays an open line on screen; it closes only through CloseLasso.
        List<Point> at = [.. draw.Points.Select(Screen)];

        StreamGeometry geometry = new();
        using (StreamGeometryContext sgc = geometry.Open())
        {
            sgc.BeginFigure(at[0], isFilled: false, isClosed: false);
            sgc.PolyLineTo(at.Skip(1).ToList(), isStroked: true, isSmoothJoin: false);
        }

        geometry.Freeze();

        dc.DrawGeometry(null, DarkWide, geometry);
        dc.DrawGeometry(null, Light, geometry);

        bool snapping = _over && draw.NearStart(_mouse, Screen);

        // A rubber band runs to the pointer while hovering between clicks, or to the start point
        // while snapping.
        if (_over && !draw.Held || snapping)
        {
            Point to = snapping ? at[0] : _mouse;

            dc.DrawLine(DarkWide, at[^1], to);
            dc.DrawLine(Light, at[^1], to);
        }

        // The start marker grows from 9 to 13 units and turns yellow when a release or click would
        // close the lasso.
        int mark = snapping ? 13 : 9;
        dc.DrawRectangle(snapping ? Brushes.Yellow : Brushes.White,
            Dark, new Rect(at[0].X - mark / 2.0, at[0].Y - mark / 2.0, mark, mark));
    }

    /// <summary>
    /// Upper-cases only the first character; an empty string comes back unchanged.
    /// </summary>
    private static string Capitalised(string text) =>
        text is not [] ? char.ToUpperInvariant(text[0]) + text[1..] : text;

    /// <summary>
    /// Freezes the object and returns it, so static fields can be built in one expression.
    /// </summary>
    private static T Frozen<T>(T freezable) where T : Freezable
    {
        freezable.Freeze();

        return freezable;
    }
}
