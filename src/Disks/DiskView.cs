using System.Globalization;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using ArchiveTools.Shared.Processing;
using ArchiveTools.Shared.Processing.Imaging;

namespace DiskScan.Disks;

/// <summary>
/// Shows a scan, a cut or a stitch's pieces fitted to the control, measured in mm from the
/// picture's top left corner: the frames on a scan, a label's or crop's frame, a sleeve's flaps,
/// the joins, the ruler and the arcs, each with its tool (DiskView.Input.cs). It hosts the retouch,
/// which draws its marks over the picture and takes the mouse and keys while it holds the view.
/// </summary>
public sealed partial class DiskView : FrameworkElement
{
    private static readonly Pen Halo = Frozen(new Pen(new SolidColorBrush(Color.FromArgb(160, 0, 0, 0)), 4));
    private static readonly Pen FramePen = Frozen(new Pen(Brushes.DodgerBlue, 2));
    private static readonly Pen ListedPen = Frozen(new Pen(Brushes.LimeGreen, 2));
    private static readonly Pen PickedPen = Frozen(new Pen(Brushes.Orange, 2));
    private static readonly Pen LabelPen = Frozen(new Pen(Brushes.Gold, 2));
    private static readonly Pen JoinPen = Frozen(new Pen(Brushes.Magenta, 1) { DashStyle = new DashStyle([6, 4], 0) });
    private static readonly Pen RulerPen = Frozen(new Pen(Brushes.Yellow, 2));
    private static readonly Pen ArcPen = Frozen(new Pen(Brushes.White, 1.5) { DashStyle = new DashStyle([2, 3], 0) });
    private static readonly Brush TextBack = Frozen(new SolidColorBrush(Color.FromArgb(170, 0, 0, 0)));

    private BitmapSource? _picture;
    private Size _mm;
    private double _dpi = 96;
    // The view's own turn in degrees, clockwise: quarters from TurnView and the side turned by hand.
    private double _turn;
    private double? _pieceTurn;
    private List<DiskFrame> _frames = [];
    private List<(BitmapSource Picture, DiskFrame Frame, StitchSnap.Paper Paper)> _pieces = [];
    private List<int> _picked = [];
    private int _taken = -1;
    private List<List<Point>> _outlines = [];
    private List<double> _joins = [];
    private IReadOnlyDictionary<int, int> _listed = new Dictionary<int, int>();
    private IReadOnlyDictionary<int, string> _listedNames = new Dictionary<int, string>();
    private (int Index, DiskFrame? Frame, BitmapSource Picture)? _cut;
    private int _paintedLayer = -1;
    private BitmapSource? _paintedPicture;
    private (Point A, Point B)? _ruler;
    private DiskRetouch? _retouch;
    private readonly DrawingVisual _marks = new();
    private bool _framing, _labelling, _outlining, _measuring, _sizing, _drawsFrames, _arcs, _arcTool;
    private string _labelName = "Label";

    public DiskView()
    {
        Focusable = true;
        ClipToBounds = true;
        AddVisualChild(_marks);
    }

    // --- Events ----------------------------------------------------------------------------------

    /// <summary>The frames, or a stitch's pieces, were drawn, moved, sized, turned or taken off.</summary>
    public event EventHandler<IReadOnlyList<DiskFrame>>? FramesChanged;
    /// <summary>A frame was taken off; its index is the one it had.</summary>
    public event EventHandler<int>? FrameRemoved;
    /// <summary>Another frame or piece, or none, is taken or picked.</summary>
    public event EventHandler? FrameTaken;
    /// <summary>A frame of a scan was let go after drawing, moving or sizing it, without Alt held.</summary>
    public event EventHandler<int>? FrameLetGo;
    /// <summary>The frames picked were dragged out of the view.</summary>
    public event EventHandler<IReadOnlyList<int>>? DraggedOut;
    /// <summary>The label's frame was dragged out of the view, with CarriesLabel on.</summary>
    public event EventHandler? LabelDraggedOut;
    /// <summary>The picture was dragged out of the view, with CarriesPicture on.</summary>
    public event EventHandler? StitchDraggedOut;
    /// <summary>A flap was outlined, moved or taken off; all outlines in mm.</summary>
    public event EventHandler<IReadOnlyList<IReadOnlyList<Point>>>? OutlinesChanged;
    /// <summary>A kind was chosen from a frame's menu: the frame's index and the kind.</summary>
    public event EventHandler<(int Frame, DiskKind Kind)>? TypeChosen;
    /// <summary>A piece let go snapped to another: the one moved and the one it met.</summary>
    public event EventHandler<(int, int)>? PieceSnapped;
    /// <summary>A piece is asked back where the automatic join puts it.</summary>
    public event EventHandler<int>? BackToAutomatic;
    /// <summary>What the tool in use wants done next.</summary>
    public event EventHandler<string>? HintChanged;
    /// <summary>The turn shown (TurnShown) may have changed.</summary>
    public event EventHandler? TurnChanged;
    /// <summary>The side shown was turned by hand (arcs, angle, ruler), by these degrees clockwise.</summary>
    public event EventHandler<double>? SideTurned;
    /// <summary>The ruler was drawn, moved or given up.</summary>
    public event EventHandler? RulerChanged;
    /// <summary>Enter with the ruler drawn: straighten along it.</summary>
    public event EventHandler? StraightenWanted;
    /// <summary>Pieces came or went (Stitching).</summary>
    public event EventHandler? LayersChanged;

