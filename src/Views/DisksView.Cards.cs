using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using DiskScan.Disks;

namespace DiskScan.Views
{
    /// <summary>The Disks view.</summary>
    public partial class DisksView : UserControl
    {
        internal static ObjectCard CardOf(DiskEntry d, int number, DiskKind? kind, Func<FrameRef, string> said,
            ExportFormat format = ExportFormat.Png, StitchJoin labelStitch = null, StitchJoin sleeveStitch = null)
        {
            // Without a front, frontFrame stays null, and every slot and "found on the front" row
            // built from it has no frame.
            FrameRef frontFrame = d.HasFront ? d.Front : null;
            var foundFront = (DiskSide.LabelFound, frontFrame, "found on the front");
            // The entry's own kind wins over the kind passed in; when both are null the card falls
            // back to the unread "Disk" layout.
            DiskKind? effective = d.Kind is { } k ? k : kind;

            // A stitch entry ignores the kind entirely: one row and no label parts, and exports
            // later use only inSleeve[0].
            var (object_, parts, inSleeve, detail, hasLabel) = d.Stitch != null
                ? ("Stitch", Array.Empty<PieceRow>(),
                    new[] { Row("Stitch", DiskSide.Front, d.Front, $"{d.Stitch.Pieces.Count} pieces joined") },
                    "The stitch", false)
                : effective switch
                {
                    null => ("Disk", Array.Empty<PieceRow>(),
                        new[] { Row("Front", DiskSide.Front, d.Front, d.Front.Scan + " · not read yet") },
                        "The disk", false),
                    DiskKind.ThreeAndHalf => ("Disk",
                        d.LabelIs switch
                        {
                            LabelPieces.ThreePieces => new[]
                            {
                                LabelRow("Label front", DiskSide.LabelOwn, d.Label, PieceSlot.Label, foundFront),
                                LabelRow("Label spine", DiskSide.LabelSpineOwn, d.LabelSpine, PieceSlot.LabelSpine, (DiskSide.Spine, d.Spine, "found on the spine")),
                                LabelRow("Label back", DiskSide.LabelBackOwn, d.LabelBack, PieceSlot.LabelBack, (DiskSide.LabelBackFound, d.Back, "found on the back")),
                            },
                            LabelPieces.OnePiece => new[] { LabelRow(WholeLabel, DiskSide.LabelOwn, d.Label, PieceSlot.Label, null) },
                            _ => new[] { LabelRow("Label front", DiskSide.LabelOwn, d.Label, PieceSlot.Label, foundFront) },
                        },
                        new[]
                        {
                            SlotRow("Front", DiskSide.Front, frontFrame, PieceSlot.Front),
                            SlotRow("Back", DiskSide.Back, d.Back, PieceSlot.Back),
                            SlotRow("Spine", DiskSide.Spine, d.Spine, PieceSlot.Spine),
                        },
                        "The disk", true),
                    DiskKind.FiveAndQuarter => Sleeve(frontFrame,
                        SleeveRow("Sleeve front", DiskSide.SleeveFront, d.SleeveFront, PieceSlot.SleeveFront),
                        SleeveRow("Sleeve back", DiskSide.SleeveBack, d.SleeveBack, PieceSlot.SleeveBack)),
                    DiskKind.Cartridge => ("Cartridge",
                        new[] { LabelRow("Label", DiskSide.LabelOwn, d.Label, PieceSlot.Label, foundFront) },
                        new[] { SlotRow("Front", DiskSide.Front, frontFrame, PieceSlot.Front) },
                        "The cartridge", true),
                    DiskKind.CartridgeLabel => ("Cartridge",
                        new[] { Row("Label", DiskSide.Front, d.Front) },
                        new[] { MissingPiece("Front", DiskSide.Front) },
                        "The cartridge", true),
                    DiskKind.LabelFront => ("Disk", new[] { Row("Label front", DiskSide.Front, d.Front) },
                        new[] { MissingPiece("Front", DiskSide.Front) }, "The disk", true),
                    DiskKind.LabelBack => ("Disk", new[] { Row("Label back", DiskSide.Front, d.Front) },
                        new[] { MissingPiece("Front", DiskSide.Front) }, "The disk", true),
                    DiskKind.Spine => ("Disk", Array.Empty<PieceRow>(),
                        new[] { MissingPiece("Front", DiskSide.Front), Row("Spine", DiskSide.Front, d.Front) },
                        "The disk", false),
                    DiskKind.Sleeve or DiskKind.SleeveBack => SleeveCard(),
                    DiskKind.Tape => ("Tape",
                        new[]
                        {
                            LabelRow("Label front", DiskSide.LabelOwn, d.Label, PieceSlot.Label, foundFront),
                            LabelRow("Label back", DiskSide.LabelBackOwn, d.LabelBack, PieceSlot.LabelBack, (DiskSide.LabelBackFound, d.Back, "found on the back")),
                        },
                        new[] { SlotRow("Front", DiskSide.Front, frontFrame, PieceSlot.Front), SlotRow("Back", DiskSide.Back, d.Back, PieceSlot.Back) },
                        "The tape", true),
                    DiskKind.CassetteCase => ("Case", Array.Empty<PieceRow>(),
                        new[] { SlotRow("Front", DiskSide.Front, frontFrame, PieceSlot.Front) }, "The case", false),
                    DiskKind.Generic => ("Generic", Array.Empty<PieceRow>(),
                        new[] { SlotRow("Front", DiskSide.Front, frontFrame, PieceSlot.Front) }, "The object", false),
                    _ => ("Disk", Array.Empty<PieceRow>(), new[] { SlotRow("Front", DiskSide.Front, frontFrame, PieceSlot.Front) }, "The object", false),
                };

            // The label's stitch heads its card, with the pieces it is made of nested below it.
            bool isStitchEntry = d.Stitch != null;
            // The label stitch is dropped for a stitch entry, for kinds whose card has hasLabel
            // false, and when Stitching says no; from here on labelStitchShown being null means no
            // stitched label row and no stitched label export.
            var labelStitchShown = isStitchEntry || !hasLabel || !Stitching(labelStitch) ? null : labelStitch;
            PieceRow stitched = null;
            if (labelStitchShown is { } stitch)
            {
                // Sections, when present, give the laid-out order; without them the raw pieces are
                // used, so the count shown can differ between the two.
                var laidOut = stitch.Sections?.Select(s => s.Source) ?? stitch.Pieces.Select(p => p.Source);
                var pieces = laidOut.ToList();
                stitched = new PieceRow
                {
                    Name = StitchedLabel,
                    Side = DiskSide.Label,
                    Present = true,
                    IsStitch = true,
                    Source = $"{pieces.Count} pieces " + (stitch.Mode is null ? "laid, not joined yet" : "joined"),
                };
                // The stitched row goes first, then the plain label rows re-made as nested copies
                // with InStitch set, then any rows that were already stitches, kept as they were.
                parts = [stitched, .. parts.Where(p => !p.IsStitch).Select(Nested), .. parts.Where(p => p.IsStitch)];
            }

            // The sleeve's stitch goes the same way, over the two sides together.
            if (d.Stitch == null && Stitching(sleeveStitch) &&
                inSleeve.Any(p => p.OfSleeve))
            {
                // Same source choice as for the label: sections first, raw pieces when sections
                // are null.
                string[] pieces = [.. sleeveStitch.Sections?.Select(s => s.Source) ?? sleeveStitch.Pieces.Select(p => p.Source)];
                var sleeveStitched = new PieceRow
                {
                    Name = StitchedSleeve,
                    Side = DiskSide.Sleeve,
                    Frame = d.SleeveFront,
                    Present = true,
                    IsStitch = true,
                    OfSleeve = true,
                    Source = $"{pieces.Length} pieces " + (sleeveStitch.Mode is null ? "laid, not joined yet" : "joined"),
                };

                // At the spot of the lone sleeve file it replaces.
                var at = inSleeve.ToList().FindIndex(SleevePiece);
                // FindIndex gives -1 when no row passes SleevePiece, and InsertRange at -1
                // throws, so this branch relies on the sleeve rows containing such a file.
                var rest = inSleeve.Where(p => !SleevePiece(p)).ToList();
                // Sleeve rows marked InStitch come back nested under the stitched row, and the
                // other sleeve rows follow it.
                rest.InsertRange(at, [sleeveStitched, .. inSleeve.Where(p => p.InStitch).Select(Nested), .. inSleeve.Where(p => !p.InStitch && SleevePiece(p))]);
                inSleeve = [.. rest];
            }

            // The file stem uses the lower-cased object word and the number, e.g. "Cartridge" and
            // 7 give "cartridge 7".
            var stem = $"{object_.ToLowerInvariant()} {number}";
            var extension = DiskFiles.Extension(format);

            (string, PieceRow)[] exports = d.Stitch != null
                ? [(stem, inSleeve[0])]
                : [.. parts.Concat(inSleeve).Where(p => p.Present && !(p.IsStitch && !p.OfSleeve)).Select(p => ($"{stem} {p.Name.ToLowerInvariant()}", p))];
            // A stitched label is exported only once it has a Mode; a stitch laid out but not
            // joined adds no file.
            if (labelStitchShown?.Mode is not null && stitched is not null)
            {
                // Put first so its file names head the list, ahead of the per-piece exports.
                exports = [($"{stem} stitched label", stitched), .. exports];
            }
            // Each export can give several names for its side, or none; with no names at all the
            // card shows "Nothing yet".
            var files = exports.SelectMany(e => ExportNames.For(e.Item2.Side, e.Item1, extension)).ToList();

            return new ObjectCard($"{object_} {number}", parts, inSleeve, detail, hasLabel,
                files.Count == 0 ? "Nothing yet" : string.Join("\n", files), exports);

            // A frame the card shows as it is, in no slot.
            PieceRow Row(string name, DiskSide side, FrameRef frame, string source = null) => new()
            {
                Name = name, Side = side, Frame = frame, Present = true, Own = true, Source = source ?? said(frame),
            };

            // A piece the card holds in a slot; an empty one asks for a frame.
            PieceRow SlotRow(string name, DiskSide side, FrameRef frame, PieceSlot slot) => new()
            {
                Name = name, Side = side, Frame = frame, Slot = slot, Own = true, Needed = true,
                Present = frame is not null, Source = frame is null ? DropHere : said(frame),
            };

            // A label piece: its own frame in its slot, else the label found on the side that
            // wears it. Either is stitched as a section of the label.
            PieceRow LabelRow(string name, DiskSide side, FrameRef frame, PieceSlot slot, (DiskSide Side, FrameRef Frame, string Source)? found) =>
                frame is null && found is { Frame: { } on } wears
                    ? new()
                    {
                        Name = name, Side = wears.Side, Frame = on, Slot = slot, Present = true, Needed = true, Source = wears.Source,
                        StitchSource = wears.Side switch { DiskSide.Spine => DiskStitch.Spine, DiskSide.LabelBackFound => DiskStitch.Back, _ => DiskStitch.Front },
                    }
                    : new()
                    {
                        Name = name, Side = side, Frame = frame, Slot = slot, Own = true, Needed = true, Present = frame is not null,
                        Source = frame is null ? DropHere : said(frame), StitchSource = frame is null ? null : DiskStitch.PartPrefix + frame.Key,
                    };

            // A side of the sleeve in its slot, stitched with the other side.
            PieceRow SleeveRow(string name, DiskSide side, FrameRef frame, PieceSlot slot) => new()
            {
                Name = name, Side = side, Frame = frame, Slot = slot, Own = true, Needed = true, OfSleeve = true,
                Present = frame is not null, Source = frame is null ? DropHere : said(frame),
                StitchSource = frame is null ? null : slot == PieceSlot.SleeveFront ? DiskStitch.SleeveFront : DiskStitch.SleeveBack,
            };

            // A 5¼" disk with its sleeve: the disk's label, its two sides, then the sleeve's.
            (string, PieceRow[], PieceRow[], string, bool) Sleeve(FrameRef front, PieceRow sleeveFront, PieceRow sleeveBack) =>
                ("Disk", [LabelRow("Label", DiskSide.LabelOwn, d.Label, PieceSlot.Label, foundFront)],
                    [SlotRow("Front", DiskSide.Front, front, PieceSlot.Front), SlotRow("Back", DiskSide.Back, d.Back, PieceSlot.Back), sleeveFront, sleeveBack],
                    "The disk and its sleeve", true);

            // A sleeve's two sides; a sleeve on its own keeps its one frame in the front slot.
            (string, PieceRow[], PieceRow[], string, bool) SleeveCard()
            {
                var alone = d.Kind is null ? kind : null;
                return ("Sleeve", [],
                    [
                        SleeveRow("Sleeve front", alone == DiskKind.Sleeve ? DiskSide.Front : DiskSide.SleeveFront, alone == DiskKind.Sleeve ? frontFrame : d.SleeveFront, PieceSlot.SleeveFront),
                        SleeveRow("Sleeve back", alone == DiskKind.SleeveBack ? DiskSide.Front : DiskSide.SleeveBack, alone == DiskKind.SleeveBack ? frontFrame : d.SleeveBack, PieceSlot.SleeveBack),
                    ],
                    "The sleeve", false);
            }
        }

