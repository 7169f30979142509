using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using DiskScan.Disks;

namespace DiskScan.Views
{
    public partial class DisksView : UserControl
    {
        /// <summary>
        /// A disk card's title as it reads, including the kind used for the
        /// frame when one is known.
        /// </summary>
        private string TitleOf(DiskEntry d, int number)
        {
            // The frame's own kind only counts for an unstitched card whose front's scan is
            // loaded, since FrameOf reads from that scan's sheet.
            return CardOf(d, number, d.Stitch == null && d.HasFront && _sheets.ContainsKey(d.Front.Scan) ? FrameOf(d.Front).Kind : null, SaidOnCard).Title;
        }

        /// <summary>
        /// Every frame already on a disk, each with the name of the piece it is.
        /// </summary>
        private static IEnumerable<(FrameRef Frame, string Kind)> NamedRefs(DiskEntry d)
        {
            if (d.Stitch is { } stitch)
            {
                // A stitched card's frames are all listed with an empty piece name, as is an
                // unstitched card's front.
                foreach (var r in DiskStitch.Frames(stitch))
                {
                    yield return (r, "");
                }
            }
            else
            {
                if (d.HasFront)
                {
                    yield return (d.Front, "");
                }
                if (d.Back is { } back)
                {
                    yield return (back, "back");
                }
                if (d.Spine is { } spine)
                {
                    yield return (spine, "spine");
                }
                if (d.SleeveFront is { } sfront)
                {
                    yield return (sfront, "sleeve front");
                }
                if (d.SleeveBack is { } sback)
                {
                    yield return (sback, "sleeve back");
                }
                if (d.Label is { } label)
                {
                    // The label is only called the label front when the label comes in three
                    // pieces. Otherwise it is just the label.
                    yield return (label, d.LabelIs == LabelPieces.ThreePieces ? "label front" : "label");
                }
                if (d.LabelSpine is { } lspine)
                {
                    yield return (lspine, "label spine");
                }
                if (d.LabelBack is { } lback)
                {
                    yield return (lback, "label back");
                }
            }
        }

        /// <summary>
        /// The frame in a disk's named slot.
        /// </summary>
        private static FrameRef? SlotOf(DiskEntry d, PieceSlot slot)
        {
            // Any slot not listed above, LabelBack included, falls through to the label back.
            return slot switch
            {
                PieceSlot.Front => d.HasFront ? d.Front : null,
                PieceSlot.Back => d.Back,
                PieceSlot.Spine => d.Spine,
                PieceSlot.SleeveFront => d.SleeveFront,
                PieceSlot.SleeveBack => d.SleeveBack,
                PieceSlot.Label => d.Label,
                PieceSlot.LabelSpine => d.LabelSpine,
                _ => d.LabelBack
            };
        }

        /// <summary>
        /// The frame held inside one disk slot. A frame on a sleeve on its own
        /// is kept in the front slot, whatever its named slot says.
        /// </summary>
        private FrameRef HeldIn(DiskEntry d, PieceSlot slot)
        {
            var alone = SleeveAlone(d);
            // For a sleeve on its own, its named slot is still empty and the frame sits in the
            // front slot, so the lookup is sent there.
            if (alone is { } a && slot == a)
            {
                return d.Front;
            }
            return SlotOf(d, slot);
        }

        /// <summary>
        /// The slot of the frame on a sleeve open by itself, if that is what
        /// it is.
        /// </summary>
        private PieceSlot? SleeveAlone(DiskEntry d)
        {
            // Only an unnamed, unstitched card whose front was cut as a sleeve or a sleeve back
            // counts as a sleeve on its own.
            if (d.Kind == null && d.Stitch == null && d.HasFront && KindOf(d.Front) is DiskKind.Sleeve or DiskKind.SleeveBack)
            {
                return Piece(KindOf(d.Front)!.Value);
            }
            return null;
        }

        /// <summary>
        /// The frame on a sleeve on its own moves from the front slot into
        /// its sleeve slot, and the card becomes a sleeve of its own.
        /// </summary>
        private void Unpack(DiskEntry d)
        {
            if (SleeveAlone(d) is not { } slot)
            {
                return;
            }
            d.Kind = DiskKind.Sleeve;
            // The card gets an id here, so later steps treat it as a named object and do not drop
            // it as a stray one-frame card.
            d.Id ??= NewId();
            // Fill the sleeve slot before clearing the front. Clearing first would leave d.Front
            // as the empty reference, and that is what would be copied.
            SetSlot(d, slot, d.Front);
            SetSlot(d, PieceSlot.Front, null);
        }

