/*
 * Handles three related jobs for a disk view: building and undoing a free stitch, running the
 * floating layers panel, and wiring the levels and colour correction to whichever picture is being
 * finished. FreeLooked snapshots the pieces and their images, and FreeMaker adds the painted
 * strokes and levels on top of that snapshot. ItemWithLevels decides which picture the levels
 * tools read and write: first a painted layer, then a free stitch, then a stitched label or
 * sleeve, then a single frame. The _fillingLayers flag stays set while code refills or reselects
 * the layer list, so OnLayerPicked ignores the selection events that this raises.
 */
using System.Globalization;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using ArchiveTools.Shared.Processing;
using ArchiveTools.Shared.Views;
using DiskScan.Disks;
using Serilog;

namespace DiskScan.Views;

public partial class DisksView
{
    /// <summary>
    /// The strokes and the looked function are taken when the maker is built, not when it runs. The
    /// returned function joins the pieces and paints the strokes on each call, and it throws if
    /// there are no pieces to join.
    /// </summary>
    private Func<CutOut> FreeMaker(FreeStitch free, bool strokes, bool levelled = true, bool coloured = true)
    {
        Func<(CutOut, ColourSnap)?> looked = FreeLooked(free, levelled, coloured);
        // The spread copies the stroke list now, so a later undo that removes a stroke does not
        // change a maker that was already built.
        IReadOnlyList<RetouchStroke> painted = strokes
            ? DiskExport.CurrentStrokes(free.Key, [.. free.Join.Strokes], _held, _writing)
            : [];
        // With levelled false, null levels are passed, so the strokes are painted without being
        // levelled.
        PictureLevels? levels = levelled ? free.Join.Levels : null;
        return () =>
        {
            (CutOut cut, ColourSnap snap) = looked() ?? throw new InvalidOperationException("There is nothing to join.");
            return DiskStrokes.PaintedOn(cut, CutMapping.Itself, DiskStrokes.Levelled(painted, levels), snap);
        };
    }

    private Func<string, Look> FreeLooksOf(FreeStitch free, bool levelled = true, bool coloured = true)
        => LooksOf(new Look(free.Join.Levels, Resolved(free.Join.Colours)), free.Join.Pieces, levelled, coloured);

    /// <summary>
    /// The pieces are copied now, together with their images. If the join has no mode, it is
    /// treated as Layered.
    /// </summary>
    private Func<(CutOut, ColourSnap)?> FreeLooked(FreeStitch free, bool levelled = true, bool coloured = true)
    {
        List<(CutOut, StitchPiece)> pieces = free.Join.Pieces.Select(p => (free.ImageOf(p), p.Copy())).ToList();
        StitchMode mode = free.Join.Mode ?? StitchMode.Layered;
        Func<string, Look> lookOf = FreeLooksOf(free, levelled, coloured);
        // Distinct is needed because ToDictionary throws on a repeated key. A source missing from
        // the map gives null through GetValueOrDefault.
        Dictionary<string, Func<LayerSource>> layers = pieces.Select(p => p.Item2.Source).Distinct().ToDictionary(s => s, FreeLayerOf);
        return () => pieces.Count != 0
            ? JoinedLooked(pieces, mode, LooksMade(pieces, lookOf, s => layers.GetValueOrDefault(s)))
            : null;
    }

    /// <summary>
    /// Returns null when there is no free stitch with a mode, or while painting, so the caller can
    /// handle undo another way. Strokes are undone from the newest back, and once none are left the
    /// next undo takes off the stitch itself.
    /// </summary>
    private bool? UndoOnFree()
    {
        if (_free is not { Join.Mode: not null } free || _painting)
        {
            return null;
        }
        if (free.Join.Strokes.Count == 0)
        {
            return UnstitchFree();
        }
        // Takes off the newest stroke and redraws without waiting for the redraw to finish.
        free.Join.Strokes.RemoveAt(free.Join.Strokes.Count - 1);
        _ = ShowFreeAsync();
        return true;
    }