        internal static bool IsSleeve(PieceRow piece) => piece.Side == DiskSide.Sleeve;

        // A row of the label card: where the label's pieces stood before the stitching put
        // them in their own rows, or a piece stitched in its own right.
        private static PieceRow Nested(PieceRow p) => new()
        {
            Name = p.Name,
            Source = p.Source,
            Present = p.Present,
            Needed = p.Needed,
            Side = p.Side,
            Frame = p.Frame,
            Slot = p.Slot,
            Own = p.Own,
            StitchSource = p.StitchSource,
            OfSleeve = p.OfSleeve,
            InStitch = true,
        };

        /// <summary>
        /// A press on a pane that is not on one of its controls focuses the pane's list.
        /// </summary>
        /// <param name="sender">The pane that was pressed.</param>
        /// <param name="e">Event arguments.</param>
        private void OnPanePressed(object sender, MouseButtonEventArgs e)
        {
            // The files pane works with the picture list; any other sender maps to the disk list.
            var list = sender == FilesPane ? PictureList : DiskList;
            if (list.IsKeyboardFocusWithin)
            {
                return;
            }

            // A part or a control goes first.
            for (var at = e.OriginalSource as DependencyObject; at != null && at != list && at != sender; at = Up(at))
            {
                // The walk stops at the list or the pane, so only controls inside the pane keep a
                // press to themselves; list items and scroll viewers are passed over so that
                // pressing them still moves focus.
                if (at is UIElement { Focusable: true } and not ListBoxItem and not ScrollViewer)
                {
                    return;
                }
            }

            // The highlighted disk or file takes the focus, or else the list itself.
            var selected = list.SelectedItem;
            // The container is null while its item is virtualized away, and the list itself takes
            // focus instead.
            if (selected != null &&
                list.ItemContainerGenerator.ContainerFromItem(selected) is ListBoxItem item)
            {
                item.Focus();
            }
            else
            {
                list.Focus();
            }
        }