        private static void SetSlot(DiskEntry d, PieceSlot slot, FrameRef? frame)
        {
            switch (slot)
            {
                // The front slot is never null. Clearing it stores an empty reference, which
                // HasFront is then expected to read as no front.
                case PieceSlot.Front: d.Front = frame ?? new FrameRef("", 0); break;
                case PieceSlot.Back: d.Back = frame; break;
                case PieceSlot.Spine: d.Spine = frame; break;
                case PieceSlot.SleeveFront: d.SleeveFront = frame; break;
                case PieceSlot.SleeveBack: d.SleeveBack = frame; break;
                case PieceSlot.Label: d.Label = frame; break;
                case PieceSlot.LabelSpine: d.LabelSpine = frame; break;
                default: d.LabelBack = frame; break;
            }
        }

        /// <summary>
        /// The kind a frame was cut as, when it can be read.
        /// </summary>
        private DiskKind? KindOf(FrameRef frame)
        {
            // An index outside the sheet's frames, or a scan not loaded, gives no kind rather than
            // an exception.
            return _sheets.TryGetValue(frame.Scan, out var sheet) && frame.Index >= 0 && frame.Index < sheet.Frames.Count
                ? sheet.Frames[frame.Index].Kind : null;
        }

        /// <summary>
        /// A frame on to a disk. One that is already somewhere moves away
        /// from its old disk; frames in a stitch stay where they are. The
        /// slot named is the one it goes in.
        /// </summary>
        private void AddTo(FrameRef frame, DiskEntry target, PieceSlot slot)
        {
            // A frame that belongs to a stitch is refused before anything changes, so stitches
            // stay whole.
            var stitched = _disks.FirstOrDefault(d => d.Stitch != null && DiskOrder.Refs(d).Contains(frame));
            if (stitched != null)
            {
                Status = $"That frame is in Stitch {_disks.IndexOf(stitched) + 1}.";
                return;
            }
            // The label keys are read before anything is moved, so KeepLabelStitches can carry
            // label stitches over to where the frames end up.
            var labelKeys = LabelKeys();
            // Unpack before the slot check. A sleeve on its own keeps its frame in the front slot
            // until it is unpacked.
            Unpack(target);
            // Adding a frame to the slot it already fills changes nothing, and no status is shown.
            if (SlotOf(target, slot) == frame)
            {
                return;
            }
            // A front that was cut as a piece of an object moves into that
            // piece's slot, and the card is named for the object.
            if (slot == PieceSlot.Front && target.HasFront && KindOf(target.Front) is { } sourced && Piece(sourced) is { } cardSlot)
            {
                // An existing name is kept. For example, a spine front names an unnamed card
                // ThreeAndHalf and moves into the spine slot.
                target.Kind ??= ObjectOf(sourced);
                if (sourced == DiskKind.LabelBack)
                {
                    // A label back means the label comes in three pieces.
                    target.LabelIs = LabelPieces.ThreePieces;
                }
                SetSlot(target, cardSlot, target.Front);
            }
            // Any other front names an unnamed card after its own cut.
            else if (slot == PieceSlot.Front && target.HasFront && target.Kind == null)
            {
                target.Kind = KindOf(target.Front);
            }
            // Walk over a copy, because cards are removed from _disks inside the loop.
            foreach (var d in _disks.ToList())
            {
                if (d.Stitch != null)
                {
                    continue;
                }
                // The frame is taken out of every slot that holds it, on the target as well. The
                // target's slot is filled again after the loop.
                foreach (var s in Enum.GetValues<PieceSlot>().Where(s => SlotOf(d, s) == frame))
                {
                    // Another card without an id that held only this frame goes.
                    if (!ReferenceEquals(d, target) && d.Id == null && DiskOrder.Refs(d).Count() == 1)
                    {
                        _disks.Remove(d);
                        // The card is gone, so its other slots are not looked at.
                        break;
                    }
                    if (s == PieceSlot.Front)
                    {
                        // A card losing its front is first named for the object the front served
                        // and given an id. That way it stays as an object card instead of becoming
                        // an empty, unnamed one.
                        d.Kind ??= KindOf(frame) is { } formerKind ? ObjectOf(formerKind) : null;
                        d.Id ??= NewId();
                    }
                    SetSlot(d, s, null);
                    // Another sleeve card left with nothing goes.
                    if (!ReferenceEquals(d, target) && d is { Kind: DiskKind.Sleeve } && !DiskOrder.Refs(d).Any())
                    {
                        _disks.Remove(d);
                        break;
                    }
                }
            }
            SetSlot(target, slot, frame);
            KeepLabelStitches(labelKeys);
            // The job keeps copies, so each change to the cards has to be written back in full.
            _job.Disks = _disks.Select(d => d.Copy()).ToList();
            CardStateOf(target).IsOpen = true;
            ShowDisks();
            ForgetGoneDisk();
            ShowAddBar();
            var number = _disks.IndexOf(target) + 1;
            var named = CardOf(target, number, target.HasFront ? KindOf(target.Front) : null, SaidOnCard)
                .Slots.FirstOrDefault(p => p.Slot == slot)?.Name ?? "";
            Status = $"Added to {TitleOf(target, number)} as {named.ToLowerInvariant()}.";
        }

