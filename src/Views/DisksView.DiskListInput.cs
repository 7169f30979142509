/*
 * Handles mouse, drag-and-drop, context-menu and key input for the disk list, plus a helper that
 * turns a pixel cut-out by a quarter. A plain press stores its point and row in _dragFrom, and
 * _pieceFrom too when it lands on an own piece. A later move past the system drag distance starts
 * a drag of that piece or of the whole row. A release without such a move is handled as a click
 * instead. A drop is sorted by its data format into stitch, finished, label, frames, piece or row
 * handling. The context menu is rebuilt each time it opens, and the Delete key removes the picked
 * rows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using DiskScan.Disks;

namespace DiskScan.Views
{
    public partial class DisksView
    {
        /// <summary>
        ///     Turns a cut-out a quarter of the way round, clockwise or against the clock.
        /// </summary>
        private static CutOut Quartered(CutOut cut, bool clockwise)
        {
            // A quarter turn swaps the sides: a cut-out 3 wide and 2 high becomes 2 wide and 3
            // high.
            int width = cut.Height;
            int height = cut.Width;
            // Each pixel is moved as one 32-bit value rather than byte by byte.
            Span<uint> from = MemoryMarshal.Cast<byte, uint>(cut.Pixels.AsSpan());
            byte[] pixels = new byte[cut.Pixels.Length];
            Span<uint> to = MemoryMarshal.Cast<byte, uint>(pixels.AsSpan());
            for (int y = 0; y < cut.Height; y++)
                for (int x = 0; x < cut.Width; x++)
                {
                    (int column, int line) = clockwise ? (cut.Height - 1 - y, x) : (y, cut.Width - 1 - x);
                    // The target row stride is the new width, which is the old height.
                    to[line * width + column] = from[y * cut.Width + x];
                }

            // The DPI is kept as it was.
            return new CutOut(pixels, width, height, cut.Dpi);
        }

        private void OnDiskPressed(object sender, MouseButtonEventArgs e)
        {
            // A press on a thumbnail button drops any drag start, so the button's own click is not
            // taken as a row drag.
            if (InButton(e.OriginalSource))
                _dragFrom = null;
            else if (Keyboard.Modifiers is ModifierKeys.Control or ModifierKeys.Alt && TagAt(e.OriginalSource) is ("piece", { DataContext: PieceRow piece }) &&
                     RowAt(e.OriginalSource) is { } pieceRow)
            {
                // The flag tells PickPiece whether Alt rather than Ctrl was held.
                _dragFrom = null;
                PickPiece(pieceRow, piece, Keyboard.Modifiers == ModifierKeys.Alt);
                e.Handled = true;
            }
            else if (Keyboard.Modifiers != ModifierKeys.None)
                _dragFrom = null;
            else
            {
                // The point is taken relative to DiskList, so OnDiskDragged can measure how far
                // the mouse moved; a press off any row stores null.
                _dragFrom = RowAt(e.OriginalSource) is { } row ? (e.GetPosition(DiskList), row) : null;
                // Only a piece the row owns is remembered, and this decides whether a drag carries
                // that piece or the whole row.
                _pieceFrom = _dragFrom != null && TagAt(e.OriginalSource) is ("piece", { DataContext: PieceRow { Own: true, Slot: var slot } }) ? slot : null;
                // The press is marked handled, so other handlers don't act on it; picking happens
                // on release.
                if (_dragFrom != null) e.Handled = true;
            }
        }

        /// <summary>
        ///     Whether a press landed on a button of the thumbnail; a button is not a place to pick the row up from.
        /// </summary>
        private static bool InButton(object? source)
        {
            // The walk stops at the first ListBox, so only elements below it are checked for a
            // button.
            for (DependencyObject? element = source as DependencyObject; element != null && element is not ListBox; element = Up(element))
                if (element is System.Windows.Controls.Primitives.ButtonBase)
                    return true;
            return false;
        }

        /// <summary>
        ///     A mouse that went down and up on a row without being dragged: on its kind tag it opens the types, on its card it does nothing more, elsewhere it picks the row alone.
        /// </summary>
        private void OnDiskReleased(object sender, MouseButtonEventArgs e)
        {
            // Press and release must be on the same typed row, and the release element must carry
            // the "kind" tag.
            if (_dragFrom is var (_, row) && RowAt(e.OriginalSource) == row && row.Typed &&
                e.OriginalSource is FrameworkElement { Tag: "kind" } box)
            {
                _dragFrom = null;
                // The selection is narrowed to this row unless it is already this row alone.
                if (DiskList.SelectedItems.Count != 1 || DiskList.SelectedItem != row)
                    DiskList.PickOnly(row);

                OpenTypes(row, box);
                e.Handled = true;
            }
            else if (_dragFrom is var (_, clicked) && RowAt(e.OriginalSource) == clicked && ClickedOnCard(clicked, e.OriginalSource))
            {
                // A click on the card ends here and leaves the selection as it is.
                _dragFrom = null;
                e.Handled = true;
            }
            else if (_dragFrom is var (_, released) && RowAt(e.OriginalSource) == released)
            {
                // The selection is changed only when it is not already this row alone.
                if (DiskList.SelectedItems.Count != 1 || DiskList.SelectedItem != released)
                {
                    DiskList.PickOnly(released);
                    // Focus moves to the row's container so Escape and Delete reach the list; if
                    // no container exists yet, nothing is focused.
                    _ = (DiskList.ItemContainerGenerator.ContainerFromItem(released) as ListBoxItem)?.Focus();
                }
            }
            // The press is cleared in every case, so a later move cannot start a drag from it.
            _dragFrom = null;
        }

        private void OnDiskDragged(object sender, MouseEventArgs e)
        {
            if (_dragFrom is not (var origin, var row) || e.LeftButton != MouseButtonState.Pressed)
                return;

            Vector offset = e.GetPosition(DiskList) - origin;
            // Both axes must stay under the system minimum for this to still count as a click:
            // with limits of 4, an offset of (3, 2) is a click and (5, 0) starts a drag.
            if (Math.Abs(offset.X) < SystemParameters.MinimumHorizontalDragDistance && Math.Abs(offset.Y) < SystemParameters.MinimumVerticalDragDistance)
                return;

            // It is cleared before DoDragDrop, which runs until the drop ends, so the following
            // release is not read as a click.
            _dragFrom = null;
            if (_pieceFrom is { } slot)
            {
                _pieceFrom = null;
                // A piece travels as its card key and slot, not as the row.
                _ = DragDrop.DoDragDrop(DiskList, new DataObject(PieceFormat, new DraggedPiece(CardKey(row.Entry), slot)), DragDropEffects.Move);
            }
            else
                _ = DragDrop.DoDragDrop(DiskList, row, DragDropEffects.Move);
        }

        private void OnDiskDragOver(object sender, DragEventArgs e)
        {
            // Frames, labels, stitches and finished marks copy, while rows and pieces move; any
            // other data is left unhandled.
            if (e.Data.GetDataPresent(FramesFormat) || e.Data.GetDataPresent(LabelFormat) || e.Data.GetDataPresent(StitchFormat) || e.Data.GetDataPresent(FinishedFormat))
                e.Effects = DragDropEffects.Copy;
            else if (e.Data.GetDataPresent(typeof(DiskRow)) || e.Data.GetDataPresent(PieceFormat))
                e.Effects = DragDropEffects.Move;
            else
                return;

            e.Handled = true;
        }

        private void OnDiskDropped(object sender, DragEventArgs e)
        {
            // The first matching format wins, so this order decides what a drop carrying several
            // formats does.
            if (e.Data.GetDataPresent(StitchFormat))
            {
                e.Effects = DragDropEffects.Copy;
                e.Handled = true;

                AddFree();
            }
            else if (e.Data.GetDataPresent(FinishedFormat))
            {
                e.Effects = DragDropEffects.Copy;
                e.Handled = true;

                // With no ItemToMark, nothing is marked.
                if (ItemToMark is { } finished)
                    MarkFinished([finished.Entry], true);
            }
            else if (e.Data.GetData(LabelFormat) is DraggedLabel label)
            {
                e.Effects = DragDropEffects.Copy;
                e.Handled = true;

                // A drop on a piece aims at that slot; elsewhere on the row the slot is null.
                PieceSlot? onto = TagAt(e.OriginalSource) is ("piece", { DataContext: PieceRow { Slot: var slot } }) ? slot : null;
                DropLabel(label, RowAt(e.OriginalSource), onto);
            }
            else if (e.Data.GetData(FramesFormat) is DraggedFrames drag)
            {
                // Frames count only when they come from the picture selected now; otherwise the
                // drop is still marked handled but does nothing.
                if (PictureList.SelectedItem is PictureItem { } picture && picture.Name == drag.Picture)
                {
                    e.Effects = DragDropEffects.Copy;
                    // Only a single frame can become a piece; several frames go to AddFrames.
                    FrameRef? piece = drag.Frames is [var one] ? new(drag.Picture, one) : null;
                    PieceSlot? onto = TagAt(e.OriginalSource) is ("piece", { DataContext: PieceRow { Slot: var slot } }) ? slot : null;

                    // The target row must not be a stitch, and DropSlot must find a slot for the
                    // frame's kind.
                    if (piece != null &&
                        RowAt(e.OriginalSource) is { Entry.Stitch: null } target &&
                        DropSlot(target.Entry, KindOf(piece), onto) is { } into)
                    {
                        AddTo(piece, target.Entry, into);
                    }
                    else if (piece != null && RowAt(e.OriginalSource) is { Entry.Stitch: null } skipped)
                    {
                        Status = skipped.Title + " has no piece that frame can be.";
                    }
                    else
                    {
                        // This is also reached for a stitch row or a drop off any row.
                        AddFrames(drag.Frames, RowAt(e.OriginalSource));
                    }
                }
                e.Handled = true;
            }
            else if (e.Data.GetData(PieceFormat) is DraggedPiece { } carried)
            {
                e.Effects = DragDropEffects.Move;
                e.Handled = true;

                // If the source disk, the held piece or a non-stitch target row cannot be found,
                // nothing happens.
                if (_disks.FirstOrDefault(d => CardKey(d) == carried.Card) is { } source && HeldIn(source, carried.Slot) is { } held &&
                    (TagAt(e.OriginalSource) is ("piece", { DataContext: PieceRow { Slot: var slot } }) ? slot : null) is var onto &&
                    RowAt(e.OriginalSource) is { Entry.Stitch: null } target)
                {
                    // Within the same card, only a drop onto a piece moves anything.
                    if (ReferenceEquals(target.Entry, source))
                    {
                        if (onto != null)
                            MovePiece(source, carried.Slot, onto.Value);
                    }
                    else if (DropSlot(target.Entry, KindOf(held), onto) is { } into)
                    {
                        AddTo(held, target.Entry, into);
                    }
                    else
                    {
                        // No slot on the target fits the piece's kind.
                        Status = target.Title + " has no piece that frame can be.";
                    }
                }
            }
            else if (e.Data.GetData(typeof(DiskRow)) is DiskRow dragged)
            {
                // A drop off any row moves the disk to the end. With [A,B,C,D,E], A dropped on C
                // gives [B,C,A,D,E], while E dropped on B gives [A,E,B,C,D].
                int from = _disks.IndexOf(dragged.Entry);
                DiskRow? onto = RowAt(e.OriginalSource);
                int to = onto != null ? _disks.IndexOf(onto.Entry) : _disks.Count - 1;
                // IndexOf gives -1 for an entry not in the list, and a drop on its own place does
                // nothing.
                if (from < 0 || to < 0 || from == to)
                    return;

                _disks.RemoveAt(from);
                _disks.Insert(to, dragged.Entry);
                // The job gets a new list built from each disk's Copy().
                _job.Disks = [.._disks.Select(disk=>disk.Copy())];

                ShowDisks();
                // ShowDisks rebuilds the rows, so the moved disk is found again by its entry.
                DiskList.SelectedItem = DiskList.Items.Cast<DiskRow>().FirstOrDefault(row => row.Entry == dragged.Entry);
                // Positions are shown counting from one.
                Status = $"Disk {from + 1} is now disk {to + 1}.";
            }
        }
        private void OnDiskMenu(object sender, ContextMenuEventArgs e)
        {
            // Marking it handled keeps the menu from opening off a row.
            if (RowAt(e.OriginalSource) is not { } row)
            {
                e.Handled = true;
                return;
            }

            // The menu is cleared and rebuilt for each opening.
            ContextMenu menu = DiskList.ContextMenu!;
            menu.Items.Clear();

            // A piece that counts has its own menu: it marks that piece, or every picked piece when it is picked, as finished.
            if (TagAt(e.OriginalSource) is ("piece", { DataContext: PieceRow { Counts: true } piece }))
            {
                if (piece.IsPicked && row.Card.CanStitchPicked)
                {
                    MenuItem stitch = new() { Header = row.Card.StitchText };
                    stitch.Click += (_, _) => StitchPieces(row);
                    _ = menu.Items.Add(stitch);
                }

                // An unpicked piece acts alone; a picked one acts for every picked, counting label
                // and side piece of the row.
                List<PieceRow> markingPieces = !piece.IsPicked ? [piece] : [.. row.LabelPieces.Concat(row.SidePieces).Where(p => p.IsPicked && p.Counts)];
                // If any piece is unfinished, the item finishes them all; three picked pieces with
                // one unfinished give "Mark 3 as finished".
                bool finishingPieces = markingPieces.Any(p => !p.IsFinished);
                MenuItem mark = new()
                {
                    Header = !finishingPieces
                        ? "Not finished"
                        : markingPieces.Count > 1 ? $"Mark {markingPieces.Count} as finished" : "Mark as finished",
                };
                mark.Click += (_, _) => MarkPieces(row, markingPieces, finishingPieces);
                _ = menu.Items.Add(mark);
                // A piece menu ends here, without the row items.
                return;
            }

            // A piece clicked among the pieces that are picked out of the card stitches those pieces together rather than the whole card.
            if (TagAt(e.OriginalSource) is ("piece", { DataContext: PieceRow { IsPicked: true } }) && row.Card.CanStitchPicked)
            {
                MenuItem stitch = new() { Header = row.Card.StitchText };
                stitch.Click += (_, _) => StitchPieces(row);
                _ = menu.Items.Add(stitch);
                _ = menu.Items.Add(new Separator());
            }

            // A right-click on an unselected row selects it alone; on a selected row the
            // multi-selection stays.
            if (!DiskList.SelectedItems.Contains(row))
                DiskList.SelectedItem = row;

            MenuItem stitchItem = new() { Header = "Stitch in viewport" };
            stitchItem.Click += (_, _) => StitchPicked();
            stitchItem.IsEnabled = CanStitch([..DiskList.SelectedItems.Cast<DiskRow>()]);
            _ = menu.Items.Add(stitchItem);

            // Stitch rows are left out of marking.
            List<DiskEntry> marking = [.. DiskList.SelectedItems.Cast<DiskRow>().Select(r => r.Entry).Where(d => d.Stitch == null)];
            bool finishing = marking.Any(d => !d.Finished);
            // If all marked disks are finished, the item unmarks them; with no non-stitch disk it
            // stays disabled.
            MenuItem finishItem = new() { Header = marking.Count > 0 && !finishing ? "Not finished" : "Mark as finished", IsEnabled = marking.Count> 0 };
            finishItem.Click += (_, _) => MarkFinished(marking, finishing);
            _ = menu.Items.Add(finishItem);

            MenuItem exportItem = new() { Header = "Export selected", IsEnabled = DiskList.SelectedItems.Cast<DiskRow>().Select(r => r.Entry).Any(IsFinished) };

            // The selection is captured now, so the click exports what was selected when the menu
            // opened.
            List<DiskEntry> picked = [.. DiskList.SelectedItems.Cast<DiskRow>().Select(r => r.Entry)];
            exportItem.Click += (_, _) => ExportSelected(picked);

            _ = menu.Items.Add(exportItem);
            MenuItem removeItem = new() { Header = "Remove from list", InputGestureText = "Del" };
            removeItem.Click += (_, _) => RemovePicked();
            _ = menu.Items.Add(removeItem);
        }
        private void OnDiskKey(object sender, KeyEventArgs e)
        {
            // Escape is consumed only when LetGoOfAllPicks reports it let go of something.
            if (e.Key == Key.Escape && Keyboard.Modifiers == ModifierKeys.None && LetGoOfAllPicks())
            {
                e.Handled = true;
                return;
            }
            if (e.Key != Key.Delete || Keyboard.Modifiers != ModifierKeys.None)
                return;

            RemovePicked();
            e.Handled = true;
        }

        private void RemovePicked()
        {
            // The removed list gives the numbers shown in the status; if it is empty, nothing
            // changes.
            List<int> removed = DiskOrder.Remove(_disks, DiskList.SelectedItems.Cast<DiskRow>().Select(r => r.Entry));
            if (removed.Count == 0)
                return;

            // The job gets a new list of copies, as after a reorder.
            _job.Disks = [.._disks.Select(d => d.Copy())];
            ShowDisks();
            ForgetGoneDisk();

            Status = removed.Count == 1
                ? $"Item {removed[0]} removed from the list; its frames stay on the picture."
                : "Items " + string.Join(", ", removed) + " removed from the list; their frames stay on the picture.";
        }
    }
}