    /// <summary>
    /// Clears the mode, strokes, levels and colours, and drops the held item and the retouch tool
    /// states. This leaves the pieces as separate layers.
    /// </summary>
    private bool UnstitchFree()
    {
        if (_free is not { Join.Mode: not null } free)
        {
            return false;
        }
        free.Join.Mode = null;
        free.Join.Strokes.Clear();
        free.Join.Levels = null;
        free.Join.Colours = null;
        _held = null;
        _retouch?.Unload();
        _painting = false;
        _measuring = false;
        _rotating = false;
        RetouchChrome.Pointing = true;
        // A listed free stitch also appears in the disk list, so the list is redrawn to match.
        if (free.Listed)
        {
            ShowDisks();
        }
        _ = UnstitchedFreeAsync(free);
        return true;
    }

    private async Task UnstitchedFreeAsync(FreeStitch free)
    {
        await ShowFreeAsync();
        // The status is written only if the same free stitch is still shown after the await. If
        // another one was opened in the meantime, its status is left alone.
        if (ReferenceEquals(_free, free))
        {
            Status = "The stitch taken off: its layers lie as they were. Finalize stitch makes them one picture again." + Unlisted(free);
        }
    }

    private void ShowAgain() => _ = ShowAgainAsync();

    /// <summary>
    /// _toolChange is reset before the returned task finishes, so it covers only the part of
    /// ShowFreeAsync or ShowSideAsync that runs before their first await.
    /// </summary>
    private Task ShowAgainAsync()
    {
        _toolChange = true;
        Task shown = Task.CompletedTask;
        if (_free is not null)
        {
            shown = LetGoOfHeldAsync(ShowFreeAsync(), _shown);
        }
        else if (_disk is not null)
        {
            shown = LetGoOfHeldAsync(ShowSideAsync(false), _shown);
        }
        else
        {
            ShowPicture();
        }
        _toolChange = false;
        return shown;
    }

    private void OnLayersChanged(object sender, EventArgs e) => ShowLayersPanel();

    /// <summary>
    /// The rows are reversed so that the top layer, which has the highest piece index, is listed
    /// first. Each row keeps its piece index, so a row still maps back to its piece.
    /// </summary>
    private void ShowLayersPanel()
    {
        if (!View.Stitching || _stitched is not { Pieces.Count: not 0 } stitched)
        {
            LayersPanel.Visibility = Visibility.Collapsed;
            return;
        }
        _fillingLayers = true;
        LayerList.ItemsSource = stitched.Pieces.Select((p, i) => new LayerRow(p.Picture, PieceName(p.Piece.Source), i)).Reverse().ToList();
        _fillingLayers = false;
        ShowLayerTaken();
        // The panel is placed only when it goes from hidden to shown. A refresh does not move it
        // from where the user dragged it.
        bool hidden = LayersPanel.Visibility != Visibility.Visible;
        LayersPanel.Visibility = Visibility.Visible;
        if (hidden)
        {
            PlaceLayers();
        }
    }

    private void ShowLayerTaken()
    {
        if (LayersPanel.Visibility != Visibility.Visible && !View.Stitching)
        {
            return;
        }
        // The painted layer, when there is one, takes priority over the layer taken in the view.
        int taken = View.PaintedLayer >= 0 ? View.PaintedLayer : View.Taken;
        // Anything other than a list of rows, including no source at all, is read as an empty
        // list.
        IReadOnlyList<LayerRow> rows = LayerList.ItemsSource as IReadOnlyList<LayerRow> ?? [];
        _fillingLayers = true;
        LayerList.SelectedItem = rows.FirstOrDefault(r => r.Index == taken);
        _fillingLayers = false;
        // Raise needs a layer above. With 3 rows and taken 2, raise is off and lower is on; with
        // taken 0, lower is off.
        RaiseLayerButton.IsEnabled = taken >= 0 && taken < rows.Count - 1;
        LowerLayerButton.IsEnabled = taken > 0;
        ShowLevels();
    }

    /// <summary>
    /// The chosen source is remembered for each stitch key. Outside painting, the layer is simply
    /// taken in the view. While painting, the picture is redrawn so that painting moves to the new
    /// layer, unless that layer is already the one being painted.
    /// </summary>
    private void OnLayerPicked(object sender, SelectionChangedEventArgs e)
    {
        if (_fillingLayers || _stitched is not { } stitched
            || LayerList.SelectedItem is not LayerRow row || row.Index >= stitched.Pieces.Count)
        {
            return;
        }
        _layerTaken[stitched.Key] = stitched.Pieces[row.Index].Piece.Source;
        if (!_painting)
        {
            View.Take(row.Index);
            ShowLayerTaken();
            return;
        }
        if (row.Index == View.PaintedLayer)
        {
            return;
        }
        if (_free is not null)
        {
            _ = ShowFreeAsync();
            return;
        }
        _ = ShowSideAsync(false);
    }