        /// <summary>
        /// Keys keep cards apart: a stitch entry is prefixed so it never shares state with the
        /// plain card of the same front, and an entry with no front falls back to its Id.
        /// </summary>
        private static string CardKey(DiskEntry d)
            => d.Stitch != null ? $"stitch {d.Front.Key}" : d.HasFront ? d.Front.Key : $"new {d.Id}";

        /// <summary>One card's sections, created on first use.</summary>
        /// <param name="d">The disk.</param>
        /// <returns>Its sections.</returns>
        private CardState CardStateOf(DiskEntry d)
            => _cards.TryGetValue(CardKey(d), out var state) ? state : _cards[CardKey(d)] = new CardState
            {
                // A card made once the view has been filled opens like one of them.
                IsOpen = _cardsFilled,
            };

        /// <summary>Whether to open the files list.</summary>
        public bool FinishedOpen
        {
            get => (bool)GetValue(FinishedOpenProperty);
            set => SetValue(FinishedOpenProperty, value);
        }

        /// <summary>Whether a disk is in the list under the filter.</summary>
        /// <param name="row">The disk's row.</param>
        private bool Listed(DiskRow row) =>
            !(_notFinishedOnly && row.Finished || _finishedOnly && !row.Finished);

        /// <summary>A view of the rows, unfinished ones first.</summary>
        /// <param name="rows">The disks.</param>
        private ListCollectionView ViewOf(List<DiskRow> rows)
        {
            // Unfinished rows are placed ahead of finished ones, and the order inside each set is
            // kept.
            var view = new ListCollectionView(rows.Where(r => !r.Finished)
                .Concat(rows.Where(r => r.Finished)).ToList());

            // No groups while only finished rows are shown.
            if (!_finishedOnly)
            {
                view.GroupDescriptions.Add(new PropertyGroupDescription("Group"));
            }
            // A filter is set only when one toggle is on; with both on, Listed hides every row.
            if (_notFinishedOnly || _finishedOnly)
            {
                view.Filter = r => Listed((DiskRow)r);
            }

            return view;
        }

