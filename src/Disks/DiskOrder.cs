using System;
using System.Collections.Generic;
using System.Linq;

namespace DiskScan.Disks;

public static class DiskOrder {

  /// the reading order of a sheet's discs: the rows of a scanned grid, read left to right
  public static IReadOnlyList<int> Reading(IReadOnlyList<DiskFrame> frames) {
    var rows = new List<List<int>>();
    foreach (var index in Enumerable.Range(0, frames.Count)
      .OrderBy(i => frames[i].Y)
      .ThenBy(i => frames[i].X)) {
      var row = rows.LastOrDefault();
      // A frame joins the current row when its top lies within half its smaller side of the row's
      // first frame; otherwise it starts a new row.
      if (row is not null
        && frames[index].Y - frames[row[0]].Y < Math.Min(frames[index].Width, frames[index].Height) / 2d)
        row.Add(index);
      else
        rows.Add([index]);
    }
    // Rows were grouped by Y, so each is re-sorted by X before flattening.
    return [.. rows.SelectMany(r => r.OrderBy(i => frames[i].X))];
  }

  /// the parked discs still on an open sheet, in their recorded order
  public static List<DiskEntry> Kept(
    IReadOnlyList<DiskEntry> kept, IReadOnlyList<SheetOfDisks> sheets, Func<string, bool>? unread = null) {
    // A null list yields an empty one rather than throwing.
    if (kept is null) return [];
    return kept.Select(entry =>
      entry.Stitch is StitchJoin stitch ? Surviving(stitch) : entry.Mapped(Remaining))
      .OfType<DiskEntry>().ToList();

    DiskEntry? Surviving(StitchJoin stitch) {
      // A stitch that lost pieces drops its mode, strokes, levels and colours, which were set for
      // the full piece set; the copy keeps the original untouched.
      if (!stitch.Pieces.All(Alive)) {
        stitch = stitch.Copy();
        stitch.Pieces.RemoveAll(p => !Alive(p));
        stitch.Mode = null;
        stitch.Strokes.Clear();
        stitch.Levels = null;
        stitch.Colours = null;
      }
      // A stitch with no scanned frame left is dropped.
      return DiskStitch.Frames(stitch).FirstOrDefault() is {} front ? new DiskEntry { Front = front, Stitch = stitch } : null;
    }

    bool Alive(StitchPiece p) => DiskStitch.FrameOf(p.Source) is { } r && Remaining(r) is not null;

    // A reference survives when its scan is reported unread (its frames are not known yet), or
    // when its sheet is open and its index is within that sheet's frames.
    FrameRef? Remaining(FrameRef? r) => r is not null && (unread?.Invoke(r.Scan) == true
      || sheets.FirstOrDefault(s => s.Name == r.Scan) is { } sheet
      && r.Index >= 0 && r.Index < sheet.Frames.Count) ? r : null;
  }

  /// picks from a sheet's reading order, skipping frames already parked
  public static (List<FrameRef> add, int skipped) ToAdd(IReadOnlyList<DiskEntry> disks, SheetOfDisks sheet,
      IEnumerable<int> picked) {
    var chosen = picked.ToHashSet();
    var held = disks.SelectMany(Refs).ToHashSet();
    var frames = Reading(sheet.Frames).Where(chosen.Contains).Select(i => new FrameRef(sheet.Name, i)).ToList();
    var add = frames.Where(p => !held.Contains(p)).ToList();
    // Skipped counts picks already held by any entry, stitches included.
    return (add, frames.Count - add.Count);
  }

  /// takes the given entries out, returning their old 1-based numbers, ascending
  public static List<int> Remove(List<DiskEntry> disks, IEnumerable<DiskEntry> gone) {
    var taken = gone.ToHashSet();
    var nums = disks.Select((d, i) => (Entry: d, Num: i + 1)).Where(x => taken.Contains(x.Entry))
      .Select(x => x.Num).ToList();
    // Entries are matched by the set's equality, so every equal entry goes, not just the first.
    _ = disks.RemoveAll(taken.Contains);
    return nums;
  }

  /// sets the finished flag on the given entries; stitches keep theirs, returning the 1-based
  /// numbers of the discs that changed
  public static List<int> MarkFinished(IReadOnlyList<DiskEntry> disks, IEnumerable<DiskEntry> items, bool finished) {
    var chosen = items.ToHashSet();
    var changed = new List<int>();
    for (int i = 0; i < disks.Count; i++)
      if (chosen.Contains(disks[i]) && disks[i].Stitch is null && disks[i].Finished != finished) {
        disks[i].Finished = finished;
        changed.Add(i + 1);
      }
    return changed;
  }

  /// takes the parked discs a join is about to use out of the list, returning the joined entry and
  /// its new 1-based number, or nothing when the join has no scanned frame left or another entry holds one
  public static (DiskEntry entry, int number, List<int> taken)? AddStitch(List<DiskEntry> disks,
      StitchJoin stitch) {
    var pieces = DiskStitch.Frames(stitch).ToList();
    if (pieces.Count == 0) return null;
    var hold = pieces.ToHashSet();
    var used = disks.Where(d => d.Stitch is null && hold.Contains(d.Front)).ToList();
    // Only unstitched entries whose front is a piece are absorbed; a piece held by any other
    // entry, or on another face, blocks the join.
    var held = disks.Except(used).SelectMany(Refs).ToHashSet();
    if (pieces.Any(held.Contains)) return null;
    // The join takes the place of the first absorbed entry, or goes last when none is absorbed.
    var at = used.Count > 0 ? disks.IndexOf(used[0]) : disks.Count;
    var taken = Remove(disks, used);
    var entry = new DiskEntry { Front = pieces[0], Stitch = stitch };
    disks.Insert(at, entry);
    return (entry, at + 1, taken);
  }

  /// the scanned frames an entry holds, for telling parked discs from new picks
  public static IEnumerable<FrameRef> Refs(DiskEntry entry)
    => entry.Stitch is { } stitch ? DiskStitch.Frames(stitch)
      : new FrameRef?[] { entry.HasFront ? entry.Front : null, entry.Back, entry.Spine,
        entry.SleeveFront, entry.SleeveBack, entry.Label, entry.LabelSpine, entry.LabelBack }.OfType<FrameRef>();
}