    private void OnRaiseLayer(object sender, RoutedEventArgs e) => MoveLayer(true);

    private void OnLowerLayer(object sender, RoutedEventArgs e) => MoveLayer(false);

    /// <summary>
    /// Swaps a piece with its neighbour. For example, from 1 going up gives to 2, and after the
    /// swap the moved piece sits at index 2.
    /// </summary>
    private void MoveLayer(bool up)
    {
        if (_stitched is not { } stitched)
        {
            return;
        }
        int from = View.PaintedLayer >= 0 ? View.PaintedLayer : View.Taken;
        int to = up ? from + 1 : from - 1;
        if (from < 0 || to < 0 || to >= stitched.Pieces.Count)
        {
            return;
        }
        (stitched.Pieces[from], stitched.Pieces[to]) = (stitched.Pieces[to], stitched.Pieces[from]);
        // The remembered layer follows the moved piece to its new index.
        _layerTaken[stitched.Key] = stitched.Pieces[to].Piece.Source;
        KeepMoved(stitched);
        // After the swap, index to holds the moved piece and index from holds the piece it passed.
        Status = $"{PieceName(stitched.Pieces[to].Piece.Source)} {(up ? "raised over" : "lowered under")} {PieceName(stitched.Pieces[from].Piece.Source)}.";
        if (_painting)
        {
            if (_free is not null)
            {
                _ = ShowFreeAsync();
                return;
            }
            _ = ShowSideAsync(false);
            return;
        }
        ShowPieces();
        View.Take(to);
        ShowLayerTaken();
    }

    private void PlaceLayers()
    {
        // Before the float layer is laid out its size is zero, and clamping against it would pin
        // the panel at 0,0.
        if (FloatLayer.ActualWidth <= 0 || FloatLayer.ActualHeight <= 0)
        {
            return;
        }
        // UpdateLayout makes ActualHeight current. A height below 120 is raised to 120 for the
        // clamp.
        LayersPanel.UpdateLayout();
        double width = LayersPanel.Width;
        double height = Math.Max(LayersPanel.ActualHeight, 120);
        Point at;
        if (App.Settings.LayersLeft is { } left && App.Settings.LayersTop is { } top)
        {
            at = new Point(left, top);
        }
        else
        {
            try
            {
                // The default spot is 12 units in from the top right of the view. TranslatePoint
                // throws when the two visuals share no ancestor, and then the float layer's own
                // corner is used.
                at = View.TranslatePoint(new Point(View.ActualWidth - width - 12, 12), FloatLayer);
            }
            catch (InvalidOperationException)
            {
                at = new Point(FloatLayer.ActualWidth - width - 12, 12);
            }
        }
        // Keeps the panel inside the float layer. With a width of 800, a panel width of 250 and a
        // saved left of 700, the panel is placed at 550.
        Canvas.SetLeft(LayersPanel, Math.Max(0, Math.Min(at.X, FloatLayer.ActualWidth - width)));
        Canvas.SetTop(LayersPanel, Math.Max(0, Math.Min(at.Y, FloatLayer.ActualHeight - height)));
    }

    private void OnLayersTitlePressed(object sender, MouseButtonEventArgs e)
    {
        // A press on a hint mark is left to the hint, so it does not start a drag.
        if (e.OriginalSource is DependencyObject source && IsHint(source))
        {
            return;
        }
        _layersFrom = e.GetPosition(FloatLayer);
        LayersTitle.CaptureMouse();
        e.Handled = true;
    }

    private static bool IsHint(DependencyObject from)
    {
        // VisualTreeHelper.GetParent takes only visuals, so non-visual elements such as text runs
        // are walked through the logical tree.
        for (DependencyObject? at = from; at is not null;
             at = at is Visual ? VisualTreeHelper.GetParent(at) : LogicalTreeHelper.GetParent(at))
        {
            if (at is HintMark)
            {
                return true;
            }
        }
        return false;
    }