    // --- State -----------------------------------------------------------------------------------

    /// <summary>The frames are shown, and can be picked and moved.</summary>
    public bool Framing { get => _framing; set { _framing = value; Redraw(); } }
    /// <summary>The frames are a label's or a crop's: one at most, named LabelName, not snapped.</summary>
    public bool Labelling { get => _labelling; set { _labelling = value; Redraw(); } }
    /// <summary>The flaps' outlines are shown and drawn.</summary>
    public bool Outlining
    {
        get => _outlining;
        set
        {
            _outlining = value;
            _draft = null;
            if (value) Hint(OutlineHint);
            Redraw();
        }
    }
    /// <summary>The ruler tool: a drag draws the ruler.</summary>
    public bool Measuring
    {
        get => _measuring;
        set
        {
            _measuring = value;
            if (!value && _ruler is not null) GiveUpRuler();
            Redraw();
        }
    }
    /// <summary>The taken frame shows grips to size it by.</summary>
    public bool Sizing { get => _sizing; set { _sizing = value; Redraw(); } }
    /// <summary>A drag off the frames draws a new one.</summary>
    public bool DrawsFrames { get => _drawsFrames; set { _drawsFrames = value; Redraw(); } }
    /// <summary>The arcs round the frame or piece taken are shown, and their spheres turn it.</summary>
    public bool Arcs { get => _arcs; set { _arcs = value; Redraw(); } }
    /// <summary>The arcs tool: any drag turns the frame taken, or else the side shown.</summary>
    public bool ArcTool { get => _arcTool; set { _arcTool = value; Redraw(); } }
    /// <summary>Pieces let go snap to the edges of the others.</summary>
    public bool SnapOn { get; set; }
    /// <summary>The label's frame can be dragged out of the view.</summary>
    public bool CarriesLabel { get; set; }
    /// <summary>The picture can be dragged out of the view.</summary>
    public bool CarriesPicture { get; set; }
    /// <summary>The name written on a label's frame.</summary>
    public string LabelName { get => _labelName; set { _labelName = value; Redraw(); } }
    /// <summary>The kinds a frame's menu offers, with their names.</summary>
    public IReadOnlyList<(DiskKind Kind, string Name)> TypeChoices { get; set; } = [];
    /// <summary>The kinds of ready frames the menu off the frames offers to add.</summary>
    public IReadOnlyList<(DiskKind Kind, string Name)> ReadyChoices { get; set; } = [];

