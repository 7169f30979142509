using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Microsoft.Win32;
using Serilog;
using ArchiveTools.Shared.Dialogs;
using ArchiveTools.Shared.Processing;
using DiskScan.Disks;
using Controls = System.Windows.Controls;

namespace DiskScan.Views;

public partial class DisksView : Controls.UserControl
{
   /// <summary>
   /// Draw the levels box's histogram and open the box on this picture's levels —
   /// flat when it has none of its own.
   /// </summary>
   async void ShowLevelsOf(LevelledItem? item)
   {
      LevelsBox.IsEnabled = item is not null;
      ColourBox.CanChange = item is not null;
      ColourBox.CanApply = item is not null && item.InList;
      LevelsTitle.Visibility = item is null ? Visibility.Visible : Visibility.Collapsed;
      ColourBox.Show(item?.Colours, _job.Palettes);
      ShowPickerColours(item);
      if (item is null)
      {
         LevelsBox.EndPick();
      }                                   // off with the picture

      // With no levels of its own, the box shows flat levels: black 0%, white 100%, gamma 1.
      var levels = item?.Levels ?? new PictureLevels(0, 100, 1);
      LevelsBox.Set(ToLevel(levels.BlackPoint), ToLevel(levels.WhitePoint), levels.Gamma);
      if (_histogramOf == item?.Picture)
      {
         return;
      }                       // spinning through the list has not changed it

      // This is set before the awaits so the check after them can tell whether this call is still
      // the latest one.
      _histogramOf = item?.Picture;
      LevelsBox.Histogram = null;
      if (item is null)
      {
         return;
      }
      try
      {
         // The first-stage cut-out, before any further look — the histogram is
         // the strokes as scanned, whatever the four entered boxes say.
         var plain = await Task.Run(item.Plain);
         var histogram = plain is null ? null : await Task.Run(() => DiskStrokes.Histogram(plain));
         // The awaits let another item be shown meanwhile, and that sets _histogramOf to its own
         // picture. A late result must be dropped here, or it would draw the wrong picture's
         // histogram and store it in _beforeLevels.
         if (_histogramOf != item.Picture)
         {
            return;
         }                  // a different item can intervene

         LevelsBox.Histogram = histogram;
         if (plain is not null)
         {
            _beforeLevels = (item.Picture, plain);
         }
      }
      catch (Exception caught)
      {
         Log.Warning(caught, "The histogram could not be read");
      }
   }

   /// <summary>A 0–100% level as the levels box's 0–255 level.</summary>
   static int ToLevel(double percent) => (int)Math.Round(Math.Clamp(percent, 0, 100) * 2.55);

   static double ToPercent(int level) => level / 2.55;

   /// <summary>
   /// What the boxes say, or null where that is no change at all — a flat,
   /// whole-range, straight line might as well carry nothing.
   /// </summary>
   PictureLevels? LevelsSet()
   {
      var one = new PictureLevels(ToPercent(LevelsBox.Black), ToPercent(LevelsBox.White), LevelsBox.Gamma);
      // Flat levels become null, so nothing is stored for them and setters remove any entry they
      // had.
      return one.IsNone ? null : one;
   }

   void OnLevelsChanged(object? sender, EventArgs e)
   {
      var item = ItemWithLevels();
      if (item is null)
      {
         return;
      }

      item.Set(LevelsSet());
      ShowAgain();
   }

   /// <summary>
   /// Apply the levels the box shows to every item in the chosen scope.
   /// </summary>
   void OnApplyLevels()
   {
      // The rows chosen in the list, so the scope can act on them.
      var rows = DiskList.Items.Cast<DiskRow>().ToList();
      // Ticked rows become list positions so ItemScope can work with plain indices.
      var ticked = DiskList.SelectedItems.Cast<DiskRow>().Select(r => rows.IndexOf(r)).ToList();
      var scope = new ApplyToDialog("levels", ticked.Count, "item", "items", null)
      {
         Owner = Window.GetWindow(this)
      };
      if (scope.ShowDialog() != true)
      {
         return;
      }

      int index; // The row the scope is to start from
      if (_free is { } free)
      {
         // With a free stitch shown, the scope starts from the row whose entry owns that join, not
         // from _disk.
         index = rows.FindIndex(row => ReferenceEquals(row.Entry.Stitch, free.Join));
      }
      else
      {
         index = _disk is { } chosen ? rows.IndexOf(chosen) : -1;
      }
      if (index < 0)
      {
         return;
      }

      var levels = LevelsSet();
      // A stitch-join has a single picture, so its levels always go to the front side.
      var side = _free is null ? _side : DiskSide.Front;                    // A stitch-join's only one
      // Count runs GiveLevels once for every resolved row and counts only the items it changed.
      // Rows that were skipped do not add to the status count.
      var changed = ItemScope.Resolve(scope.Scope, index, ticked, rows.Count)
         .Count(i => GiveLevels(rows[i].Entry, side, levels));
      Status = $"Levels on {changed} item{(changed == 1 ? "" : "s")}.";
   }