    private void OnLayersTitleMoved(object sender, MouseEventArgs e)
    {
        if (_layersFrom is not { } from)
        {
            return;
        }
        Point now = e.GetPosition(FloatLayer);
        double left = Canvas.GetLeft(LayersPanel);
        double top = Canvas.GetTop(LayersPanel);
        Canvas.SetLeft(LayersPanel, Math.Max(0, Math.Min(left + now.X - from.X, FloatLayer.ActualWidth - LayersPanel.ActualWidth)));
        // At most 120 of the panel's height is kept above the bottom edge. A tall panel can move
        // down until only its top part shows.
        Canvas.SetTop(LayersPanel, Math.Max(0, Math.Min(top + now.Y - from.Y, FloatLayer.ActualHeight - Math.Min(LayersPanel.ActualHeight, 120))));
        // The drag point moves along with each step, so every move adds only the change since the
        // last event.
        _layersFrom = now;
    }

    private void OnLayersTitleReleased(object sender, MouseButtonEventArgs e)
    {
        if (_layersFrom is null)
        {
            return;
        }
        _layersFrom = null;
        LayersTitle.ReleaseMouseCapture();
        App.Settings.LayersLeft = Canvas.GetLeft(LayersPanel);
        App.Settings.LayersTop = Canvas.GetTop(LayersPanel);
        // The position is kept in the settings either way, but it is written out only once the app
        // has started.
        if (App.Started)
        {
            App.SaveSettings();
        }
    }

    private LevelsControl LevelsBox => ColourBox.Levels;

    private void WireLevels(DiskRetouch retouch)
    {
        // An element can have only one logical parent, so the panel is taken out of its home
        // before the retouch chrome hosts it.
        LevelsHome.Content = null;
        RetouchChrome.LevelsContent = LevelsPanel;
        RetouchChrome.FloatOver(FloatLayer);
        WireColours();
        // A null pick means the pick was cancelled. If there is no item to level, the levels box
        // ends its own pick.
        LevelsBox.PickWanted += white =>
        {
            if (white is not { } which)
            {
                retouch.EndLevelPick();
                return;
            }
            if (ItemWithLevels() is null)
            {
                LevelsBox.EndPick();
                return;
            }
            // Each click from the retouch tool starts one shade reading at that point and radius.
            retouch.PickLevel((at, radiusMm) => _ = PickLevelAsync(which, at, radiusMm));
        };
        retouch.LevelPickEnded += LevelsBox.EndPick;
    }

    private async Task PickLevelAsync(bool white, NormPoint at, double radiusMm)
    {
        LevelledItem? item = ItemWithLevels();
        if (item is null)
        {
            return;
        }
        try
        {
            // The art as it was before the first shade this time (or the levels were worked): reading the
            // shade anew off one already levelled would take the shade out and put the old one back in.
            CutOut? plain = _beforeLevels is { } before && before.Item1 == item.Picture
                ? before.Item2 : await Task.Run(item.Plain);
            // After the await, the item on screen may have changed. The picture keys are compared,
            // and a shade taken from the old picture is dropped.
            if (plain is null || ItemWithLevels()?.Picture != item.Picture)
            {
                return;
            }
            _beforeLevels = (item.Picture, plain);
            if (DiskStrokes.ShadeIn(plain, at, radiusMm) is not { } level)
            {
                Status = "No picture there: click on the item.";
                return;
            }
            LevelsBox.PickedPoint(white, level);
            // The reading covers twice the radius, so a radius of 1.5 mm is shown as 3 mm across.
            Status = $"{(white ? "White" : "Black")} point {level}, taken from {(radiusMm * 2).ToString("0.#", CultureInfo.CurrentCulture)} mm across.";
        }
        catch (Exception e)
        {
            Log.Warning(e, "A shade for the levels could not be taken");
            Status = "No shade taken: " + e.Message;
        }
    }