        /// <summary>
        /// A label frame dragged out of its card is carried as the frame and
        /// where it sits on its scan, to be dropped on a card or the list.
        /// </summary>
        private void OnLabelDraggedOut(object? sender, EventArgs e)
        {
            var label = CarriedLabel();
            if (label == null)
            {
                return;
            }
            Status = "Drop the label's frame on a card to add it.";
            // The label is offered as Copy only. A result of None means no drop target took it.
            var effects = FrameShadow.Carry(this, View, View.CarriedOutlines(), new DataObject(LabelFormat, label), DragDropEffects.Copy);
            if (effects == DragDropEffects.None)
            {
                // Nothing changed, so say so: letting go off the list would
                // otherwise look like the drop went through.
                Status = "Nothing added: the label's frame was not dropped on the list.";
            }
        }

        /// <summary>
        /// A label frame as it sits on its scan, turned and kinded. Null when
        /// it can not be read.
        /// </summary>
        private DraggedLabel? CarriedLabel()
        {
            if (_disk == null || _labelled is not { } at || !_sheets.ContainsKey(at.Frame.Scan) || View.Frame(0) is not { } disk)
            {
                return null;
            }
            var label = FrameOf(at.Frame);
            // The back side gives a label back; a cartridge gives a cartridge
            // label; anything else a label front.
            var kind = _side == DiskSide.Back ? DiskKind.LabelBack : label.Kind == DiskKind.Cartridge ? DiskKind.CartridgeLabel : DiskKind.LabelFront;
            // The disk frame is moved back by half the carried offset, so the label lands where it
            // sat on the card.
            return new DraggedLabel(at.Frame, LabelFrameOnScan(label, Shifted(disk, -at.Mm.Width / 2, -at.Mm.Height / 2), kind));
        }

        /// <summary>
        /// Where a dragged label frame sits on its scan, turned back by
        /// quarter turns until it lies within 45 degrees of upright, with
        /// its quarter turns counted and its kind set.
        /// </summary>
        internal static DiskFrame LabelFrameOnScan(DiskFrame disk, DiskFrame label, DiskKind kind)
        {
            var f = DiskLabels.OnScan(disk, label);
            // Angles below -45 degrees are brought back by turning the other way. Each turn adds
            // one to Turns modulo 4, and each pass of the loop below takes three, that is one
            // less. At most four turns each way, so an angle that never comes within 45 degrees
            // still ends.
            for (var i = 0; i < 4 && f.Angle < -45; i++)
            {
                f.Quarter(false);
                f.Turns = (f.Turns + 1) % 4;
            }
            for (var i = 0; i < 4 && f.Angle > 45; i++)
            {
                f.Quarter(true);
                f.Turns = (f.Turns + 3) % 4;
            }
            f.Kind = kind;
            return f;
        }