   /// <summary>
   /// Put the levels on the picture the box is of — the whole disc, the label
   /// — of this entry, for an apply to all. A stitch-join carries them as its
   /// own; a picture the item shares carries them as the item's shared look.
   /// False — and skip the item — when the item has no such picture, or its
   /// stitch-join has no mode.
   /// </summary>
   bool GiveLevels(DiskEntry entry, DiskSide side, PictureLevels? levels)
   {
      // A stitched item's levels live on its join, so its pieces and any shared look are left
      // untouched.
      if (entry.Stitch is { } join)
      {
         if (join.Mode is null)
         {
            return false;
         }

         join.Levels = levels;
         return true;
      }

      // If the side belongs to a shared label or sleeve, the levels go to the item's shared look.
      // They are not put on the single frame.
      if (SharedSide(entry, side) is { } sleeve)
      {
         if (!HasShared(entry, sleeve))
         {
            return false;
         }

         SetSharedLevels(entry, sleeve, levels);
         return true;
      }

      if (FrameOfSide(entry, side) is not { } frame)
      {
         return false;
      }

      SetLevels(frame, levels);
      return true;
   }
   /// <summary>
   /// The item whose levels one of its pieces shares, and whether it is that
   /// item's sleeve. Null for a piece no item shares.
   /// </summary>
   (DiskEntry Entry, bool Sleeve)? SharedBy(FrameRef frame)
   {
      foreach (var one in _disks)
      {
         // Stitched items are skipped because their pieces' look belongs to the stitch.
         if (one.Stitch is not null)
         {
            continue;
         }

         if (frame == one.Label || frame == one.LabelSpine || frame == one.LabelBack)
         {
            return (one, false);
         }

         if (frame == one.SleeveFront || frame == one.SleeveBack)
         {
            return (one, true);
         }

         // In a three-piece label with no label spine of its own, the disc's spine picture stands
         // in as the label's spine.
         if (frame == one.Spine && one.LabelIs == LabelPieces.ThreePieces && one.LabelSpine is null)
         {
            return (one, false);
         }

         // The item's front picture: a label kind is the label itself, and a
         // sleeve kind on an item of no kind of its own is its sleeve.
         if (one.HasFront && frame == one.Front && KindOf(one) is { } kind)
         {
            if (DiskSizes.IsLabel(kind))
            {
               return (one, false);
            }

            if (one.Kind is null
               && kind is DiskKind.Sleeve or DiskKind.SleeveBack)
            {
               return (one, true);
            }
         }
      }

      return null;
   }

   /// <summary>The entry's own kind, else the kind of its front's frame on its sheet.</summary>
   DiskKind? KindOf(DiskEntry entry)
   {
      if (entry.Kind is { } own)
      {
         return own;
      }

      // The index is range-checked, so a frame past the sheet's end gives no kind instead of
      // throwing.
      return entry.HasFront && _sheets.TryGetValue(entry.Front.Scan, out var sheet)
               && entry.Front.Index < sheet.Frames.Count
         ? sheet.Frames[entry.Front.Index].Kind
         : null;
   }

   /// <summary>
   /// Whether the picture on this side is one the item shares its look for —
   /// false for its label, true for its sleeve; null for a picture no one shares.
   /// </summary>
   bool? SharedSide(DiskEntry entry, DiskSide side)
   {
      if (entry.Stitch is not null)
      {
         return null;          // That is its stitch's
      }

      // The named label and sleeve sides are decided by side alone. Any other side falls through
      // to its frame.
      switch (side)
      {
         case DiskSide.Label:
         case DiskSide.LabelOwn:
         case DiskSide.LabelSpineOwn:
         case DiskSide.LabelBackOwn:
         case DiskSide.LabelFound:
         case DiskSide.LabelBackFound:
            return false;
         case DiskSide.SleeveFront:
         case DiskSide.SleeveBack:
         case DiskSide.Sleeve:
            return true;
      }

      var frame = FrameOfSide(entry, side);
      // The frame must be shared by this very entry. A match against another item's piece gives
      // null.
      return frame is not null && SharedBy(frame) is { } shared && ReferenceEquals(shared.Entry, entry)
         ? shared.Sleeve
         : null;
   }

