/*
 * Turns mouse presses, moves and releases into the view's tools, and keys into quick actions. A
 * press takes a copy of the frames or pieces into _before and picks a Drag mode from the tools on
 * and what lies under the pointer. Each move then sets the held items from those copies plus the
 * step from the press, so steps never add up. A release keeps the change and raises the events,
 * while Escape, lost capture or a drag out of the view puts the copies back. While a retouch is
 * set, it gets the mouse and keys first.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace DiskScan.Disks;

/// <summary>The view's mouse and keys: its tools, or the retouch while it holds the view.</summary>
public sealed partial class DiskView
{
    /// <summary>
    /// Screen units within which a press or hover counts as on a point: a grip, a ruler end, an
    /// outline corner or an arc sphere.
    /// </summary>
    private const double Reach = 7;
    private const string OutlineHint =
        "Click round a flap to outline it, and on its first corner again to close it. Drag a corner to move it; Delete over a flap takes it off.";

    /// <summary>
    /// Sides in the frame's own axes: -1 is the left or top, 1 the right or bottom, 0 the middle.
    /// GripPoint puts each at (sx·Width/2, sy·Height/2).
    /// </summary>
    private static readonly (int Sx, int Sy)[] Grips = [(-1, -1), (0, -1), (1, -1), (1, 0), (1, 1), (0, 1), (-1, 1), (-1, 0)];

    /// <summary>
    /// What the press under way does as the pointer moves; None means nothing follows it.
    /// </summary>
    private enum Drag { None, Frames, Size, Draw, Turn, Piece, Ruler, Vertex, Picture }

    private Drag _drag;
    /// <summary>
    /// The press point on screen and in mm, and the latest pointer position, which the draft's line
    /// and Delete over a flap use.
    /// </summary>
    private Point _from, _fromMm, _mouse;
    private bool _moved;
    // The frames or pieces as they were when pressed, put back when the drag is given up.
    private List<DiskFrame> _before = [];
    /// <summary>
    /// The sides a Size drag moves, taken from Grips.
    /// </summary>
    private (int Sx, int Sy) _grip;
    /// <summary>
    /// The index of the frame, piece or outline held, and the corner held in a Vertex drag.
    /// </summary>
    private int _held = -1, _vertex = -1;
    /// <summary>
    /// The corner's place at the press, put back on give-up, and the arc ring's centre on screen.
    /// </summary>
    private Point _vertexWas, _centre;
    /// <summary>
    /// The new turn is _turnFrom plus the pointer's angle about the centre, less _pressAngle: from
    /// 10°, pressed at 0° and now at 30°, it is 40°.
    /// </summary>
    private double _turnFrom, _pressAngle;
    /// <summary>
    /// The flap being clicked round, in mm; null when none is open.
    /// </summary>
    private List<Point>? _draft;
    /// <summary>
    /// What was dragged out, on screen, handed on by CarriedOutlines.
    /// </summary>
    private IReadOnlyList<IReadOnlyList<Point>> _carried = [];

    protected override void OnMouseDown(MouseButtonEventArgs e)
    {
        base.OnMouseDown(e);
        var at = e.GetPosition(this);
        _mouse = at;
        // Only the left button starts a tool. Focus lets KeyOver find the keyboard within the
        // view.
        if (e.ChangedButton != MouseButton.Left) return;
        Focus();
        e.Handled = true;
        if (_retouch is { } retouch)
        {
            retouch.Down(e, at);
            return;
        }
        // PerMm is 0 while the picture or the view has no size, so nothing can be mapped.
        if (!HasPicture || PerMm <= 0) return;
        (_from, _fromMm, _moved) = (at, InMm(at), false);
        // Copied in the same order as _frames or _pieces, so _before[i] belongs to item i.
        _before = [.. (Stitching ? _pieces.Select(p => p.Frame) : _frames).Select(f => f.Copy())];
        _drag = Press(at);
        // Capture keeps moves and the release coming when the pointer leaves the view.
        if (_drag != Drag.None) CaptureMouse();
        Redraw();
    }

    /// <summary>What a press starts, by the tool on and what lies under it.</summary>
    private Drag Press(Point at)
    {
        if (_measuring)
        {
            // The end held is always B: a press on A swaps the ends, one off both starts a new ruler.
            if (_ruler is { } r && Near(OnScreen(r.A), at)) _ruler = (r.B, r.A);
            else if (!(_ruler is { } q && Near(OnScreen(q.B), at))) _ruler = (_fromMm, _fromMm);
            return Drag.Ruler;
        }
        if (_outlining) return PressOutline(at);
        var ring = ArcRing();
        int hit = Stitching ? PieceAt(at) : _framing ? FrameAt(at) : -1;
        // A turn starts on either sphere at the ring's sides while the arcs show, or with the arcs
        // tool anywhere but on a frame or piece other than the taken one; pressing such a one
        // takes it instead.
        if (ring is var (centre, radius) && (_arcs && (Near(new(centre.X - radius, centre.Y), at) || Near(new(centre.X + radius, centre.Y), at))
            || _arcTool && (hit < 0 || hit == _taken)))
        {
            (_centre, _turnFrom, _pressAngle) = (centre, TurnShown ?? 0, Degrees(at - centre));
            return Drag.Turn;
        }
        if (Stitching)
        {
            // With the arcs tool a press only takes the piece and starts no move.
            Pick(hit < 0 ? [] : [hit], hit);
            _held = hit;
            return hit >= 0 ? (_arcTool ? Drag.None : Drag.Piece) : CarriesPicture ? Drag.Picture : Drag.None;
        }
        // FirstOrDefault gives (0, 0) when no grip is near, and no grip has that pair, so it means
        // none.
        if (_framing && _sizing && TakenFrame is { } taken && Grips.FirstOrDefault(g => Near(GripPoint(taken, g.Sx, g.Sy), at)) is var (sx, sy) && (sx, sy) != (0, 0))
        {
            (_grip, _held) = ((sx, sy), _taken);
            return Drag.Size;
        }
        if (hit >= 0)
        {
            var modifiers = Keyboard.Modifiers;
            // Ctrl on a picked frame drops it; the last one left, or none, becomes the taken one.
            if (modifiers.HasFlag(ModifierKeys.Control) && _picked.Contains(hit))
            {
                var rest = _picked.Where(i => i != hit).ToList();
                Pick(rest, rest.LastOrDefault(-1));
                return Drag.None;
            }
            // Pressing a frame already picked keeps the whole pick, so a group drags together.
            if (modifiers.HasFlag(ModifierKeys.Control) || modifiers.HasFlag(ModifierKeys.Shift)) Pick(_picked.Contains(hit) ? _picked : [.. _picked, hit], hit);
            else Pick(_picked.Contains(hit) ? _picked : [hit], hit);
            _held = hit;
            return _arcTool ? Drag.None : Drag.Frames;
        }
        // On empty ground the drawing tool starts a frame; otherwise the picks go.
        if (_framing && _drawsFrames) return Drag.Draw;
        if (_framing) Pick([], -1);
        return CarriesPicture ? Drag.Picture : Drag.None;
    }

    private Drag PressOutline(Point at)
    {
        if (_draft is { } draft)
        {
            // A click near the first corner closes once there are three corners; any other click
            // adds one.
            if (draft.Count >= 3 && Near(OnScreen(draft[0]), at)) CloseDraft();
            else draft.Add(_fromMm);
            return Drag.None;
        }
        // The first corner within reach, outline by outline, is held.
        for (int o = 0; o < _outlines.Count; o++)
            for (int v = 0; v < _outlines[o].Count; v++)
                if (Near(OnScreen(_outlines[o][v]), at))
                {
                    (_held, _vertex, _vertexWas) = (o, v, _outlines[o][v]);
                    return Drag.Vertex;
                }
        _draft = [_fromMm];
        Hint("Click on the flap's first corner to close it, or Esc to give it up.");
        return Drag.None;
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        var at = e.GetPosition(this);
        _mouse = at;
        if (_retouch is { } retouch)
        {
            retouch.Move(at);
            Cursor = retouch.Pointer ?? Cursors.Cross;
            return;
        }
        if (_drag == Drag.None)
        {
            // With no drag, an open draft is redrawn so its last line follows the pointer.
            Cursor = Hover(at);
            if (_draft is not null) InvalidateVisual();
            return;
        }
        // Moves under 3 screen units from the press are ignored until the first real one; after
        // that any step counts.
        if (!_moved && (at - _from).Length < 3) return;
        _moved = true;
        var mm = InMm(at);
        var by = mm - _fromMm;
        switch (_drag)
        {
            case Drag.Frames:
                // Leaving the view may carry the frames out, which ends the drag.
                if (CarriedOut(at)) return;
                foreach (int i in _picked) Shift(_frames[i], _before[i], by);
                break;
            case Drag.Piece:
                Shift(_pieces[_held].Frame, _before[_held], by);
                break;
            case Drag.Size:
                Sized(_frames[_held], _before[_held], mm);
                break;
            case Drag.Turn:
                // TurnTo redraws by itself.
                TurnTo(_turnFrom + Degrees(at - _centre) - _pressAngle);
                return;
            case Drag.Ruler:
                _ruler = (_ruler!.Value.A, mm);
                RulerChanged?.Invoke(this, EventArgs.Empty);
                break;
            case Drag.Vertex:
                _outlines[_held][_vertex] = mm;
                break;
            case Drag.Picture:
                // A Picture drag only watches for the pointer leaving the view.
                CarriedOut(at);
                return;
        }
        Redraw();
    }

    protected override void OnMouseUp(MouseButtonEventArgs e)
    {
        base.OnMouseUp(e);
        if (e.ChangedButton != MouseButton.Left) return;
        var at = e.GetPosition(this);
        if (_retouch is { } retouch)
        {
            retouch.Up(at);
            return;
        }
        // Read before EndDrag clears them.
        var drag = _drag;
        bool moved = _moved;
        EndDrag();
        // Alt while letting go leaves a frame where it is, unsnapped.
        bool snap = !_labelling && !Keyboard.Modifiers.HasFlag(ModifierKeys.Alt);
        switch (drag)
        {
            // Only _held is handed to FrameLetGo, even when several frames were moved.
            case Drag.Frames or Drag.Size when moved:
                Changed();
                if (snap) FrameLetGo?.Invoke(this, _held);
                break;
            case Drag.Frames when Keyboard.Modifiers == ModifierKeys.None:
                // A click on one of several picked takes it alone.
                Pick([_held], _held);
                break;
            // A box under 4 screen units either way counts as a click, which clears the picks.
            case Drag.Draw when moved && Math.Abs(at.X - _from.X) >= 4 && Math.Abs(at.Y - _from.Y) >= 4:
                Drawn(at);
                if (snap) FrameLetGo?.Invoke(this, _frames.Count - 1);
                break;
            case Drag.Draw:
                Pick([], -1);
                break;
            case Drag.Piece when moved:
                var piece = _pieces[_held];
                // When StitchSnap gives a placement, the piece takes its position and angle, and
                // PieceSnapped names the piece it met.
                var met = SnapOn ? StitchSnap.Of([.. _pieces.Select(p => new StitchSnap.Placed(p.Frame.X, p.Frame.Y, p.Frame.Angle, p.Paper))], _held) : null;
                if (met is not null) (piece.Frame.X, piece.Frame.Y, piece.Frame.Angle) = (met.X, met.Y, met.Angle);
                Changed();
                if (met is not null) PieceSnapped?.Invoke(this, (_held, met.Onto));
                break;
            case Drag.Turn when moved && TakenFrame is not null:
                Changed();
                break;
            // The side shown was already turned live; this reports the whole step since the press.
            case Drag.Turn when moved && _pieceTurn is { } turned:
                SideTurned?.Invoke(this, turned - _turnFrom);
                break;
            // A click without a drag leaves both ends on one point.
            case Drag.Ruler when _ruler is { } r && r.A == r.B:
                GiveUpRuler();
                break;
            case Drag.Vertex when moved:
                OutlinesChanged?.Invoke(this, Outlines);
                break;
        }
        Redraw();
    }

    protected override void OnLostMouseCapture(MouseEventArgs e)
    {
        base.OnLostMouseCapture(e);
        // Losing capture mid-drag puts things back as Escape does.
        if (_retouch is { } retouch) retouch.CaptureLost();
        else if (_drag != Drag.None) GiveUpDrag();
    }

    protected override void OnMouseLeave(MouseEventArgs e)
    {
        base.OnMouseLeave(e);
        _retouch?.Leave();
        if (_draft is not null) InvalidateVisual();
    }

    protected override void OnMouseRightButtonUp(MouseButtonEventArgs e)
    {
        base.OnMouseRightButtonUp(e);
        // No menu during a retouch or a drag.
        if (_retouch is not null || _drag != Drag.None || !HasPicture) return;
        var at = e.GetPosition(this);
        var menu = new ContextMenu { PlacementTarget = this };
        // A piece offers its automatic place, a frame its kinds with the present one checked, and
        // empty ground the ready frames at the clicked point in mm.
        if (Stitching && PieceAt(at) is var piece and >= 0)
            menu.Items.Add(Item("Back where the join puts it", false, () => BackToAutomatic?.Invoke(this, piece)));
        else if (_framing && !_labelling && !Stitching && FrameAt(at) is var frame and >= 0)
            foreach (var (kind, name) in TypeChoices)
                menu.Items.Add(Item(name, _frames[frame].Kind == kind, () => TypeChosen?.Invoke(this, (frame, kind))));
        else if (_framing && !_labelling && !Stitching)
        {
            var mm = InMm(at);
            foreach (var (kind, name) in ReadyChoices)
                menu.Items.Add(Item("Add a ready frame: " + name, false, () => AddReady(kind, mm)));
        }
        // With nothing to offer, the click is left unhandled.
        if (menu.Items.Count == 0) return;
        menu.IsOpen = true;
        e.Handled = true;
    }

    /// <summary>Handles a key pressed with the pointer over the view or the keyboard in it; true when it was taken.</summary>
    public bool KeyOver(KeyEventArgs e)
    {
        // Keys pressed elsewhere are left for others.
        if (!IsMouseOver && !IsKeyboardFocusWithin) return false;
        if (_retouch is { } retouch) return retouch.KeyDown(e);
        switch (e.Key)
        {
            // One Escape gives up one thing: the drag first, then the draft, then the ruler.
            case Key.Escape when _drag != Drag.None:
                GiveUpDrag();
                // By this release GiveUpDrag has set _drag to None, so the lost-capture handler
                // puts nothing back again.
                ReleaseMouseCapture();
                return true;
            case Key.Escape when _draft is not null:
                _draft = null;
                Hint(OutlineHint);
                Redraw();
                return true;
            case Key.Escape when _ruler is not null:
                GiveUpRuler();
                return true;
            case Key.Enter when _measuring && _ruler is not null:
                StraightenWanted?.Invoke(this, EventArgs.Empty);
                return true;
            case Key.Enter when _draft is { Count: >= 3 }:
                CloseDraft();
                return true;
            // The topmost flap under the last pointer position is taken off.
            case Key.Delete or Key.Back when _outlining && OutlineAt(_mouse) is var outline and >= 0:
                _outlines.RemoveAt(outline);
                Redraw();
                OutlinesChanged?.Invoke(this, Outlines);
                return true;
            // Only with no drag under way, since _before and _held index the frames as they were
            // at the press.
            case Key.Delete or Key.Back when _framing && !Stitching && _picked.Count > 0 && _drag == Drag.None:
                RemovePicked();
                return true;
            case Key.A when Keyboard.Modifiers == ModifierKeys.Control && _framing && !_labelling && !Stitching && _frames.Count > 0:
                // Ctrl+A picks every frame, keeping the taken one, else the first.
                Pick([.. Enumerable.Range(0, _frames.Count)], _taken >= 0 ? _taken : 0);
                return true;
        }
        return false;
    }

    /// <summary>Hands a key let go over the view to the retouch holding it; true when it had it.</summary>
    public bool KeyUpOver(KeyEventArgs e)
    {
        // Only a retouch has any use for a key let go.
        if (_retouch is not { } retouch || !IsMouseOver && !IsKeyboardFocusWithin) return false;
        retouch.KeyUp();
        return true;
    }

    private void RemovePicked()
    {
        // Highest first, so removing one leaves the lower indexes in place.
        var gone = _picked.OrderDescending().ToList();
        (_picked, _taken) = ([], -1);
        // From the last down, so each index told is still the frame's own.
        foreach (int i in gone)
        {
            _frames.RemoveAt(i);
            FrameRemoved?.Invoke(this, i);
        }
        Redraw();
        Changed();
        FrameTaken?.Invoke(this, EventArgs.Empty);
        TurnChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>A frame drawn from the press to here, upright on screen; a label's replaces the one there.</summary>
    private void Drawn(Point to)
    {
        // Both corners in mm; the centre lies midway.
        Point a = InMm(_from), b = InMm(to), centre = new((a.X + b.X) / 2, (a.Y + b.Y) / 2);
        // With an odd number of quarter turns on the view, screen width becomes the frame's
        // height: a turn of 100° rounds to one quarter, so it is across.
        bool across = Math.Abs(Math.Round(_turn / 90)) % 2 == 1;
        // Screen sizes over PerMm give mm.
        double wide = Math.Abs(to.X - _from.X) / PerMm, high = Math.Abs(to.Y - _from.Y) / PerMm;
        var frame = new DiskFrame
        {
            X = centre.X, Y = centre.Y, Width = across ? high : wide, Height = across ? wide : high,
            Angle = Square(-_turn), ByHand = true,
        };
        // A label or crop has one frame, so a new one replaces it.
        if (_labelling) _frames = [frame];
        else _frames.Add(frame);
        Pick([_frames.Count - 1], _frames.Count - 1);
        Changed();
    }

    /// <summary>
    /// Ends the drag once the pointer leaves the view with something that may be carried out,
    /// puts back what it moved, and says what was dragged out.
    /// </summary>
    private bool CarriedOut(Point at)
    {
        // Nothing is carried while the pointer is still inside the view.
        if (new Rect(RenderSize).Contains(at)) return false;
        bool picture = _drag == Drag.Picture;
        // Frames of a label stay in the view unless CarriesLabel is on; the drag goes on.
        if (!picture && _labelling && !CarriesLabel) return false;
        // What was moved goes back before the event, and by the time capture is released the drag
        // is already None.
        GiveUpDrag();
        ReleaseMouseCapture();
        if (picture)
        {
            // The whole picture's four corners.
            _carried = [CornersOnScreen(new Point(0, 0), new Point(_mm.Width, 0), new Point(_mm.Width, _mm.Height), new Point(0, _mm.Height))];
            StitchDraggedOut?.Invoke(this, EventArgs.Empty);
        }
        else if (_labelling)
        {
            // The label's frame, its first, or nothing when there is none.
            _carried = [.. _frames.Take(1).Select(f => (IReadOnlyList<Point>)Corners(f).ToList())];
            LabelDraggedOut?.Invoke(this, EventArgs.Empty);
        }
        else
        {
            _carried = [.. _picked.Select(i => (IReadOnlyList<Point>)Corners(_frames[i]).ToList())];
            DraggedOut?.Invoke(this, _picked.ToList());
        }
        return true;
    }

    private IReadOnlyList<Point> CornersOnScreen(params Point[] mm) => [.. mm.Select(OnScreen)];

    private void CloseDraft()
    {
        // The draft list itself becomes the outline.
        _outlines.Add(_draft!);
        _draft = null;
        Hint(OutlineHint);
        Redraw();
        OutlinesChanged?.Invoke(this, Outlines);
    }

    /// <summary>Puts back what the drag moved, and ends it.</summary>
    private void GiveUpDrag()
    {
        var drag = _drag;
        _drag = Drag.None;
        // A side turned goes back to the angle at the press; pieces get their copied frames back
        // in place; frames get the whole copied list.
        if (drag == Drag.Turn && TakenFrame is null) TurnTo(_turnFrom);
        else if (Stitching && drag is Drag.Piece or Drag.Turn)
            for (int i = 0; i < _pieces.Count && i < _before.Count; i++) _pieces[i] = (_pieces[i].Picture, _before[i], _pieces[i].Paper);
        else if (drag is Drag.Frames or Drag.Size or Drag.Turn) _frames = [.. _before];
        else if (drag == Drag.Vertex) _outlines[_held][_vertex] = _vertexWas;
        Redraw();
        // The angle shown may have moved back.
        TurnChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Ends a drag without putting anything back.</summary>
    private void EndDrag()
    {
        // Used where the result is kept or the view is reset.
        if (_drag == Drag.None) return;
        _drag = Drag.None;
        ReleaseMouseCapture();
    }

    // --- What lies where -------------------------------------------------------------------------

    private static bool Near(Point a, Point b) => (a - b).Length <= Reach;

    /// <summary>
    /// Screen y points down, so the angle grows clockwise, from -180 to 180.
    /// </summary>
    private static double Degrees(Vector v) => Math.Atan2(v.Y, v.X) * 180 / Math.PI;

    /// <summary>Whether a point of the picture lies within a frame, its measured outline where it has one.</summary>
    private static bool Within(DiskFrame f, Point mm)
    {
        // FromScan puts the mm point in the frame's centred, turned axes; inside means within half
        // its width and height.
        var (u, v) = f.Mapping().FromScan(mm.X, mm.Y);
        return Math.Abs(u) <= f.Width / 2 && Math.Abs(v) <= f.Height / 2;
    }

    /// <summary>The frame under a point: the one taken first, else the topmost; -1 for none.</summary>
    private int FrameAt(Point at)
    {
        var mm = InMm(at);
        // The taken frame wins even when another lies over it; otherwise the last drawn, the
        // topmost.
        if (TakenFrame is { } taken && !Stitching && Within(taken, mm)) return _taken;
        return Enumerable.Range(0, _frames.Count).LastOrDefault(i => Within(_frames[i], mm), -1);
    }

    private int PieceAt(Point at)
    {
        var mm = InMm(at);
        return Enumerable.Range(0, _pieces.Count).LastOrDefault(i => Within(_pieces[i].Frame, mm), -1);
    }

    /// <summary>
    /// A flap needs three corners to have an inside; the topmost containing the point wins.
    /// </summary>
    private int OutlineAt(Point at) =>
        Enumerable.Range(0, _outlines.Count).LastOrDefault(i => _outlines[i].Count >= 3
            && Line([.. _outlines[i].Select(OnScreen)], true).FillContains(at), -1);

    private Point GripPoint(DiskFrame f, int sx, int sy)
    {
        var (x, y) = f.Mapping().ToScan(sx * f.Width / 2, sy * f.Height / 2);
        return OnScreen(new Point(x, y));
    }

    /// <summary>The arcs: round the frame or piece taken, else, with the arcs tool, round the side shown.</summary>
    private (Point Centre, double Radius)? ArcRing()
    {
        // Half the diagonal on screen plus 12 clears the corners: 100 by 80 mm at 2 per mm gives
        // about 128 + 12 = 140.
        if (TakenFrame is { } f)
            return (OnScreen(new Point(f.X, f.Y)), Math.Sqrt(f.Width * f.Width + f.Height * f.Height) / 2 * PerMm + 12);
        // Round the view's centre, half its smaller side less 16, at least 20.
        if (_arcTool && _pieceTurn is not null && HasPicture)
            return (new Point(ActualWidth / 2, ActualHeight / 2), Math.Max(20, Math.Min(ActualWidth, ActualHeight) / 2 - 16));
        return null;
    }

    private Cursor? Hover(Point at)
    {
        if (_measuring || _outlining) return Cursors.Cross;
        if (ArcRing() is var (centre, radius) && (_arcTool
            || _arcs && (Near(new(centre.X - radius, centre.Y), at) || Near(new(centre.X + radius, centre.Y), at))))
            return Cursors.Hand;
        if (Stitching) return PieceAt(at) >= 0 ? Cursors.SizeAll : null;
        if (!_framing) return null;
        // The cursor follows the grip's sides in the frame's axes; the same signs give the NW-SE
        // diagonal.
        if (_sizing && TakenFrame is { } taken && Grips.FirstOrDefault(g => Near(GripPoint(taken, g.Sx, g.Sy), at)) is var (sx, sy) && (sx, sy) != (0, 0))
            return sx == 0 ? Cursors.SizeNS : sy == 0 ? Cursors.SizeWE : sx == sy ? Cursors.SizeNWSE : Cursors.SizeNESW;
        return FrameAt(at) >= 0 ? Cursors.SizeAll : _drawsFrames ? Cursors.Cross : null;
    }

    // --- Moving and sizing -----------------------------------------------------------------------

    /// <summary>A frame moved from where it was by a step in mm, its measured corners with it.</summary>
    private static void Shift(DiskFrame f, DiskFrame was, Vector by)
    {
        (f.X, f.Y) = (was.X + by.X, was.Y + by.Y);
        // Measured corners move by the same step; none stays none.
        f.Corners = was.Corners?.Select(c => new MmPoint(c.X + by.X, c.Y + by.Y)).ToList();
    }

    /// <summary>
    /// A frame sized by dragging the sides gripped to a point in mm, in the frame's own axes; the
    /// other sides stay, and it keeps at least 1 mm. A measured outline gives way to the rectangle.
    /// </summary>
    private void Sized(DiskFrame f, DiskFrame was, Point mm)
    {
        // The pointer is put into the frame's axes as it was at the press, giving u and v.
        double turn = was.Angle * Math.PI / 180, cos = Math.Cos(turn), sin = Math.Sin(turn);
        double dx = mm.X - was.X, dy = mm.Y - was.Y, u = dx * cos + dy * sin, v = -dx * sin + dy * cos;
        double left = -was.Width / 2, right = was.Width / 2, top = -was.Height / 2, bottom = was.Height / 2;
        // A moved side stays at least 1 mm from the opposite one.
        if (_grip.Sx < 0) left = Math.Min(u, right - 1);
        else if (_grip.Sx > 0) right = Math.Max(u, left + 1);
        if (_grip.Sy < 0) top = Math.Min(v, bottom - 1);
        else if (_grip.Sy > 0) bottom = Math.Max(v, top + 1);
        // The new centre in frame axes is turned back into mm: a 40 mm frame at 0°, right grip at
        // u = 30, becomes 50 wide and its X moves 5 mm.
        double cu = (left + right) / 2, cv = (top + bottom) / 2;
        (f.X, f.Y, f.Width, f.Height, f.Corners) =
            (was.X + cu * cos - cv * sin, was.Y + cu * sin + cv * cos, right - left, bottom - top, null);
    }

    private static MenuItem Item(string header, bool chosen, Action act)
    {
        // The check marks the kind the frame already has.
        var item = new MenuItem { Header = header, IsChecked = chosen };
        item.Click += (_, _) => act();
        return item;
    }
}
