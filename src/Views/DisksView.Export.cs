/*
 * Exports finished disks as image files and keeps the per-piece finished marks that decide what
 * gets exported. ExportAsync picks the finished entries and reads any pictures they still need. It
 * then turns each entry into write jobs through JobsOf, JobOf and StitchJob, and hands them to
 * DiskExport.WriteAsync behind a modal progress dialog. Each job holds a delegate, so the image
 * work runs while the dialog writes, not when the job list is built. The _exporting flag is set
 * around both the reading and the writing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Serilog;
using DiskScan.Disks;
using ArchiveTools.Shared.Processing;
using ArchiveTools.Shared.Dialogs;

namespace DiskScan.Views;

public partial class DisksView : UserControl
{
    /// <summary>
    /// Drops what the view shows once its disk has left _disks. A listed free stitch whose join no
    /// entry holds any more is forgotten first and ends the call; otherwise the shown row is
    /// cleared if its entry is gone.
    /// </summary>
    void ForgetGoneDisk()
    {
        var free = _free;
        // The match is by reference, so an equal but separate join counts as gone.
        if (free is { Listed: true } && !_disks.Any(d => ReferenceEquals(d.Stitch, free.Join)))
        {
            _shown++;
            ForgetShown();
            ViewTitle.Text = "View";
            return;
        }
        var row = _disk;
        if (row is null || _disks.Contains(row.Entry))
            return;
        _shown++;
        _disk = null;
        // Every result cached for the old disk is dropped along with the row, so nothing of it
        // stays behind.
        _section = null; _cropping = null; _stitched = null;
        _labelled = null; _flapped = null; _sideCut = null;
        LeaveRetouch();
        View.Framing = View.Labelling = View.Outlining = false;
        View.Show(null, default, 0);
        ViewTitle.Text = "View";
        ViewHint.Visibility = System.Windows.Visibility.Collapsed;
        TurnLeftButton.IsEnabled = TurnRightButton.IsEnabled = false;
    }

    /// <summary>
    /// The first &amp;&amp; binds tighter than the ||s, so a tape face is one-faced only if it is
    /// also a label or sleeve.
    /// </summary>
    static bool OneFace(DiskKind kind) =>
        DiskSizes.IsFace(kind) && kind != DiskKind.Tape || DiskSizes.IsLabel(kind)
        || kind is DiskKind.Spine or DiskKind.Other or DiskKind.Generic
        || DiskSizes.IsSleeve(kind);

    /// <summary>The pictures the picks read from, with the settings that run them and the disk. If this change, the picks have to read again.</summary>
    static string KeyOf(Part part, double margin = 0)
    {
        var frame = part.Frame;
        // With no cover glass this segment is empty but keeps its place. The write times make a
        // file saved again give a new key under the same path.
        var cover = part.Glass is null ? "" : $"{part.Glass}|{File.GetLastWriteTimeUtc(part.Glass):O}";
        return $"{part.Path}|{File.GetLastWriteTimeUtc(part.Path):O}|{cover}|{part.Area}|{frame.X}|{frame.Y}|{frame.Width}|{frame.Height}|{frame.Angle}|{frame.Turns}|{KeyOf(frame)}|{margin}|{DiskStrokes.KeyOf(part.Strokes)}|{part.Levels}{ColourKey(part.Colours)}";
    }

    /// <summary>
    /// Corners use the round-trip R format, so frames that differ only in a last digit still key
    /// apart; a frame without corners gives an empty string.
    /// </summary>
    static string KeyOf(DiskFrame frame) => frame.Corners is null
        ? "" : string.Join(";", frame.Corners.Select(p => $"{p.X:R} {p.Y:R}"));

    /// <summary>
    /// Null flaps give "found" while an empty list gives "", so the two key differently. Example:
    /// one flap of points (1,2) and (3,4) gives "1 2,3 4".
    /// </summary>
    static string KeyOf(List<List<MmPoint>>? flaps) => flaps is null
        ? "found" : string.Join(";", flaps.Select(f => string.Join(",", f.Select(p => $"{p.X:R} {p.Y:R}"))));

    /// <summary>
    /// Not kept gives "found", kept with a frame gives its numbers and corners, and kept with no
    /// frame gives "none".
    /// </summary>
    static string KeyOf((bool, DiskFrame?) kept) => kept.Item1
        ? kept.Item2 is { } frame
            ? $"{frame.X:R} {frame.Y:R} {frame.Width:R} {frame.Height:R} {frame.Angle:R} {KeyOf(frame)}"
            : "none" : "found";

    /// <summary>
    /// Climbs from the clicked element to its ListBoxItem in DiskList; anything outside a list item
    /// gives null.
    /// </summary>
    DiskRow? RowAt(object source)
    {
        if (source is DependencyObject d && ItemsControl.ContainerFromElement(DiskList, d) is ListBoxItem item)
            return item.DataContext as DiskRow;
        return null;
    }

    /// True when it wrote at least one file with nothing left out and nothing unread.
    /// <param name="picked">Only those disks. Null cuts every listed disk</param>
    public async Task<bool> ExportAsync(ExportFormat format, IReadOnlyCollection<DiskEntry>? picked = null)
    {
        // The root is kept so that, after the await, the code can check the same project is still
        // open.
        var root = Shell?.Root;
        if (root is null || _exporting)
            return false;

        // An empty wanted list skips this message and ends at the no-items message below.
        var wanted = DiskExport.Numbered(_disks, picked);
        var disks = wanted.Where(d => IsFinished(d.Item)).ToList();
        if (wanted.Count > 0 && disks.Count == 0)
        {
            Status = "Nothing finished to export.";
            return false;
        }

        // Pictures still to read are gathered case-insensitively, so disks on the same file read
        // it once.
        var unread = disks.SelectMany(d => UnreadOf(d.Item)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        if (unread.Count > 0)
        {
            // _exporting is also set while reading, so a second call made during the await returns
            // false.
            _exporting = true;
            try { await ReadForDisksAsync(unread, () => true); }
            finally { _exporting = false; }
            if (Shell?.Root != root)
                return false;
            // The list may change while reading. Picked entries are found again in _disks by Front
            // rather than by reference, and finished is checked anew.
            var current = DiskExport.Numbered(_disks, picked is null ? null : [.. _disks.Where(d => picked.Any(p => p.Front == d.Front))]);
            disks = current.Where(d => IsFinished(d.Item)).ToList();
            // A finished disk that is still not known means a read failed, and then nothing is
            // written.
            if (disks.Any(d => !IsKnown(d.Item)))
            {
                Status = "Not exported: a picture the items are on could not be read, the log says why.";
                return false;
            }
        }

        if (disks.Count == 0)
        {
            Status = "No items to export: add a frame to the list first.";
            return false;
        }

        // ToList runs the lazy JobsOf iterators now, inside Writing, so every job is built before
        // the dialog opens.
        var jobs = Writing(() =>
            disks.SelectMany(d => JobsOf(d.Item, d.Number, format)).ToList());
        var folder = Path.Combine(root, "export");
        var window = Window.GetWindow(this);
        _exporting = true;
        ExportResult? result = null;
        // result is set only if WriteAsync returns. An error or a stop before that leaves it null.
        var progress = ProgressDialog.Determinate(window!, "Exporting", async (report, token) =>
            result = await DiskExport.WriteAsync(jobs, folder, format, report, token));
        try
        {
            progress.ShowDialog();
        }
        finally
        {
            _exporting = false;
        }
        // A null result with no error is reported as a stop.
        if (progress.Error is not null || result is null)
        {
            var why = progress.Error?.Message ?? "it was stopped";
            Status = $"Export failed: {why}";
            MessageDialog.Show(window!, "Export", "The export failed", why);
            return false;
        }
        // Example: one written file reads "1 file", three read "3 files".
        var count = $"{result.Written.Count} file{(result.Written.Count == 1 ? "" : "s")}";
        var opening = result.Cancelled ? $"Export stopped: {count} written"
            : result.Failed.Count > 0 ? $"{count} written, {result.Failed.Count} could not be made" : $"{count} written";
        Status = $"{opening}, in export.";
        var summary = $"In {folder}";
        MessageDialog.Show(window!, "Export", opening,
            result.Failed.Count == 0 ? summary : $"{summary}\n\n" + string.Join("\n", result.Failed));
        // A cancelled run or any failed file makes this false, even when files were written.
        return !result.Cancelled && result.Failed.Count == 0;
    }

    /// <summary>
    /// A piece with no frame keys as its name followed by a bare "|".
    /// </summary>
    internal static string PieceKey(PieceRow piece) => piece.Name + "|" + piece.Frame?.Key;

    /// <summary>Whether this piece counts as finished: a disk marked before it knew its pieces counts them all</summary>
    internal static bool PieceFinished(DiskEntry entry, PieceRow piece) =>
        entry.FinishedPieces.Contains(PieceKey(piece)) || (entry.Finished && entry.FinishedPieces.Count == 0);

    /// <summary>A card follows its pieces: it is finished once every piece in there is
    /// <remarks>A disk marked before this knew its pieces is taken as having wanted them all</remarks></summary>
    internal static bool FollowPieces(DiskEntry entry, ObjectCard card)
    {
        // Stitched entries are not driven by their pieces.
        if (entry.Stitch is not null)
            return false;
        var keys = card.Files.Select(f => PieceKey(f.Piece)).Distinct().ToList();
        if (keys.Count == 0)
            return false;
        // The migration fills FinishedPieces with every key. The return is then true even if
        // Finished stays the same, since the entry still changed.
        var migrated = false;
        if (entry.Finished && entry.FinishedPieces.Count == 0)
        {
            entry.FinishedPieces = [.. keys];
            migrated = true;
        }
        // Example: keys A and B with only A listed gives done false, so a finished entry is
        // unmarked and true is returned.
        var done = keys.All(entry.FinishedPieces.Contains);
        if (done == entry.Finished)
            return migrated;
        entry.Finished = done;
        return true;
    }

    /// <param name="pieces">One card's pieces</param>
    /// <param name="finished">Whether they are to be finished or not</param>
    void MarkPieces(DiskRow row, IReadOnlyList<PieceRow> pieces, bool finished)
    {
        var entry = row.Entry;
        var card = CardFor(entry, row.Number, Shell?.Project.Export ?? ExportFormat.Png);
        // The old all-finished mark becomes explicit keys first, so unmarking one piece keeps the
        // others finished. Example: pieces A and B, disk finished with no keys; unmarking A leaves
        // [B] and the disk becomes not finished.
        if (entry.Finished && entry.FinishedPieces.Count == 0)
            entry.FinishedPieces = [.. card.Files.Select(f => PieceKey(f.Piece)).Distinct()];
        foreach (var key in pieces.Select(PieceKey))
        {
            if (!finished)
                entry.FinishedPieces.Remove(key);
            else if (!entry.FinishedPieces.Contains(key))
                entry.FinishedPieces.Add(key);
        }

        // wasDone decides whether the card closes and whether the status adds a sentence about the
        // whole disk.
        var wasDone = entry.Finished;
        FollowPieces(entry, card);
        if (entry.Finished && !wasDone)
            CardStateOf(entry).IsOpen = false;
        // _job gets copies of the entries, not the entries themselves.
        _job.Disks = _disks.Select(d => d.Copy()).ToList();
        ShowDisks();
        ShowAddBar();
        var what = pieces.Count == 1 ? row.Title + ", " + pieces[0].Name.ToLowerInvariant() : $"{row.Title}: {pieces.Count} pieces";
        Status = what + " " + (finished ? "marked as finished" : "no longer marked as finished") + "."
            + (entry.Finished != wasDone ? entry.Finished ? $" {row.Title} is finished." : $" {row.Title} is not finished." : "");
    }

    /// <summary>
    /// An async void method gives callers nothing to await, so every exception is caught and logged
    /// here.
    /// </summary>
    async void ExportSelected(IReadOnlyCollection<DiskEntry> picked)
    {
        try { await ExportAsync(Shell?.Project.Export ?? ExportFormat.Png, picked); }
        catch (Exception ex) { Log.Error(ex, "Exporting the picked items failed"); Status = "Export failed: " + ex.Message; }
    }

    IEnumerable<ExportJob> JobsOf(DiskEntry entry, int number, ExportFormat format)
    {
        var extension = DiskFiles.Extension(format);
        // A stitched entry yields a single job for the join and none for its pieces, whatever its
        // finished marks.
        if (entry.Stitch is { } stitch)
        {
            yield return StitchJob(stitch, number, extension);
            yield break;
        }
        // Only the card's finished pieces are written.
        foreach (var (name, piece) in CardFor(entry, number, format).Files)
            if (PieceFinished(entry, piece))
                yield return JobOf(entry, name, piece, extension);
    }

    ExportJob JobOf(DiskEntry entry, string name, PieceRow piece, string extension)
    {
        // The sleeve maker is made once here and run on each write. Its job name gets no extension
        // and its flag is true, unlike the other jobs.
        if (IsSleeve(piece))
        {
            var sleeve = SleeveMaker(entry);
            return new ExportJob(name, () => sleeve().Cut, true);
        }
        if (piece.IsStitch)
        {
            // The stitched maker may be null, so this job can produce null.
            var stitched = StitchedMaker(entry, false, true, true, true);
            return new ExportJob(name + extension, () => stitched?.Invoke(), false);
        }
        var part = PartOf(piece.Frame);
        // Found labels use the kept label frame, read when the job is built.
        if (piece.Side is DiskSide.LabelFound or DiskSide.LabelBackFound)
        {
            var kept = KeptLabel(piece.Frame);
            var label = Shared(part, entry, false);
            return new ExportJob(name + extension, () => LabelOf(label, kept, true), false);
        }
        return new ExportJob(name + extension, () => CutOf(part), false);
    }

    /// A joined one has no disk picture: the two cuts are worked together first, and when they join the result is stroked the way the stitching picture is
    ExportJob StitchJob(StitchJoin stitch, int number, string extension)
    {
        // Pieces and strokes are copied now, so edits to the join after the job is built do not
        // reach what is written.
        var parts = PartsOf(DiskStitch.Frames(stitch));
        var pieces = stitch.Pieces.Select(p => p.Copy()).ToList();
        var mode = stitch.Mode ?? StitchMode.Layered;
        var levels = stitch.Levels;
        var lookOf = LooksOf(new Look(levels, Resolved(stitch.Colours)), pieces, true, true);
        // There is one free layer per distinct source. GetValueOrDefault below gives the default
        // for a source that has no layer.
        var layers = pieces.Select(p => p.Source).Distinct().ToDictionary(s => s, FreeLayerOf);
        IReadOnlyList<RetouchStroke> strokes = [.. stitch.Strokes];
        return new ExportJob(DiskExport.StitchStem(number) + extension, () =>
        {
            var images = Cut(parts);
            // Each piece takes the image cut from its own source; First throws if no image has
            // that source.
            var cuts = pieces.Select(p => (image: images.First(i => i.Source == p.Source).Image, place: p)).ToList();
            var (joined, palette) = JoinedLooked(cuts, mode, LooksMade(cuts, lookOf, s => layers.GetValueOrDefault(s)));
            return DiskStrokes.PaintedOn(joined, CutMapping.Itself, DiskStrokes.Levelled(strokes, levels), palette);
        }, false);
    }

    /// <summary>
    /// An unlisted free stitch gets the NotListed text; a listed one gets nothing.
    /// </summary>
    static string Unlisted(FreeStitch free) => free.Listed ? "" : NotListed;
}