   /// <summary>True if the item has a picture to carry the shared look of its label, or of its sleeve.</summary>
   bool HasShared(DiskEntry entry, bool sleeve)
   {
      if (entry.Stitch is not null)
      {
         return false;        // That is its stitch's
      }

      var kind = KindOf(entry);
      if (sleeve)
      {
         // A sleeve can also be the item's front picture when the item has no kind of its own and
         // its sheet frame is a sleeve kind.
         return entry.SleeveFront is not null || entry.SleeveBack is not null
            || (entry.Kind is null && kind is DiskKind.Sleeve or DiskKind.SleeveBack);
      }

      // Its own label pictures carry it; a three-and-a-half or five-and-a-quarter, tape or
      // cartridge and a label-only image is that one picture, too.
      return entry.Label is not null || entry.LabelSpine is not null || entry.LabelBack is not null
            || kind is DiskKind.ThreeAndHalf or DiskKind.FiveAndQuarter
            or DiskKind.Tape or DiskKind.Cartridge
            or DiskKind.LabelFront or DiskKind.LabelBack or DiskKind.CartridgeLabel;
   }

   PictureLevels? SharedLevels(DiskEntry entry, bool sleeve) =>
      _job.OneLevels.GetValueOrDefault(DiskStitch.Key(sleeve, entry));

   ColourSettings? SharedColours(DiskEntry entry, bool sleeve) =>
      _job.OneColours.GetValueOrDefault(DiskStitch.Key(sleeve, entry));

   void SetSharedLevels(DiskEntry entry, bool sleeve, PictureLevels? levels)
   {
      var key = DiskStitch.Key(sleeve, entry);
      // A null look removes the key, so a missing key always means no shared levels.
      if (levels is null)
      {
         _job.OneLevels.Remove(key);
      }
      else
      {
         _job.OneLevels[key] = levels;
      }
   }

   void SetSharedColours(DiskEntry entry, bool sleeve, ColourSettings? colours)
   {
      var key = DiskStitch.Key(sleeve, entry);
      // A null look removes the key here as well, so a missing key means no shared colours.
      if (colours is null)
      {
         _job.OneColours.Remove(key);
      }
      else
      {
         _job.OneColours[key] = colours;
      }
   }

   /// <summary>
   /// A part carrying the item's shared look — its levels, and its colours
   /// with the palette name resolved.
   /// </summary>
   Part Shared(Part part, DiskEntry entry, bool sleeve) =>
      part with { Levels = SharedLevels(entry, sleeve), Colours = Resolved(SharedColours(entry, sleeve)) };

   /// <summary>
   /// Once per job, take each item's shared look from what it already has — its
   /// stitch-join's levels and colours, or else those of its first piece — where
   /// the item has no shared look yet.
   /// </summary>
   void ShareLooks()
   {
      // This runs once per job. Later edits to pieces never re-seed a shared look.
      if (_job.LooksShared)
      {
         return;
      }

      foreach (var entry in _disks)
      {
         foreach (var sleeve in new[] { false, true })
         {
            if (!HasShared(entry, sleeve))
            {
               continue;
            }

            var key = DiskStitch.Key(sleeve, entry);
            // If either levels or colours are already shared, the whole key is left alone, so a
            // partial shared look is never filled in.
            if (_job.OneLevels.ContainsKey(key) || _job.OneColours.ContainsKey(key))
            {
               continue;
            }

            PictureLevels? levels;
            ColourSettings? colours;
            // A join's look counts only if the join has a mode and carries levels or colours. An
            // empty join falls back to the first piece.
            if (_job.Stitches.TryGetValue(key, out var join) && join.Mode is not null
                  && (join.Levels is not null || join.Colours is not null))
            {
               (levels, colours) = (join.Levels, join.Colours);
            }
            else if (FirstPiece(entry, sleeve) is not { } piece)
            {
               continue;
            }
            else
            {
               (levels, colours) = (_job.Levels.GetValueOrDefault(piece.Key), _job.Colours.GetValueOrDefault(piece.Key));
            }

            if (levels is not null)
            {
               _job.OneLevels[key] = levels;
            }
            if (colours is not null)
            {
               // The colours are copied so that editing the shared look does not also change the
               // piece or join it came from.
               _job.OneColours[key] = colours.Copy();
            }
         }
      }

      _job.LooksShared = true;
   }

   /// <summary>The first frame of a whole disc — or its sleeve — the item really has.</summary>
   FrameRef? FirstPiece(DiskEntry entry, bool sleeve)
   {
      var whole = entry.HasFront ? entry.Front : null;
      if (!sleeve)
      {
         // The label frame comes before the whole front picture.
         return entry.Label ?? whole;
      }

      var front = entry.SleeveFront;
      // Here the front picture stands in for the sleeve, but only for an item with no kind of its
      // own.
      var back = entry.Kind is null && KindOf(entry) is DiskKind.Sleeve or DiskKind.SleeveBack ? whole : null;
      back ??= entry.SleeveBack;
      // A sleeve front comes before any back.
      return front ?? back;
   }
}