        private void DropLabel(DraggedLabel label, DiskRow? onto, PieceSlot? on)
        {
            if (!_sheets.ContainsKey(label.Side.Scan))
            {
                return;
            }
            // Stitched cards can't take pieces, so a drop on one adds the frame as a new list
            // item, the same as a drop between cards.
            if (onto is { Entry.Stitch: null } row)
            {
                // Onto a card: into the piece that frame can be there.
                if (DropSlot(row.Entry, label.Frame.Kind, on) is not { } slot)
                {
                    Status = row.Title + " has no piece that frame can be.";
                    return;
                }
                AddTo(PutLabelOnScan(label), row.Entry, slot);
            }
            else
            {
                var put = PutLabelOnScan(label);
                var index = onto == null ? -1 : _disks.IndexOf(onto.Entry);
                // A drop on a stitched row inserts the new item before it. A drop with no row
                // appends it at the end.
                _disks.Insert(index < 0 ? _disks.Count : index, new DiskEntry { Front = put });
                _job.Disks = _disks.Select(d => d.Copy()).ToList();
                ShowDisks();
                // The new item is looked up again by its reference, which is unique because
                // PutOnScan always appends a new frame.
                Status = $"Added to the list as item {_disks.FindIndex(d => d.Front == put) + 1}.";
            }
        }

        /// <summary>
        /// The carried frame onto its scan, taking along the retouching
        /// strokes kept for the label.
        /// </summary>
        private FrameRef PutLabelOnScan(DraggedLabel label)
        {
            var at = PutOnScan(label.Side.Scan, label.Frame);
            // The strokes are copied under the new frame's key, so the placed frame keeps the
            // label's retouching.
            if (_job.Strokes.TryGetValue(LabelStrokesKey(label.Side), out var strokes) && strokes.Count > 0)
            {
                _job.Strokes[at.Key] = strokes.ToList();
            }
            return at;
        }

        /// <summary>
        /// A frame onto a scan's job, returning its reference.
        /// </summary>
        private FrameRef PutOnScan(string name, DiskFrame frame)
        {
            if (!_job.Scans.TryGetValue(name, out var scan))
            {
                _job.Scans[name] = scan = new PictureDisks();
            }
            // The first frame added to a scan starts from copies of the sheet's own frames, so
            // existing indexes stay valid.
            scan.Frames ??= _sheets[name].Frames.Select(f => f.Copy()).ToList();
            scan.Frames.Add(frame.Copy());
            // The sheet is replaced by copies of the job's frames, so the two never share frame
            // objects.
            _sheets[name] = _sheets[name] with { Frames = [.. scan.Frames.Select(f => f.Copy())] };
            // The new frame is always the last one, so its index is Count - 1.
            return new FrameRef(name, scan.Frames.Count - 1);
        }

        /// <summary>
        /// A disk kind's frame slot, where it has one.
        /// </summary>
        private static PieceSlot? Piece(DiskKind kind)
        {
            return kind switch
            {
                DiskKind.LabelFront or DiskKind.CartridgeLabel => PieceSlot.Label,
                DiskKind.LabelBack => PieceSlot.LabelBack,
                DiskKind.Spine => PieceSlot.Spine,
                DiskKind.Sleeve => PieceSlot.SleeveFront,
                DiskKind.SleeveBack => PieceSlot.SleeveBack,
                _ => null
            };
        }

        /// <summary>
        /// The object a frame's cut serves: a spine, a sleeve back or either
        /// label serves its object, and anything else serves itself.
        /// </summary>
        internal static DiskKind ObjectOf(DiskKind kind)
        {
            // Every cut that is not a piece, such as Tape or Cartridge, maps to its own kind.
            return kind switch
            {
                DiskKind.Spine or DiskKind.LabelFront or DiskKind.LabelBack => DiskKind.ThreeAndHalf,
                DiskKind.Sleeve or DiskKind.SleeveBack => DiskKind.FiveAndQuarter,
                DiskKind.CartridgeLabel => DiskKind.Cartridge,
                _ => kind
            };
        }

        private void OnNewObject(object sender, RoutedEventArgs e)
        {
            var menu = new ContextMenu { PlacementTarget = NewButton, Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom };
            foreach (var kind in new[] { DiskKind.ThreeAndHalf, DiskKind.FiveAndQuarter, DiskKind.Cartridge, DiskKind.Tape })
            {
                var item = new MenuItem { Header = TypeName(kind) };
                item.Click += (_, _) => NewObject(kind);
                menu.Items.Add(item);
            }
            menu.IsOpen = true;
        }

        /// <summary>
        /// A new, empty object card of the given kind, opened in the list to
        /// be filled.
        /// </summary>
        private void NewObject(DiskKind kind)
        {
            if (Root == null)
            {
                Status = "Open a folder first.";
                return;
            }
            var card = new DiskEntry { Kind = kind, Id = NewId() };
            _disks.Add(card);
            _job.Disks = _disks.Select(d => d.Copy()).ToList();
            CardStateOf(card).IsOpen = true;
            ShowDisks();
            ShowAddBar();
            Status = TitleOf(card, _disks.Count) + " added.";
        }

