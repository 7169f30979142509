/*
 * Finds, caches and edits the disk, spine, sleeve and label frames on the scanned pictures of the
 * disks view, and turns hand-set frames into list items. Frames come either from a page's scan in
 * the job (set by hand) or from the disk finder. Finder results are kept under a stamp built from
 * the picture and its empty-glass profiles. WorkAhead cuts the frames of the current and next
 * picture on background tasks, cancelled through _ahead. Async steps capture Root or _shown first
 * and drop their result if the view moved on in the meantime.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using DiskScan.Disks;
using DiskScan.Processing;
using Serilog;
using ArchiveTools.Shared.Processing;
using ArchiveTools.Shared.Processing.Imaging;
using ArchiveTools.Shared.Scanning;

namespace DiskScan.Views;

public partial class DisksView
{
  /// <summary>
  /// Cancels any earlier work-ahead and stores a new source in _ahead. It then cuts the current
  /// row's sheet frames, then the frames of the row after it in list order. Being async void, it
  /// catches everything itself: cancellation is ignored and other failures are only logged at debug
  /// level.
  /// </summary>
  private async void WorkAhead(PictureItem row)
  {
    StopWorkingAhead();
    var token = (_ahead = new()).Token;
    var root = Root;
    var order = PictureList.Items.OfType<PictureItem>().ToList();
    // If the row is not in the list or is the last one, next is null and only the current row's
    // frames are worked.
    var i = order.FindIndex(p => p.Name == row.Name);
    PictureItem? next = i >= 0 && i + 1 < order.Count ? order[i + 1] : null;
    try
    {
      // A row without a sheet gives an empty list, so MakeAhead has nothing to cut for it.
      var parts = _sheets.TryGetValue(row.Name, out var sheet)
                    ? sheet.Frames.Select((_, i) => (PartOf(new(row.Name, i)), KeptFlaps(new(row.Name, i)))).ToList()
                    : [];
      await Task.Run(() => MakeAhead(parts, token), token);
      // Root is compared with the value captured before the await, so a change of folder stops the
      // work before the next picture.
      if (next is null || token.IsCancellationRequested || Root != root) return;
      var path = PathOf(next);
      // Frames set by hand win; otherwise the finder runs with keep: false, so frames found only
      // for working ahead are not stored as kept results.
      var frames = _job.Scans.GetValueOrDefault(next.Name)?.Frames ?? (await Find(path, keep: false)).Frames;
      if (token.IsCancellationRequested || Root != root) return;
      var nextParts = frames.Select((frame, i) =>
      {
        var (glass, area) = GlassOf(next.Name, frame);
        return (new Part(path, glass, area, frame.Copy(), [], null, null), KeptFlaps(new(next.Name, i)));
      }).ToList();
      await Task.Run(() =>
      {
        ScanMemory.Screen(path, 1600);
        MakeAhead(nextParts, token);
      }, token);
    }
    catch (OperationCanceledException) { }
    catch (Exception ex) { Log.Debug(ex, "Working ahead from {Name} stopped", row.Name); }
  }

  /// <summary>
  /// Cuts each part in turn and checks the token between the costly calls. Cancellation therefore
  /// throws between steps, into WorkAhead's catch. Two-faced disks get their label found. Sleeves
  /// get their flaps found and opened out.
  /// </summary>
  private static void MakeAhead(IReadOnlyList<(Part Part, List<List<MmPoint>>? Flaps)> parts, CancellationToken token)
  {
    foreach (var (part, kept) in parts)
    {
      token.ThrowIfCancellationRequested();
      var kind = part.Frame.Kind;
      var cut = DiskCutter.Cut(part.Path, part.Glass, part.Area, part.Frame);
      token.ThrowIfCancellationRequested();
      if (DiskSizes.IsDisk(kind) && !OneFace(kind)) FoundLabel(part, () => DiskCutter.AsFramed(part.Path, part.Glass, part.Area, part.Frame));
      else if (DiskSizes.IsSleeve(kind))
      {
        var found = FoundFlaps(part, () => cut);
        token.ThrowIfCancellationRequested();
        // Kept flaps override found ones even when empty: if kept is an empty list, nothing is
        // opened even if the finder found two flaps.
        if ((kept ?? found).Count > 0) DiskSleeves.WithFlapsOut(CutOf(part), kept ?? found);
      }
    }
  }

  /// <summary>
  /// Spine frames get neither element. A scan lacking a scanner id or a glass area returns only its
  /// glass, or null when there is no scan. Otherwise the first element is the empty-glass picture
  /// for this picture and scanner.
  /// </summary>
  private (string? ScannerId, ScanArea? Glass) GlassOf(string name, DiskFrame? frame = null)
  {
    var scan = _job.Scans.GetValueOrDefault(name);
    if (frame?.Kind == DiskKind.Spine) return (null, null);
    if (scan is not { ScannerId.Length: > 0, Glass: not null })
      return (null, scan?.Glass);
    return (EmptyGlass.For(RootPictures.Full(Root, name), scan.ScannerId), scan.Glass);
  }

  /// <summary>
  /// The stamp joins a constant leading field, the picture's stamp, the stamp of each empty-glass
  /// profile and the glass area. Find passes it to TryKept and Keep, so a change in any of these
  /// parts gives a different stamp.
  /// </summary>
  private string FramesOn(string path)
  {
    var scan = _job.Scans.GetValueOrDefault(NameOf(path));
    var profiles = scan is { ScannerId.Length: > 0, Glass: not null } ? EmptyGlass.Profiles(scan.ScannerId) : [];
    return $"{11}|{DiskFound.Stamp(path)}|{string.Join("|", profiles.Select(DiskFound.Stamp))}|{scan?.Glass}";
  }

  /// <summary>
  /// The memory key pairs each profile path with its last write time in round-trip format, plus the
  /// area, so a rewritten profile gives a new key. With no profiles, the finder reads without an
  /// empty glass.
  /// </summary>
  private Task<DiskFinder.Reading> Read(string path)
  {
    var scan = _job.Scans.GetValueOrDefault(NameOf(path));
    var profiles = scan is { ScannerId.Length: > 0, Glass: not null } ? EmptyGlass.Profiles(scan.ScannerId) : [];
    var area = scan?.Glass;
    var key = $"{string.Join("|", profiles.Select(p => p + File.GetLastWriteTimeUtc(p).ToString("O")))}|{area}";
    var scannerId = scan?.ScannerId ?? "";
    return Task.Run(() => ScanMemory.Reading(path, key, () => DiskFinder.Read(path,
      profiles.Count == 0 ? null : EmptyGlass.For(path, scannerId), area)));
  }

  /// <summary>
  /// _job is captured before the awaits, so the result is kept in the job the call started with. A
  /// kept result under the current stamp is returned without reading the picture.
  /// </summary>
  private async Task<FoundFrames> Find(string path, bool keep = true)
  {
    var job = _job;
    var name = NameOf(path);
    var on = FramesOn(path);
    if (DiskFound.TryKept(job, f => f.Frames, name, on, out var kept) && kept is not null) return kept;

    var reading = await Read(path);
    var foundDisks = await Task.Run(() => DiskFinder.Find(reading));
    var found = new FoundFrames
    {
      Frames = foundDisks.Disks.Select(DiskFrame.Of).ToList(),
      AgainstGlass = foundDisks.AgainstGlass,
    };
    if (keep) DiskFound.Keep(job, f => f.Frames, name, on, found);
    return found;
  }

  /// <summary>Reads back the frames the finder kept for the pictures.</summary>
  private void KnowFound()
  {
    // Without a root there are no full paths to stamp, so nothing is read back.
    if (Root is not { } root) return;
    foreach (var name in DiskFound.Keys(_job, f => f.Frames))
    {
      if (DiskFound.TryKept(_job, f => f.Frames, name, FramesOn(RootPictures.Full(root, name)), out var found)
          && found is not null)
        _found[name] = found.Frames;
    }
  }

  /// <summary>
  /// Snaps a released frame onto the finder's disk under it.
  /// </summary>
  private async void OnFrameLetGo(object? sender, int index)
  {
    if (PictureList.SelectedItem is not PictureItem { } row || View.Frame(index) is not { } frame) return;
    var shown = _shown;
    FoundDisk? under;
    try
    {
      var reading = await Read(PathOf(row));
      under = await Task.Run(() => DiskFinder.Under(reading, frame));
    }
    catch (Exception ex)
    {
      Log.Warning(ex, "Snapping a frame on {Path} failed", PathOf(row));
      return;
    }
    // The snap is dropped if the picture changed, or the frame was moved, turned or reshaped while
    // the finder ran, so an old answer never undoes a newer drag.
    if (shown != _shown || View.Frame(index) is not { } now || now.X != frame.X || now.Y != frame.Y
        || now.Angle != frame.Angle || !now.FourCorners().SequenceEqual(frame.FourCorners()))
      return;
    if (under is null)
    {
      Status = "Left where it was let go.";
      return;
    }
    View.Snap(index, DiskFrame.Of(under));
    Status = $"The frame put on the " + (under.Kind == DiskKind.Spine ? "spine" :
      DiskSizes.IsSleeve(under.Kind) ? "sleeve" : DiskSizes.Name(under)) + " under it. Alt while letting go leaves it where it is.";
  }

  /// <summary>The frames a page has, found on the page if not already.</summary>
  private async Task<IReadOnlyList<DiskFrame>> FramesOf(string path)
  {
    var root = Root;
    var name = NameOf(path);
    // Hand-set frames take priority and are returned without running the finder.
    if (_job.Scans.GetValueOrDefault(name)?.Frames is { } kept) return kept;
    var found = (await Find(path)).Frames;
    // The find is cached only if the root did not change while it ran.
    if (Root == root) _found[name] = found;
    return found;
  }

  /// <summary>The frames a page has, from the last scan or the last find.</summary>
  private IReadOnlyList<DiskFrame>? KnownFrames(string name) =>
    _job.Scans.GetValueOrDefault(name)?.Frames ?? _found.GetValueOrDefault(name);

  /// <summary>What was said of a page's frames set by hand: how many of each kind.</summary>
  private static string SaidByHand(string name, IReadOnlyList<DiskFrame> frames)
  {
    var disks = frames.Count(f => DiskSizes.IsDisk(f.Kind));
    var spines = frames.Count(f => f.Kind == DiskKind.Spine);
    var sleeves = frames.Count(f => DiskSizes.IsSleeve(f.Kind));
    var labels = frames.Count(f => DiskSizes.IsLabel(f.Kind));
    // Frames in none of the four kinds are counted as others.
    var others = frames.Count - disks - spines - sleeves - labels;
    // The disk count is always said, the other kinds only when present. For example, three disks,
    // one sleeve and one other frame give "3 disks and 1 sleeve on X, set by hand; 1 not a disk's
    // size."
    return $"{disks} disk{(disks == 1 ? "" : "s")}" +
           $"{(spines > 0 ? $" and {spines} spine{(spines == 1 ? "" : "s")}" : "")}" +
           $"{(sleeves > 0 ? $" and {sleeves} sleeve{(sleeves == 1 ? "" : "s")}" : "")}" +
           $"{(labels > 0 ? $" and {labels} label{(labels == 1 ? "" : "s")}" : "")}" +
           $" on {name}, set by hand" + (others > 0 ? $"; {others} not a disk's size." : ".");
  }

  private void OnFramesChanged(object? sender, IReadOnlyList<DiskFrame> frames)
  {
    ShowFrameSize();
    ShowTurnBar();
    // Stitching, cropping and labelling each take the change first, in that order. Only outside
    // all three are the frames saved as the page's hand-set frames.
    if (View.Stitching)
    {
      PiecesChanged(frames);
      return;
    }
    if (_cropping is not null)
    {
      CropChanged(frames);
      return;
    }
    if (View.Labelling)
    {
      LabelChanged(frames);
      return;
    }
    if (PictureList.SelectedItem is not PictureItem { } row) return;
    if (!_job.Scans.TryGetValue(row.Name, out var scan)) _job.Scans[row.Name] = scan = new();
    // Stores copies made with Copy rather than the view's list itself.
    scan.Frames = frames.Select(f => f.Copy()).ToList();
    Status = SaidByHand(row.Name, frames);
    ListDisks();
    ShowAddBar();
  }

  /// <summary>Tells the work that the frame was taken off, so the marks made on it go with it.</summary>
  private void OnFrameRemoved(object? sender, int index)
  {
    // In labelling mode the frames are labels, so the job is not told.
    if (View.Labelling || PictureList.SelectedItem is not PictureItem row) return;
    _job.FrameRemoved(row.Name, index);
    _retouch?.Forget();
  }

  private void OnFrameTaken(object? sender, EventArgs e)
  {
    // The turn buttons follow the picture only while no single item is shown.
    if (_disk is null) TurnLeftButton.IsEnabled = TurnRightButton.IsEnabled = View.HasPicture;
    ShowFrameSize();
    ShowTurnBar();
    ShowAddBar();
    KeepLayerTaken();
    ShowLayerTaken();
  }

  private void ShowFrameSize()
  {
    var size = View.TakenSize;
    // Measuring collapses the group. With no frame taken, Hidden keeps its space so the bar does
    // not shift.
    FrameSizeGroup.Visibility = _measuring ? Visibility.Collapsed :
      size is null ? Visibility.Hidden : Visibility.Visible;
    if (size is not { } s) return;
    FrameWidthBox.Value = s.Width;
    FrameHeightBox.Value = s.Height;
  }

  private void OnFrameSizeTyped(object sender, EventArgs e)
  {
    if (View.TakenSize is not { } size) return;
    // Each box changes its own side and keeps the other side of the taken frame.
    if (sender == FrameWidthBox) View.SetTakenSize(FrameWidthBox.Value, size.Height);
    else View.SetTakenSize(size.Width, FrameHeightBox.Value);
  }

  private void OnAddToList(object sender, RoutedEventArgs e)
  {
    // Checked in order: a free piece, then the item shown on its own, then a single picked frame
    // with an add target and slot on the framed picture, and finally every picked frame.
    if (_free is not null) AddFree();
    else if (ItemToMark is { } item) MarkFinished([item.Entry], !item.Entry.Finished);
    else if (View.Picked is [var one] && AddTarget is { } t && AddSlot is { } s
             && PictureList.SelectedItem is PictureItem { Name: var name } && _framed == name) AddTo(new(name, one), t, s);
    else AddPicked();
  }

  /// <summary>The item shown on its own that can be marked as finished, if any.</summary>
  private DiskRow? ItemToMark =>
    _free is null && _section is null && _stitched is null
    && _disk is { Entry: { Stitch: null } entry } && _disks.Contains(entry) ? _disk : null;

  private void MarkFinished(IEnumerable<DiskEntry> items, bool finished)
  {
    var export = Shell is { } shell ? shell.Project.Export : ExportFormat.Png;
    // Finishing records the distinct pieces of the item's card files, using its 1-based list
    // position. Unfinishing clears them. Items already in the asked state are skipped.
    foreach (var disk in items.Where(d => d.Stitch is null && d.Finished != finished))
      disk.FinishedPieces = finished
        ? CardFor(disk, _disks.IndexOf(disk) + 1, export).Files.Select(f => PieceKey(f.Piece)).Distinct().ToList()
        : [];
    var marked = DiskOrder.MarkFinished(_disks, items, finished);
    if (marked.Count == 0) return;
    if (finished)
      foreach (var disk in items) CardStateOf(disk).IsOpen = false;
    _job.Disks = _disks.Select(d => d.Copy()).ToList();
    ShowDisks();
    ShowAddBar();
    // One marked item 2 gives "Item 2 marked as finished."; items 2 and 5 give "Items 2, 5 …".
    var which = marked.Count == 1 ? $"Item {marked[0]}" : "Items " + string.Join(", ", marked);
    Status = which + " " + (finished ? "marked as finished" : "no longer marked as finished") + ".";
  }

  private void CarryItemToMark()
  {
    if (ItemToMark is not { Entry: { Finished: false } } row) return;
    // DoDragDrop returns when the drag ends. The hint is shown only if nothing took the drop and
    // the same item is still shown unfinished.
    if (DragDrop.DoDragDrop(View, new DataObject(FinishedFormat, true), DragDropEffects.Copy) == DragDropEffects.None
        && _disk == row && !row.Entry.Finished)
      Status = "Drop the item on the list to mark it finished, or use Mark as finished in the bar.";
  }

  private void AddPicked() => AddFrames(View.Picked, null);

  private void OnDraggedOut(object? sender, IReadOnlyList<int> frames)
  {
    // Frames can be dragged out only from the framed picture while no single item is shown.
    if (frames.Count == 0 || _disk is not null || PictureList.SelectedItem is not PictureItem row || _framed != row.Name) return;
    Status = frames.Count == 1 ? "Drop the frame on the list to add it." : $"Drop the {frames.Count} frames on the list to add them.";
    if (FrameShadow.Carry(this, View, View.CarriedOutlines(), new DataObject(FramesFormat, new DraggedFrames(row.Name, frames)),
          DragDropEffects.Copy) == DragDropEffects.None)
      Status = "Nothing added: the frames were not dropped on the list.";
  }
}