    /// <summary>The item the levels are asked of: the layer in hand while finishing, else what is on screen.</summary>
    private LevelledItem? ItemWithLevels()
    {
        if (LayerWithLevels() is { } layer)
        {
            return layer;
        }
        if (_free is { } free)
        {
            if (free.Join.Mode is null)
            {
                return null;
            }
            // For a free stitch, the plain maker leaves out strokes and levels. The whole maker
            // has the strokes and levels but no colour correction.
            return new(StitchPicture(free.Key, free.Join), free.Join.Levels,
                       levels => { free.Join.Levels = levels; _ = ShowFreeAsync(); },
                       FreeMaker(free, strokes: false, levelled: false),
                       free.Listed, free.Join.Colours,
                       colours => { free.Join.Colours = colours; _ = FreeLooked(free); _ = ShowFreeAsync(); },
                       FreeMaker(free, strokes: true, levelled: true, coloured: false));
        }
        // No item is given while a section is open.
        if (_disk is not { } disk || _section is not null)
        {
            return null;
        }
        var entry = disk.Entry;
        if (_side is DiskSide.Label or DiskSide.Sleeve)
        {
            bool sleeve = _side == DiskSide.Sleeve;
            if (JoinOf(entry, sleeve) is not { Mode: not null } join)
            {
                return null;
            }
            return new(StitchPicture(StitchStrokesKey(entry, sleeve), join), SharedLevels(entry, sleeve),
                       levels => { join.Levels = levels; SetSharedLevels(entry, sleeve, levels); _ = ShowSideAsync(); },
                       StitchedMaker(entry, sleeve, false, false, true),
                       true, SharedColours(entry, sleeve),
                       colours => { join.Colours = colours; SetSharedColours(entry, sleeve, colours); _ = StitchedLooked(entry, sleeve); _ = ShowSideAsync(); },
                       StitchedMaker(entry, sleeve, true, true, false));
        }
        if (FrameOfSide(entry, _side) is not { } frame)
        {
            return null;
        }
        // A non-null shared value means this side's levels and colours are read and set through
        // the shared store for that value, instead of per frame in the job.
        bool? shared = SharedSide(entry, _side);
        Part whole = shared is { } v ? Shared(PartOf(frame), entry, v) : PartOf(frame);
        whole = whole with { Colours = null }; // the correction travels apart, into the picture and the pass
        // Without strokes and levels, the part gives both the picture key and the plain picture
        // that shades are read from.
        Part part = whole with { Strokes = [], Levels = null };
        PictureLevels? levels = shared is { } l ? SharedLevels(entry, l) : _job.Levels.GetValueOrDefault(frame.Key);
        ColourSettings? colours = shared is { } c ? SharedColours(entry, c) : _job.Colours.GetValueOrDefault(frame.Key);
        Action<PictureLevels?> set = shared is { } l2
            ? l => SetSharedLevels(entry, l2, l)
            : l => SetLevels(frame, l);
        Action<ColourSettings?> setColours = shared is { } c2
            ? c => SetSharedColours(entry, c2, c)
            : c => SetColours(frame, c);
        if (_side is DiskSide.LabelFound or DiskSide.LabelBackFound)
        {
            var kept = KeptLabel(frame);
            // For the label found on the front or back, the key also holds the kept label and the
            // strokes on the label, so a change to the label counts as a different picture.
            return new($"{KeyOf(part)}|label|{KeyOf(kept)}|{DiskStrokes.KeyOf(part.OnLabel)}",
                       levels, set,
                       () => LabelOf(part with { LabelStrokes = [] }, kept, true),
                       true, colours, setColours,
                       () => LabelOf(whole, kept, true));
        }
        // The plain maker uses the stripped part. The whole maker keeps the strokes and levels but
        // not the colours.
        return new(KeyOf(part), levels, set, () => CutOf(part), true, colours, setColours,
                   () => CutOf(whole));
    }

    /// <summary>
    /// The key includes the mode and the serialized pieces, so reordering or changing the layers
    /// gives a new key. PickLevelAsync compares this key to tell whether a cached plain picture
    /// still applies.
    /// </summary>
    private static string StitchPicture(string key, StitchJoin join)
        => $"{key}|{join.Mode}|{JsonSerializer.Serialize(join.Pieces)}";

    private void SetLevels(FrameRef frame, PictureLevels? levels)
    {
        // A null level removes the frame's entry, so an absent entry stands for no levels.
        if (levels is null)
        {
            _job.Levels.Remove(frame.Key);
            return;
        }
        _job.Levels[frame.Key] = levels;
    }

    private void ShowLevels() => ShowLevelsOf(ItemWithLevels());
}