        /// <summary>Swaps the list to the toggled set.</summary>
        private void OnObjectsFilter(object sender, RoutedEventArgs e)
        {
            // The toggles can fire while the view is still loading, before these named parts
            // exist.
            if (NotFinishedButton == null || FinishedButton == null || DiskList == null)
            {
                return;
            }

            _notFinishedOnly = NotFinishedButton.IsChecked == true;
            _finishedOnly = FinishedButton.IsChecked == true;
            ShowDisks();
        }

        /// <summary>Opens every disk's files, or closes them.</summary>
        /// <param name="sender">The button.</param>
        /// <param name="e">Event arguments.</param>
        private void OnCollapseAll(object sender, RoutedEventArgs e)
        {
            // With any card open, all close; otherwise all open.
            var open = _disks.Any(d => CardStateOf(d).IsOpen);
            // CardStateOf makes a missing state as it goes, so this loop also creates one for each
            // disk never shown.
            foreach (var d in _disks)
            {
                CardStateOf(d).IsOpen = !open;
            }

            ShowCollapseAll();
        }

        /// <summary>The button reads as the click would do.</summary>
        private void ShowCollapseAll() =>
            CollapseAllButton.Content = _disks.Any(d => CardStateOf(d).IsOpen) ? "Collapse all" : "Expand all";