    /// <summary>How far the side shown was turned to stand upright, in degrees; null when no side is shown.</summary>
    public double? PieceTurn
    {
        get => _pieceTurn;
        set
        {
            _pieceTurn = value;
            TurnChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>The angle of the frame or piece taken, else PieceTurn; clockwise.</summary>
    public double? TurnShown => TakenFrame?.Angle ?? _pieceTurn;

    /// <summary>The retouch that holds the view: it gets the mouse and keys and draws its marks.</summary>
    public DiskRetouch? Retouch
    {
        get => _retouch;
        set
        {
            _retouch = value;
            if (value is null) Cursor = null;
            DrawMarks();
        }
    }

    /// <summary>The piece painted on, whose picture ShowLayerPicture replaces; -1 for the whole picture.</summary>
    public int PaintedLayer => _paintedLayer;
    public bool HasPicture => _picture is not null || _pieces.Count > 0;
    /// <summary>The picture is kept on screen until the next Show.</summary>
    public bool Holding { get; private set; }
    /// <summary>A stitch's pieces are shown, to move and turn.</summary>
    public bool Stitching => _pieces.Count > 0;
    /// <summary>The frame or piece taken, -1 for none.</summary>
    public int Taken => _taken;
    public bool HasTaken => TakenFrame is not null;
    /// <summary>The frames picked.</summary>
    public IReadOnlyList<int> Picked => _picked.ToList();
    /// <summary>The size of the frame taken in mm; none for a piece.</summary>
    public Size? TakenSize => !Stitching && TakenFrame is { } f ? new Size(f.Width, f.Height) : null;
    /// <summary>The flaps' outlines, in mm.</summary>
    public IReadOnlyList<IReadOnlyList<Point>> Outlines => [.. _outlines.Select(o => (IReadOnlyList<Point>)o.ToList())];
    /// <summary>What is shown, a new object with each picture and each turn of the view.</summary>
    public object? Shown { get; private set; }
    /// <summary>The picture shown, or the piece painted on.</summary>
    public BitmapSource? ShownPicture => _paintedLayer >= 0 && _paintedLayer < _pieces.Count
        ? _paintedPicture ?? _pieces[_paintedLayer].Picture : _picture;
    /// <summary>Screen units to one of the picture's pixels at its dpi.</summary>
    public double ScreenPerPixel => PerMm * 25.4 / _dpi;

    /// <summary>The ruler's slant off level on screen, in degrees within ±45; null with no ruler.</summary>
    public double? RulerAngle
    {
        get
        {
            if (_ruler is not { } r || r.A == r.B) return null;
            var along = OnScreen(r.B) - OnScreen(r.A);
            return Square(Math.Atan2(along.Y, along.X) * 180 / Math.PI);
        }
    }

    /// <summary>The frame or piece taken, live.</summary>
    private DiskFrame? TakenFrame => _taken < 0 ? null
        : Stitching ? (_taken < _pieces.Count ? _pieces[_taken].Frame : null)
        : _framing && _taken < _frames.Count ? _frames[_taken] : null;

    /// <summary>An angle brought within a quarter turn of upright: within ±45 degrees.</summary>
    public static double Square(double angle) => angle - 90 * Math.Round(angle / 90);

    // --- Showing ---------------------------------------------------------------------------------

    /// <summary>
    /// Shows a picture, its size in mm and its dpi, or nothing; what was shown over the last one goes.
    /// </summary>
    public void Show(BitmapSource? picture, Size mm = default, double dpi = 0)
    {
        bool stitched = Stitching, picked = _taken >= 0 || _picked.Count > 0;
        EndDrag();
        _picture = picture;
        _dpi = dpi > 0 ? dpi : 96;
        _mm = mm;
        _pieces = [];
        _frames = [];
        _outlines = [];
        _draft = null;
        _joins = [];
        _listed = new Dictionary<int, int>();
        _listedNames = new Dictionary<int, string>();
        _cut = null;
        _ruler = null;
        _paintedLayer = -1;
        _paintedPicture = null;
        _turn = 0;
        _pieceTurn = null;
        _picked = [];
        _taken = -1;
        Holding = false;
        CarriesLabel = false;
        Shown = picture is null ? null : new object();
        Redraw();
        if (picked) FrameTaken?.Invoke(this, EventArgs.Empty);
        if (stitched) LayersChanged?.Invoke(this, EventArgs.Empty);
        TurnChanged?.Invoke(this, EventArgs.Empty);
        RulerChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Shows frames on the picture, in mm from its top left; the picks still there stay.</summary>
    public void ShowFrames(IReadOnlyList<DiskFrame> frames)
    {
        EndDrag();
        _frames = [.. frames.Select(f => f.Copy())];
        KeepPicks(_frames.Count);
        Redraw();
    }

    /// <summary>Shows the flaps' outlines, in mm from the picture's top left.</summary>
    public void ShowOutlines(IEnumerable<IReadOnlyList<Point>> outlines)
    {
        EndDrag();
        _outlines = [.. outlines.Select(o => o.ToList())];
        _draft = null;
        Redraw();
    }

    /// <summary>
    /// Shows a stitch's pieces to move and turn: each picture in its frame on a sheet of the size
    /// given, in mm, at the dpi given. A piece taken among the last pieces stays; none is painted on.
    /// </summary>
    public void ShowPieces(IReadOnlyList<(BitmapSource Picture, DiskFrame Frame, StitchSnap.Paper Paper)> pieces, Size bounds, double dpi)
    {
        EndDrag();
        if (!Stitching)
        {
            // Frames taken on a picture are no pieces of a stitch.
            _turn = 0;
            _pieceTurn = null;
            Pick([], -1);
        }
        _picture = null;
        _mm = bounds;
        _dpi = dpi > 0 ? dpi : 96;
        _pieces = [.. pieces.Select(p => (p.Picture, p.Frame.Copy(), p.Paper))];
        _frames = [];
        _outlines = [];
        _cut = null;
        _paintedLayer = -1;
        _paintedPicture = null;
        Holding = false;
        Shown = new object();
        KeepPicks(_pieces.Count);
        Redraw();
        LayersChanged?.Invoke(this, EventArgs.Empty);
        TurnChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Shows level lines where a stitch's strips join, in mm from the top.</summary>
    public void ShowJoins(IEnumerable<double> joins)
    {
        _joins = [.. joins];
        Redraw();
    }

    /// <summary>Marks the frames already listed: by index, the item's number and what it is called.</summary>
    public void ShowListed(IReadOnlyDictionary<int, int> listed, IReadOnlyDictionary<int, string> names)
    {
        _listed = listed;
        _listedNames = names;
        Redraw();
    }

    /// <summary>Shows a piece cut out in its frame, upright turned back to lie as on the picture; -1 or none takes it off.</summary>
    public void ShowCutInFrame(int index, DiskFrame? frame, BitmapSource? picture)
    {
        _cut = index < 0 || picture is null ? null : (index, frame?.Copy(), picture);
        Redraw();
    }

    /// <summary>Paints on the piece of this index: its picture is the next one ShowLayerPicture gives.</summary>
    public void PaintLayer(int index)
    {
        _paintedLayer = index;
        _paintedPicture = null;
        Redraw();
    }

    /// <summary>The picture of the piece painted on, as painted.</summary>
    public void ShowLayerPicture(BitmapSource picture)
    {
        _paintedPicture = picture;
        Redraw();
    }

    /// <summary>Keeps the picture on screen, until the next Show replaces it.</summary>
    public void Hold() => Holding = true;

    /// <summary>Fits the view within the inset given.</summary>
    public void SetIn(Thickness inset) => Margin = inset;

    /// <summary>Turns the view a quarter; what is on it turns with it.</summary>
    public void TurnView(bool clockwise)
    {
        _turn += clockwise ? 90 : -90;
        if (HasPicture) Shown = new object();
        Redraw();
        if (_ruler is not null) RulerChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>The frame of this index, a copy; null when there is none.</summary>
    public DiskFrame? Frame(int index) => index >= 0 && index < _frames.Count ? _frames[index].Copy() : null;

    /// <summary>Takes the frame or piece of this index alone; one not there takes none.</summary>
    public void Take(int index)
    {
        if (index >= 0 && index < (Stitching ? _pieces.Count : _frames.Count)) Pick([index], index);
        else Pick([], -1);
    }

    /// <summary>Puts a frame where one was found, and says the frames changed.</summary>
    public void Snap(int index, DiskFrame frame)
    {
        if (index < 0 || index >= _frames.Count) return;
        var snapped = frame.Copy();
        snapped.KeepBackground = _frames[index].KeepBackground;
        _frames[index] = snapped;
        Redraw();
        Changed();
    }

    /// <summary>Sizes the frame taken about its centre, in mm.</summary>
    public void SetTakenSize(double width, double height)
    {
        if (TakenSize is not { } size || width <= 0 || height <= 0 || size == new Size(width, height)) return;
        var frame = TakenFrame!;
        (frame.Width, frame.Height, frame.Corners) = (width, height, null);
        Redraw();
        Changed();
    }

    /// <summary>Turns the frame or piece taken to this angle, else the side shown; clockwise degrees.</summary>
    public void SetTurn(double degrees)
    {
        if (TurnShown is not { } now || now == degrees) return;
        TurnTo(degrees);
        if (TakenFrame is not null) Changed();
        else SideTurned?.Invoke(this, degrees - now);
    }

    /// <summary>Turns the piece taken a quarter.</summary>
    public void TurnTaken(bool clockwise)
    {
        if (TakenFrame is not { } frame) return;
        frame.Rotate(clockwise ? 90 : -90);
        Redraw();
        Changed();
        TurnChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Turns the frame or piece taken to lie along the ruler, else the side shown so the ruler
    /// lies level; says why not when it cannot.
    /// </summary>
    public string? Straighten()
    {
        if (_ruler is not { } r || RulerAngle is not { } off)
            return "Drag the ruler along something that should be straight first.";
        if (TakenFrame is { } frame)
            SetTurn(frame.Angle + Square(Math.Atan2(r.B.Y - r.A.Y, r.B.X - r.A.X) * 180 / Math.PI - frame.Angle));
        else if (_pieceTurn is { } turn)
            SetTurn(turn - off);
        else
            return "Take a frame to straighten it.";
        RulerChanged?.Invoke(this, EventArgs.Empty);
        return null;
    }

    /// <summary>Takes the ruler off.</summary>
    public void GiveUpRuler()
    {
        _ruler = null;
        Redraw();
        RulerChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Adds a frame of this kind's ready size in the middle of the view, taken, and says the frames changed.</summary>
    public void AddReadyInView(DiskKind kind) => AddReady(kind, InMm(new Point(ActualWidth / 2, ActualHeight / 2)));

    /// <summary>The outlines of what is being dragged out, on the view's screen.</summary>
    public IReadOnlyList<IReadOnlyList<Point>> CarriedOutlines() => _carried;

    /// <summary>Draws the retouch's marks again, over the picture.</summary>
    public void DrawMarks()
    {
        using var dc = _marks.RenderOpen();
        _retouch?.Render(dc);
    }

    private void TurnTo(double degrees)
    {
        if (TakenFrame is { } frame) frame.Rotate(degrees - frame.Angle);
        else if (_pieceTurn is { } turn)
        {
            _turn += degrees - turn;
            _pieceTurn = degrees;
        }
        Redraw();
        TurnChanged?.Invoke(this, EventArgs.Empty);
    }

    private void AddReady(DiskKind kind, Point at)
    {
        if (!HasPicture) return;
        var (width, height) = DiskSizes.Ready(kind);
        // Upright on screen whichever way the view is turned.
        bool across = Math.Abs(Math.Round(_turn / 90)) % 2 == 1;
        _frames.Add(new DiskFrame
        {
            X = at.X, Y = at.Y, Width = across ? height : width, Height = across ? width : height,
            Angle = Square(-_turn), Kind = kind, ByHand = true,
        });
        Pick([_frames.Count - 1], _frames.Count - 1);
        Redraw();
        Changed();
    }

    /// <summary>Drops the picks beyond the count; says so when the taken one went.</summary>
    private void KeepPicks(int count)
    {
        var kept = _picked.Where(i => i < count).ToList();
        Pick(kept, _taken < count ? _taken : kept.LastOrDefault(-1));
    }

    private void Pick(List<int> picked, int taken)
    {
        if (taken == _taken && picked.SequenceEqual(_picked)) return;
        (_picked, _taken) = (picked, taken);
        Redraw();
        FrameTaken?.Invoke(this, EventArgs.Empty);
        TurnChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Says the frames, or the pieces, changed.</summary>
    private void Changed() => FramesChanged?.Invoke(this,
        Stitching ? [.. _pieces.Select(p => p.Frame.Copy())] : [.. _frames.Select(f => f.Copy())]);

    private void Hint(string hint) => HintChanged?.Invoke(this, hint);

    // --- Mapping: mm on the picture, normal points, screen ---------------------------------------

    /// <summary>Screen units to the mm, fitting the picture turned by the view's turn.</summary>
    private double PerMm
    {
        get
        {
            if (_mm.Width <= 0 || _mm.Height <= 0 || ActualWidth <= 0 || ActualHeight <= 0) return 0;
            double turn = _turn * Math.PI / 180, cos = Math.Abs(Math.Cos(turn)), sin = Math.Abs(Math.Sin(turn));
            return Math.Min(ActualWidth / (_mm.Width * cos + _mm.Height * sin), ActualHeight / (_mm.Width * sin + _mm.Height * cos));
        }
    }

    /// <summary>The picture's mm to the screen: about its middle, turned, scaled and centred.</summary>
    private Matrix Place()
    {
        var m = Matrix.Identity;
        m.Translate(-_mm.Width / 2, -_mm.Height / 2);
        m.Rotate(_turn);
        m.Scale(PerMm, PerMm);
        m.Translate(ActualWidth / 2, ActualHeight / 2);
        return m;
    }

    private Point OnScreen(Point mm) => Place().Transform(mm);

    private Point InMm(Point screen)
    {
        var m = Place();
        if (!m.HasInverse) return default;
        m.Invert();
        return m.Transform(screen);
    }

    /// <summary>A piece's own 0..1 square to the sheet's mm.</summary>
    private static Matrix Layer(DiskFrame f)
    {
        var m = Matrix.Identity;
        m.Scale(f.Width, f.Height);
        m.Translate(-f.Width / 2, -f.Height / 2);
        m.Rotate(f.Angle);
        m.Translate(f.X, f.Y);
        return m;
    }

    /// <summary>The 0..1 square of the picture, or of the piece painted on, to the screen.</summary>
    private Matrix Normal() => (_paintedLayer >= 0 && _paintedLayer < _pieces.Count
        ? Layer(_pieces[_paintedLayer].Frame) : new Matrix(_mm.Width, 0, 0, _mm.Height, 0, 0)) * Place();

    /// <summary>A point on the screen in 0..1 of the picture, or of the piece painted on.</summary>
    public NormPoint PictureAt(Point screen)
    {
        var m = Normal();
        if (!m.HasInverse) return new NormPoint(0, 0);
        m.Invert();
        var p = m.Transform(screen);
        return new NormPoint(p.X, p.Y);
    }

    /// <summary>A point in 0..1 of the picture, or of the piece painted on, on the screen.</summary>
    public Point ScreenAt(NormPoint p) => Normal().Transform(new Point(p.X, p.Y));

    private IEnumerable<Point> Corners(DiskFrame f) => f.FourCorners().Select(c => OnScreen(new Point(c.X, c.Y)));

    // --- Drawing ---------------------------------------------------------------------------------

    private void Redraw()
    {
        InvalidateVisual();
        DrawMarks();
    }

    protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo)
    {
        base.OnRenderSizeChanged(sizeInfo);
        DrawMarks();
    }

    protected override int VisualChildrenCount => 1;
    protected override Visual GetVisualChild(int index) => _marks;

    protected override void OnRender(DrawingContext dc)
    {
        // A clear fill lets the whole view take the mouse.
        dc.DrawRectangle(Brushes.Transparent, null, new Rect(RenderSize));
        if (PerMm <= 0) return;
        var place = Place();
        if (_picture is { } picture) Image(dc, picture, new Matrix(_mm.Width, 0, 0, _mm.Height, 0, 0) * place);
        // The first piece lies lowest and the last on top.
        for (int i = 0; i < _pieces.Count; i++)
            Image(dc, i == _paintedLayer && _paintedPicture is { } live ? live : _pieces[i].Picture, Layer(_pieces[i].Frame) * place);
        if (_cut is { } cut && (cut.Index < _frames.Count ? _frames[cut.Index] : cut.Frame) is { } under)
        {
            // The cut stands upright after its quarter turns; turned back, it lies in its frame.
            bool across = under.Turns % 2 == 1;
            var m = Matrix.Identity;
            m.Scale(across ? under.Height : under.Width, across ? under.Width : under.Height);
            m.Translate(-(across ? under.Height : under.Width) / 2, -(across ? under.Width : under.Height) / 2);
            m.Rotate(under.Angle - 90 * under.Turns);
            m.Translate(under.X, under.Y);
            Image(dc, cut.Picture, m * place);
        }
        foreach (var y in _joins)
            dc.DrawLine(JoinPen, OnScreen(new Point(0, y)), OnScreen(new Point(_mm.Width, y)));
        if (Stitching && TakenFrame is { } piece) Ring(dc, Corners(piece), PickedPen);
        if (_framing) DrawFrames(dc);
        if (_outlining) DrawOutlines(dc);
        if (_measuring && _ruler is { } ruler) DrawRuler(dc, ruler);
        if (_arcs && ArcRing() is var (centre, radius))
        {
            dc.DrawEllipse(null, ArcPen, centre, radius, radius);
            foreach (var side in new[] { -1, 1 })
                dc.DrawEllipse(Brushes.White, Halo, new Point(centre.X + side * radius, centre.Y), 6, 6);
        }
        if (_drag == Drag.Draw && _moved)
            Ring(dc, [_from, new(_mouse.X, _from.Y), _mouse, new(_from.X, _mouse.Y)], _labelling ? LabelPen : PickedPen);
    }

    private void DrawFrames(DrawingContext dc)
    {
        for (int i = 0; i < _frames.Count; i++)
        {
            var frame = _frames[i];
            var corners = Corners(frame).ToList();
            Ring(dc, corners, _picked.Contains(i) ? PickedPen : _labelling ? LabelPen : _listed.ContainsKey(i) ? ListedPen : FramePen);
            string? text = _labelling ? _labelName
                : _listedNames.TryGetValue(i, out var name) ? name
                : _listed.TryGetValue(i, out var number) ? number.ToString(CultureInfo.CurrentCulture)
                : TypeChoices.FirstOrDefault(c => c.Kind == frame.Kind).Name;
            if (!string.IsNullOrEmpty(text)) Text(dc, text, corners[0]);
            if (_sizing && i == _taken)
                foreach (var (sx, sy) in Grips)
                {
                    var at = GripPoint(frame, sx, sy);
                    dc.DrawRectangle(Brushes.White, Halo, new Rect(at.X - 4, at.Y - 4, 8, 8));
                }
        }
    }

    private void DrawOutlines(DrawingContext dc)
    {
        foreach (var outline in _outlines)
        {
            var ring = outline.Select(OnScreen).ToList();
            Ring(dc, ring, LabelPen);
            foreach (var p in ring) dc.DrawRectangle(Brushes.White, Halo, new Rect(p.X - 3, p.Y - 3, 6, 6));
        }
        if (_draft is not { Count: > 0 } draft) return;
        var drawn = draft.Select(OnScreen).Append(_mouse).ToList();
        dc.DrawGeometry(null, Halo, Line(drawn, false));
        dc.DrawGeometry(null, PickedPen, Line(drawn, false));
        dc.DrawRectangle(Brushes.Yellow, Halo, new Rect(drawn[0].X - 5, drawn[0].Y - 5, 10, 10));
    }

    private void DrawRuler(DrawingContext dc, (Point A, Point B) ruler)
    {
        Point a = OnScreen(ruler.A), b = OnScreen(ruler.B);
        dc.DrawLine(Halo, a, b);
        dc.DrawLine(RulerPen, a, b);
        dc.DrawEllipse(Brushes.Yellow, Halo, a, 4, 4);
        dc.DrawEllipse(Brushes.Yellow, Halo, b, 4, 4);
        if (RulerAngle is { } angle)
            Text(dc, angle.ToString("0.00", CultureInfo.CurrentCulture) + "°", new Point((a.X + b.X) / 2 + 8, (a.Y + b.Y) / 2 + 8));
    }

    private static void Image(DrawingContext dc, BitmapSource picture, Matrix m)
    {
        dc.PushTransform(new MatrixTransform(m));
        dc.DrawImage(picture, new Rect(0, 0, 1, 1));
        dc.Pop();
    }

    private static StreamGeometry Line(IReadOnlyList<Point> points, bool closed)
    {
        var geometry = new StreamGeometry();
        using (var g = geometry.Open())
        {
            g.BeginFigure(points[0], closed, closed);
            g.PolyLineTo(points.Skip(1).ToList(), true, false);
        }
        geometry.Freeze();
        return geometry;
    }

    private static void Ring(DrawingContext dc, IEnumerable<Point> points, Pen pen)
    {
        var ring = Line(points.ToList(), true);
        dc.DrawGeometry(null, Halo, ring);
        dc.DrawGeometry(null, pen, ring);
    }

    private void Text(DrawingContext dc, string text, Point at)
    {
        var formatted = new FormattedText(text, CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
            new Typeface("Segoe UI"), 12, Brushes.White, VisualTreeHelper.GetDpi(this).PixelsPerDip);
        var place = new Point(at.X + 4, at.Y + 2);
        dc.DrawRectangle(TextBack, null, new Rect(place.X - 2, place.Y, formatted.Width + 4, formatted.Height));
        dc.DrawText(formatted, place);
    }

    private static T Frozen<T>(T freezable) where T : Freezable
    {
        freezable.Freeze();
        return freezable;
    }
}