        /// <summary>
        /// How a card's label is made up: front only, or front, spine and back
        /// in one piece or in three.
        /// </summary>
        private void SetLabelIs(DiskRow row, LabelPieces pieces)
        {
            if (row.Entry.LabelIs == pieces)
            {
                return;
            }
            row.Entry.LabelIs = pieces;
            _job.Disks = _disks.Select(d => d.Copy()).ToList();
            ShowDisks();
            MarkListed();
            Status = row.Title + ": " + (pieces == LabelPieces.ThreePieces ? "label front, spine and back in 3 pieces"
                : pieces == LabelPieces.OnePiece ? "label front, spine and back in 1 piece" : "label front only") + ".";
        }

        /// <summary>
        /// The add bar: with a frame picked, the cards it can go to; with
        /// none, new objects only.
        /// </summary>
        private void FillAddTo(string picture, int? index)
        {
            _fillingBar = true;
            // Entry 0 is always "New object", with no key, so AddTarget only reads indexes above
            // 0.
            _addTargets = [(null, null)];
            var names = new List<string> { index == null ? "New objects" : "New object" };
            if (index != null)
            {
                for (var i = 0; i < _disks.Count; i++)
                {
                    if (_disks[i].Stitch == null)
                    {
                        _addTargets.Add((CardKey(_disks[i]), _disks[i]));
                        names.Add(TitleOf(_disks[i], i + 1));
                    }
                }
            }
            ObjectBox.ItemsSource = names;
            // The previous target is chosen again when it is still listed. Otherwise, or for an
            // unkeyed entry, the choice falls back to entry 0.
            ObjectBox.SelectedIndex = Math.Max(0, _addTargets.FindIndex(t => t.Key != null && t.Key == _addTarget));
            ObjectBox.IsEnabled = index != null;
            _fillingBar = false;
            // With no frame picked, no pieces are offered and the box stays disabled.
            FillPieces(index == null ? null : new FrameRef(picture, (int)index));
        }

        /// <summary>
        /// A card chosen in the add bar, and the pieces it can take filled in.
        /// </summary>
        private void OnAddToChosen(object sender, SelectionChangedEventArgs e)
        {
            // Selection changes caused by FillAddTo are ignored, so the user's chosen target is
            // not overwritten.
            if (_fillingBar || ObjectBox.SelectedIndex < 0 || ObjectBox.SelectedIndex >= _addTargets.Count)
            {
                return;
            }
            _addTarget = _addTargets[ObjectBox.SelectedIndex].Key;
            FillPieces(View.Picked is { Count: 1 } picked && PictureList.SelectedItem is PictureItem item ? new FrameRef(item.Name, picked[0]) : null);
        }

        /// <summary>
        /// The add bar's chosen card, null with a new object there.
        /// </summary>
        private DiskEntry? AddTarget
        {
            get => ObjectBox.SelectedIndex > 0 && ObjectBox.SelectedIndex < _addTargets.Count && _addTargets[ObjectBox.SelectedIndex].Key is { } key
                ? _disks.FirstOrDefault(d => CardKey(d) == key) : null;
        }

        /// <summary>
        /// A piece chosen in the add bar, kept for the card and frame it was
        /// chosen for. Changes made while the bar is being filled are not
        /// choices.
        /// </summary>
        private void OnPieceChosen(object sender, SelectionChangedEventArgs e)
        {
            if (!_fillingBar && AddTarget is { } target && AddSlot is { } slot && View.Picked is { Count: 1 } picked && PictureList.SelectedItem is PictureItem item)
            {
                // The choice is keyed by card, scan and frame index, so it only applies to that
                // same pairing.
                _addPiece = ($"{CardKey(target)}|{item.Name}|{picked[0]}", slot);
            }
        }

        /// <summary>
        /// The chosen piece's slot, null when none is chosen.
        /// </summary>
        private PieceSlot? AddSlot
        {
            get => PieceBox.SelectedIndex >= 0 && PieceBox.SelectedIndex < _addSlots.Count ? _addSlots[PieceBox.SelectedIndex] : null;
        }
    }
}