        /// <summary>The nearest control above a point that names something to do.</summary>
        /// <param name="source">What the press started on.</param>
        /// <returns>The tag, and the control it is on, or null.</returns>
        private static (string Tag, FrameworkElement Control)? TagAt(object source)
        {
            // The search stops at the first ListBox, so a tag outside the card's own list is never
            // picked up.
            for (var at = source as DependencyObject; at is not null and not ListBox; at = Up(at))
            {
                if (at is FrameworkElement { Tag: string tag } element)
                {
                    return (tag, element);
                }
            }

            return null;
        }

        /// <summary>The parent of an element in the tree, logical or visual.</summary>
        /// <param name="at">The element.</param>
        internal static DependencyObject Up(DependencyObject at) => at is Visual or Visual3D
            ? (VisualTreeHelper.GetParent(at) ?? LogicalTreeHelper.GetParent(at)) : LogicalTreeHelper.GetParent(at);

        /// <summary>Whether a tagged control was the thing pressed.</summary>
        /// <param name="row">Its disk, when the card is being shown.</param>
        /// <param name="source">What was pressed.</param>
        /// <returns>True when the press was handled by a tagged control.</returns>
        private bool ClickedOnCard(DiskRow? row, object source)
        {
            // Only the nearest tagged control counts; a tag higher up never sees the press.
            if (TagAt(source) is not (string tag, FrameworkElement control))
            {
                return false;
            }

            switch (tag)
            {
                case "toggle":
                    // Without a row the press falls through to the labelis check below, which also
                    // needs a row, so false is returned.
                    if (row is null)
                    {
                        break;
                    }
                    row.Card.IsOpen = !row.Card.IsOpen;
                    ShowCollapseAll();
                    return true;

                case "exports":
                    if (row is null)
                    {
                        break;
                    }
                    row.Card.ExportsOpen = !row.Card.ExportsOpen;
                    return true;

                case "finish":
                    // Only non-stitch entries can be marked finished, and each press flips the
                    // state.
                    if (row is not { Entry.Stitch: null })
                    {
                        break;
                    }
                    MarkFinished([row.Entry], !row.Entry.Finished);
                    return true;

                case "piece":
                    if (row is not null && control.DataContext is PieceRow { Present: true } piece)
                    {
                        _side = piece.Side;
                        // Pressing a piece of the one disk already picked only redraws it;
                        // otherwise that disk becomes the sole pick.
                        if (DiskList.SelectedItems.Count == 1 && DiskList.SelectedItem == (object)row)
                        {
                            ShowPickedAsync(row);
                        }
                        else
                        {
                            DiskList.PickOnly(row);
                        }
                        (DiskList.ItemContainerGenerator.ContainerFromItem(row) as ListBoxItem)?.Focus();
                    }
                    // A piece press counts as handled even when it is missing or there is no row,
                    // so nothing under it reacts.
                    return true;
            }

            // A label's make-up, chosen on its card.
            if (tag.StartsWith("labelis ", StringComparison.Ordinal) && row is not null &&
                Enum.TryParse(tag.Substring(8), out LabelPieces labelIs))
            {
                SetLabelIs(row, labelIs);
                return true;
            }

            return false;
        }

        /// <summary>Marks the piece of the shown disk that is on screen.</summary>
        /// <param name="shown">The row being shown, or null for none.</param>
        /// <param name="side">The side.</param>
        private void MarkShown(DiskRow? shown, DiskSide side)
        {
            foreach (var row in DiskList.Items.OfType<DiskRow>())
            {
                foreach (var piece in row.Pieces)
                {
                    // Every piece of every listed row is reset, so at most the pieces of one
                    // disk's side stay marked.
                    piece.IsShown = shown is not null && ReferenceEquals(row.Entry, shown.Entry) && piece.Side == side;
                }
            }
        }

        /// <summary>
        /// Twelve hex characters of a new GUID, with no hyphens.
        /// </summary>
        private static string NewId() => Guid.NewGuid().ToString("N")[..12];
    }
}
