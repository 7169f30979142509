/*
 * Starts, shows and lists free stitches: pieces picked from the disk list, or one sleeve back with
 * its flaps folded out, cut from their scans and laid together. StitchPicked and OpenStitchAsync
 * both reset the view, cut each piece through PartsOf and Cut on a worker thread, store the result
 * in _free and hand off to ShowFreeAsync. ShowFreeAsync shows movable layers while Join.Mode is
 * null and the made picture otherwise. Each of these bumps the _shown counter, and after every
 * await a call whose token is no longer current drops its result. An unlisted stitch stays in hand
 * until AddFree lists it, and AskedAboutStitch makes showing anything else ask first.
 */
using System.Collections;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using ArchiveTools.Shared.Processing;
using DiskScan.Disks;
using Serilog;
using Image = System.Windows.Controls.Image;
using Path = System.IO.Path;

namespace DiskScan.Views;

public partial class DisksView
{
    #region Stitching pieces together

    /// <summary>
    /// Builds a new unlisted stitch from the selected rows, taken in item-number order; a single
    /// row passes only when CanStitch accepts it as a sleeve back whose flaps get folded out.
    /// </summary>
    async void StitchPicked()
    {
        // When LetGoOfStitch returns false, nothing happens and the stitch in hand stays as it is.
        if (!LetGoOfStitch()) return;
        var rows = DiskList.SelectedItems.Cast<DiskRow>().OrderBy(r => r.Number).ToList();
        if (!CanStitch(rows) || Root is null) return;
        // CanStitch passes any two or more rows, so rows that are already stitches are turned away
        // here.
        if (rows.Any(r => r.Entry.Stitch != null))
        { Status = "A stitch is one picture already: pick only items that are not stitches to stitch them."; return; }
        if (rows.FirstOrDefault(r => !r.Entry.HasFront) is { } frontless)
        { Status = frontless.Title + " has no front to stitch."; return; }
        var fronts = rows.Select(r => r.Entry.Front!).ToList();
        var what = rows.Count == 1
            ? $"Item {rows[0].Number}, its flaps folded out"
            : $"Items {string.Join(", ", rows.Select(r => r.Number))}, stitched";
        // The token is taken before any await, so each later check can tell whether another show
        // has started since.
        int shown = ++_shown;
        StopWorking(); StopWorkingAhead(); ForgetShown();
        using var _ = Working();
        // Scans not yet read for any of the rows are read first, each name once, compared without
        // regard to case.
        var unread = rows.SelectMany(r => UnreadOf(r.Entry)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        if (unread.Count > 0)
        {
            // The callback lets the read see whether this call is still current, and the returned
            // flag matters only after the same check passes here.
            bool read = await ReadForDisksAsync(unread, () => shown == _shown);
            if (shown != _shown) return;
            if (!read) { Status = "The items could not be stitched: a picture they are on could not be read, the log says why."; return; }
        }
        Status = $"Laying out {fronts.Count} pieces…";
        try
        {
            List<(Part Part, string Source, List<List<MmPoint>>? Flaps)> parts = PartsOf(fronts);
            var progress = new Progress<(string Step, double Fraction)>(p =>
            { if (shown == _shown) Status = p.Step + "…"; });
            // key joins the piece sources with '+' in item order, and placesOn is built from how
            // each piece looks; _job is read here on the UI thread so the worker uses this job.
            string placesOn = PlacesOn(parts); string key = string.Join("+", parts.Select(p => p.Source)); var job = _job;
            var (images, pieces) = await Task.Run(() =>
            {
                var images = Cut(parts);
                // Kept gets the job's Stitches, both strings and DiskStitch.Arrange as the way to
                // make the pieces; the cutting itself runs every time.
                return (images, DiskFound.Kept(job, f => f.Stitches, key, placesOn, () =>
                    DiskStitch.Arrange(images, progress)));
            });
            if (shown != _shown) return;
            // Picked keeps the source entries so PutPicksBack can restore this selection if the
            // user declines to let the stitch go.
            var free = new FreeStitch { Images = images, What = what,
                Picked = rows.Select(r => r.Entry).ToList() };
            free.Join.Pieces = pieces;
            _free = free;
            await ShowFreeAsync();
        }
        catch (Exception ex)
        { Log.Error(ex, "Laying out {What} failed", what); if (shown == _shown) Status = "The pieces could not be laid out: " + ex.Message; }
    }

    /// <summary>
    /// For each piece, joins its source, PartOn at 2, strokes, levels, colour key and flaps, and
    /// hashes the whole behind a '1|' prefix.
    /// </summary>
    static string PlacesOn(IEnumerable<(Part Part, string Source, List<List<MmPoint>>? Flaps)> parts) =>
        "1|" + DiskFound.Hashed(string.Join("+", parts.Select(p =>
            $"{p.Source}|{PartOn(p.Part, 2)}|{DiskFound.Json<IReadOnlyList<RetouchStroke>>(p.Part.Strokes)}|{DiskFound.Json<PictureLevels>(p.Part.Levels)}{ColourKey(p.Part.Colours)}|{DiskFound.Json(p.Flaps)}")));

    /// <summary>
    /// Pairs each frame with its part, a source of DiskStitch.PartPrefix plus the frame key, and
    /// its kept flaps, or null when none are kept.
    /// </summary>
    List<(Part Part, string Source, List<List<MmPoint>>? Flaps)> PartsOf(IEnumerable<FrameRef> frames) =>
        frames.Select(f => (PartOf(f), DiskStitch.PartPrefix + f.Key, KeptFlaps(f))).ToList();

    /// <summary>
    /// Cuts the parts in parallel; each iteration writes only its own slot, so the list keeps the
    /// parts' order without locking. Only sleeve backs get flaps folded out, from kept flaps or
    /// else from flaps found on a fresh DiskCutter.Cut of the frame.
    /// </summary>
    static List<(CutOut Image, string Source)> Cut(List<(Part Part, string Source, List<List<MmPoint>>? Flaps)> parts)
    {
        var pieces = new (CutOut Image, string Source)[parts.Count];
        Parallel.For(0, parts.Count, i =>
        {
            var p = parts[i];
            var cut = CutOf(p.Part);
            if (p.Part.Frame.Kind != DiskKind.SleeveBack) { pieces[i] = (cut, p.Source); return; }
            var flaps = p.Flaps ?? FoundFlaps(p.Part, () => DiskCutter.Cut(p.Part.Path, p.Part.Glass, p.Part.Area, p.Part.Frame, 1));
            pieces[i] = (DiskSleeves.WithFlapsOut(cut, flaps), p.Source);
        });
        return pieces.ToList();
    }

    /// <summary>
    /// True for two or more rows, or for a single row that is not a stitch, whose front scan is in
    /// _sheets and whose frame is a sleeve back.
    /// </summary>
    bool CanStitch(IReadOnlyList<DiskRow> rows) =>
        rows.Count >= 2 || (rows.Count == 1 && rows[0].Entry.Stitch == null
            && _sheets.ContainsKey(rows[0].Entry.Front!.Scan) && FrameOf(rows[0].Entry.Front!).Kind == DiskKind.SleeveBack);

    /// <summary>
    /// Reopens a stitch already in the list: its frames are cut again and it is shown as a listed
    /// FreeStitch, so AddFree and AskedAboutStitch leave it alone.
    /// </summary>
    async Task OpenStitchAsync(DiskRow row)
    {
        var stitch = row.Entry.Stitch;
        if (stitch is null || Root is null) return;
        int shown = ++_shown;
        StopWorking(); StopWorkingAhead(); ForgetShown();
        // Set after ForgetShown, which clears _chosen.
        _chosen = row;
        using var _ = Working();
        Status = "Making " + row.Title.ToLowerInvariant() + "…";
        try
        {
            var parts = PartsOf(DiskStitch.Frames(stitch));
            var images = await Task.Run(() => Cut(parts));
            if (shown != _shown) return;
            _free = new FreeStitch { Images = images, Join = stitch, What = row.Title, Listed = true };
            await ShowFreeAsync();
        }
        catch (Exception ex)
        { Log.Error(ex, "Showing {What} failed", row.Title); if (shown == _shown) Status = row.Title + " could not be shown: " + ex.Message; }
    }

    /// <summary>
    /// Lists the stitch in hand, only when it is unlisted and has a Join.Mode, the state in which
    /// ShowFreeAsync shows it as one made picture.
    /// </summary>
    void AddFree()
    {
        var free = _free;
        if (free is not { Listed: false, Join.Mode: not null }) return;
        // A null result means a piece now belongs to another item; otherwise it carries the new
        // entry, its number and the items it replaced.
        if (DiskOrder.AddStitch(_disks, free.Join) is not { } added)
        { Status = "The stitch could not be added: one of its pieces is in another item now."; return; }
        // The job gets copies of the entries rather than the list's own objects.
        _job.Disks = _disks.Select(d => d.Copy()).ToList();
        free.Listed = true;
        free.What = $"Stitch {added.number}";
        ShowDisks();
        // The new row is found by reference to the added entry and picked alone, with _filling
        // raised around the pick as elsewhere in this file.
        if (DiskList.Items.OfType<DiskRow>().FirstOrDefault(r => ReferenceEquals(r.Entry, added.entry)) is { } row)
        {
            _filling = true;
            DiskList.PickOnly(row);
            _filling = false;
            DiskList.ScrollIntoView(row);
        }
        ViewTitle.Text = free.What;
        ShowStrip();
        // added.taken lists the items the stitch took the place of. It may be empty, hold one item or
        // hold several.
        string where = added.taken.Count switch
        {
            0 => "",
            1 => $", in the place of item {added.taken[0]}",
            _ => ", in the place of items " + string.Join(", ", added.taken),
        };
        // With number 7 and taken holding 3 and 5 this reads "Item 7: the stitch, in the list, in
        // the place of items 3, 5, finished."
        Status = $"Item {added.number}: the stitch, in the list{where}, finished. Its pieces' frames are green with its number on their pictures.";
    }

    /// <summary>
    /// Whether leaving the stitch in hand is a question being asked at the moment, so
    /// the next thing wanted while it's unlisted asks only once.
    /// </summary>
    bool AskedAboutStitch(DiskEntry? item)
    {
        // False means there is no unlisted stitch and the caller goes on; true tells the caller to
        // stop, because the question is already pending or has just been queued.
        var free = _free;
        if (free is null || free.Listed) return false;
        if (_askingAboutStitch) return true;
        _askingAboutStitch = true;
        // The question runs later on the dispatcher, after the current handler returns; it drops
        // mouse capture first, then on a yes shows what was wanted and on a no restores the
        // stitch's picks.
        Dispatcher.BeginInvoke(new Action(() =>
        {
            Mouse.Capture(null);
            bool letGo = LetGoOfStitch();
            _askingAboutStitch = false;
            if (!letGo) { PutPicksBack(free); return; }
            if (item is null) ShowPicture();
            else ShowItem(item);
        }));
        return true;
    }

    /// <summary>
    /// Reselects the rows the stitch was made from and clears the picture pick, the pending pick
    /// and _chosen, all with _filling raised.
    /// </summary>
    void PutPicksBack(FreeStitch free)
    {
        _pickWhenShown = null;
        _filling = true;
        PictureList.SelectedItem = null;
        DiskList.SelectedItems.Clear();
        foreach (var row in DiskList.Items.OfType<DiskRow>().Where(r => free.Picked.Contains(r.Entry)))
            DiskList.SelectedItems.Add(row);
        _chosen = null;
        _filling = false;
    }

    /// <summary>
    /// Shows the entry's row if it is listed; a row already selected is not picked again, so a
    /// selection that includes it stays whole.
    /// </summary>
    void ShowItem(DiskEntry item)
    {
        if (DiskList.Items.OfType<DiskRow>().FirstOrDefault(r => ReferenceEquals(r.Entry, item)) is not { } row) return;
        if (!DiskList.SelectedItems.Contains(row))
        {
            _filling = true;
            DiskList.PickOnly(row);
            _filling = false;
        }
        ShowPickedAsync(row);
    }

    /// <summary>
    /// Drags an unlisted made stitch out as StitchFormat data; anything else falls back to
    /// CarryItemToMark. The hint appears only when no target took the drop and the same stitch is
    /// still unlisted.
    /// </summary>
    void OnStitchDraggedOut(object sender, EventArgs e)
    {
        var free = _free;
        if (free is not { Listed: false, Join.Mode: not null }) { CarryItemToMark(); return; }
        if (DragDrop.DoDragDrop(View, new DataObject(StitchFormat, true), DragDropEffects.Copy) == DragDropEffects.None
            && ReferenceEquals(_free, free) && !free.Listed)
            Status = "Drop the stitch on the list to add it, or use Add to list in the bar. Not in the list yet: Add to list keeps it; showing anything else asks first.";
    }

    /// <summary>
    /// Clears all shown state, the free stitch included, and blanks the view; the picture list's
    /// selection is cleared with _filling raised.
    /// </summary>
    void ForgetShown()
    {
        _free = null;
        _disk = null;
        MarkShown(null, DiskSide.Front);
        _section = null;
        _cropping = null;
        _stitched = null;
        _labelled = null;
        _flapped = null;
        _sideCut = null;
        _framed = null;
        _pickWhenShown = null;
        _chosen = null;
        _filling = true;
        PictureList.SelectedItem = null;
        _pictureShown = null;
        _filling = false;
        LeaveRetouch();
        View.Framing = false;
        View.Labelling = false;
        View.Outlining = false;
        View.Show(null, default, 0);
        ViewHint.Visibility = Visibility.Collapsed;
        View.LabelName = "Label";
        ShowStrip();
    }

    /// <summary>
    /// Shows _free under a new token. While Join.Mode is null its pieces are movable layers;
    /// otherwise the stitch is made on a worker thread, and in either case painting mode goes to
    /// the matching retouch view instead.
    /// </summary>
    async Task ShowFreeAsync()
    {
        var free = _free;
        if (free is null) return;
        int shown = ++_shown;
        ShowStrip();
        ShowLevels();
        ViewTitle.Text = free.What;
        View.Framing = false;
        View.Labelling = false;
        View.Outlining = false;
        ViewHint.Visibility = Visibility.Collapsed;
        _cropping = null;
        _stitched = null;
        if (free.Join.Mode is null)
        {
            // Each piece starts with its image and no cut; layers are looked up from the piece
            // source through FreeLayerOf.
            var st = new Stitched
            {
                Join = () => free.Join,
                What = free.What,
                Pieces = free.Join.Pieces.Select(p => new Laid(free.ImageOf(p), p.Copy(), null)).ToList(),
                Key = free.Key,
                LayerOf = piece => FreeLayerOf(piece.Source),
                LookOf = FreeLooksOf(free, true, true),
                Shared = (free.Join.Levels, free.Join.Colours),
            };
            var lookOf = st.LookOf;
            // Looks are made off the UI thread; a piece whose source has no look keeps a null cut.
            var looks = await Task.Run(() => LooksMade(st.Pieces.Select(p => (p.Image, p.Piece)), lookOf, FreeLayerOf));
            if (shown != _shown || !ReferenceEquals(_free, free)) return;
            // Only when some look came back is the Stitched rebuilt, with each piece's cut looked
            // up by source and every other member carried over.
            if (looks.Count > 0)
                st = new Stitched
                {
                    Join = st.Join,
                    What = st.What,
                    Pieces = st.Pieces.Select(p => new Laid(p.Image, p.Piece,
                        looks.TryGetValue(p.Piece.Source, out var look) ? look.Cut : null)).ToList(),
                    Key = st.Key,
                    LayerOf = st.LayerOf,
                    LookOf = st.LookOf,
                    Shared = st.Shared,
                };
            if (_painting)
            {
                await ShowLayersRetouchAsync(st, free.What, shown, () => _painting && ReferenceEquals(_free, free));
                return;
            }
            LeaveRetouch();
            _stitched = st;
            ShowPieces();
            ShowTurnBar();
            TurnLeftButton.IsEnabled = TurnRightButton.IsEnabled = true;
            Status = free.What + ": the layers laid where they fit. Drag a layer to move it, turn it with the arcs, ↺ ↻ or the ruler; a painting tool paints the layer taken. Line up matches them where they overlap; Finalize stitch makes them one picture." + Unlisted(free);
            return;
        }
        if (_painting)
        {
            await ShowJoinRetouchAsync(free.Key, free.Join, free.What, "the stitch", () => FreeLooked(free, true, true), shown, free.Join.Levels);
            return;
        }
        LeaveRetouch();
        ClearView();
        ShowTurnBar();
        TurnLeftButton.IsEnabled = TurnRightButton.IsEnabled = false;
        Status = "Making the stitch…";
        try
        {
            // Counted before making, for the status: 1 gives ", with its 1 stroke" and Undo names
            // the last stroke; 0 adds no stroke text and Undo names the stitch.
            int strokes = free.Join.Strokes.Count;
            var made = await Task.Run(FreeMaker(free, true, true, true));
            if (shown != _shown || !ReferenceEquals(_free, free)) return;
            Show(made);
            string withStrokes = strokes != 0 ? $", with its {strokes} stroke{(strokes == 1 ? "" : "s")}" : "";
            Status = $"{free.What}{withStrokes}. Undo (Ctrl+Z) takes {(strokes == 0 ? "the stitch" : "the last stroke")} off."
                + (free.Listed ? "" : " Add to list, or drag it onto the list, to keep it. Not in the list yet: Add to list keeps it; showing anything else asks first.");
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Showing {What} failed", free.What);
            if (shown == _shown) Status = "The stitch could not be made: " + ex.Message;
        }
    }

    /// <summary>
    /// Gives a layer maker for a piece source, or null when the source lacks DiskStitch.PartPrefix,
    /// the rest does not parse as a frame, or the frame no longer exists. For sleeve backs the
    /// maker pads the bare layer by the room the flaps need and folds them out after; flaps that
    /// are not kept are found when the maker runs.
    /// </summary>
    Func<LayerSource>? FreeLayerOf(string source)
    {
        if (!source.StartsWith(DiskStitch.PartPrefix, StringComparison.Ordinal)
            || DisksJob.Parse(source.Substring(DiskStitch.PartPrefix.Length)) is not { } frame
            || !FrameExists(frame))
            return null;
        var part = PartOf(frame);
        var layer = PartLayer(part, frame);
        if (part.Frame.Kind != DiskKind.SleeveBack) return layer;
        var flapsSet = KeptFlaps(frame);
        return () =>
        {
            var bare = layer();
            var flaps = flapsSet ?? FoundFlaps(part, () => DiskCutter.Cut(part.Path, part.Glass, part.Area, part.Frame, 1));
            var room = DiskSleeves.FlappedRoom(bare.Base, flaps);
            return bare.Then(s => s.Padded(room.left, room.top, room.width, room.height))
                with { After = _ => DiskSleeves.WithFlapsOut(bare.Base, flaps) };
        };
    }
    #endregion
}
