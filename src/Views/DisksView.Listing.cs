using DiskScan.Disks;
using DiskScan.Processing;
using Serilog;
using Microsoft.Win32;
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

namespace DiskScan.Views
{
	public partial class DisksView : UserControl
	{
		internal static string TypeName(DiskKind kind) => kind == DiskKind.Other ? "Other" : DiskSizes.Name(kind, 0, 0);

		private void SetKeepBackground(int index, bool keep)
		{
			// Only a picture that is selected and framed on screen can be changed, and only while
			// no disk is open.
			if (PictureList.SelectedItem is not PictureItem shot || _framed != shot.Name || _disk != null) { return; }
			var name = shot.Name;
			var known = KnownFrames(name);
			if (known == null || index < 0 || index >= known.Count) { return; }
			if (!_job.Scans.TryGetValue(name, out var scan)) { _job.Scans[name] = scan = new(); }
			// Frames are copied from the known frames the first time a scan is edited, so the edit
			// stays in the job and the frames that were read stay as they were.
			scan.Frames ??= [.. known.Select(f => f.Copy())];
			if (scan.Frames[index].KeepBackground == keep) { return; }
			scan.Frames[index].KeepBackground = keep;
			// The number in the message is the frame's place in reading order, counted from 1, not
			// its index. Index 3 read second shows as "Frame 2".
			var number = DiskOrder.Reading(scan.Frames).ToList().IndexOf(index) + 1;
			ListDisks();
			View.ShowFrames(scan.Frames);
			ShowAddBar();
			Status = keep ? $"Frame {number} is kept whole." : $"Frame {number} has its background removed.";
		}

		private void OpenTypes(DiskRow row, FrameworkElement at)
		{
			var menu = new ContextMenu { PlacementTarget = at, Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom };
			if (row.Entry.Kind is { } mine)
			{
				foreach (var type in ObjectTypes)
				{
					var item = new MenuItem { Header = TypeName(type), IsCheckable = true, IsChecked = type == mine };
					item.Click += (_, _) => SetObjectType(row.Entry, type);
					menu.Items.Add(item);
				}
				menu.IsOpen = true;
				return;
			}
			var was = FrameOf(row.Entry.Front).Kind;
			foreach (var type in Types)
			{
				var item = new MenuItem { Header = TypeName(type), IsCheckable = true, IsChecked = type == was };
				item.Click += (_, _) => SetType(row.Entry, type);
				menu.Items.Add(item);
			}
			menu.IsOpen = true;
		}

		/// <summary>Say what an object is.</summary>
		private void SetObjectType(DiskEntry entry, DiskKind kind)
		{
			if (entry.Kind == kind) { return; }
			var row = _disks.IndexOf(entry) + 1;
			entry.Kind = kind;
			// The front frame follows the object's kind only when it is still a plain disk, Other
			// or Generic. A frame with a more exact kind, or a stitched entry, keeps its own kind.
			if (entry.HasFront && entry.Stitch == null
				&& KindOf(entry.Front) is { } was
				&& (DiskSizes.IsDisk(was) || was == DiskKind.Other || was == DiskKind.Generic)
				&& was != kind)
			{ SetKindOn(entry.Front, kind); }
			var named = entry.Copy();
			named.LabelIs = LabelPieces.ThreePieces;
			var offered = CardOf(named, row, null, SaidOnCard, ExportFormat.Png, null, null).Slots.Select(p => p.Slot!.Value).ToList();
			// The card is built with three label pieces so that every slot the new kind offers is
			// listed. A piece sitting in a slot the kind no longer offers is moved to a free slot
			// that fits it, and it stays where it is when there is none.
			foreach (var slot in Enum.GetValues<PieceSlot>().Where(s => !offered.Contains(s)))
			{
				var dragged = SlotOf(entry, slot);
				if (dragged == null) { continue; }
				var free = offered.Where(s => SlotOf(entry, s) == null && Fits(KindOf(dragged), s)).ToList();
				if (free.Count > 0) { SetSlot(entry, Suggested(entry, KindOf(dragged), free, null), dragged); SetSlot(entry, slot, null); }
			}
			_job.Disks = [.. _disks.Select(d => d.Copy())];
			ListDisks();
			MarkListed();
			Status = $"{TitleOf(entry, row)} is a {TypeName(kind)}.";
		}

		private void SetKindOn(FrameRef frame, DiskKind kind)
		{
			if (KnownFrames(frame.Scan) is not { } known || frame.Index < 0 || frame.Index >= known.Count) { return; }
			if (!_job.Scans.TryGetValue(frame.Scan, out var scan)) { _job.Scans[frame.Scan] = scan = new(); }
			scan.Frames ??= [.. known.Select(f => f.Copy())];
			scan.Frames[frame.Index].Kind = kind;
			if (_disk == null && _framed == frame.Scan) { View.ShowFrames(scan.Frames); }
		}

		private void SetType(DiskEntry entry, DiskKind kind)
		{
			var scanName = entry.Front.Scan;
			if (KnownFrames(scanName) is not { } known || entry.Front.Index >= known.Count) { return; }
			if (!_job.Scans.TryGetValue(scanName, out var scan)) { _job.Scans[scanName] = scan = new(); }
			scan.Frames ??= [.. known.Select(f => f.Copy())];
			if (scan.Frames[entry.Front.Index].Kind == kind) { return; }
			scan.Frames[entry.Front.Index].Kind = kind;
			var row = _disks.IndexOf(entry) + 1;
			ListDisks();
			if (_disk == null && _framed == scanName) { View.ShowFrames(scan.Frames); }
			else if (Chosen is { } shown && shown.Key == CardKey(entry)) { ShowChosen(shown); }
			Status = $"Item {row} is a {TypeName(kind).ToLowerInvariant()} now.";
		}

		/// <summary>
		/// The disks now. A disk stays where it is made from: it is taken out when a
		/// picture behind it is no longer a disk sheet, and it comes back when it is
		/// again. A disk that cannot be told apart from knowing it by its name yet
		/// waits at the very end, so a picture read a moment later never moves the list.
		/// </summary>
		private void ListDisks()
		{
			if (Shell == null) { return; }
			if (Shell.Root == null)
			{
				_unread.Clear();
				_sheets = [];
				_disks = [];
				Fill();
				ShowDisks();
				return;
			}
			var sheets = new List<SheetOfDisks>();
			_unread.Clear();
			// Only pictures not marked "not a disk" by hand are listed. A picture whose frames are not known yet
			// goes into _unread, so DiskOrder.Kept can hold its disks at the end and not drop
			// them.
			foreach (var name in Shell.Pictures.Where(n => Shell.Project.MarkOf(n) != PictureMark.None))
			{
				var known = KnownFrames(name);
				if (known == null) { _unread.Add(name); _readMarks.Remove(name); continue; }
				sheets.Add(new(name, known));
				_readMarks[name] = MarkOf(known);
			}
			// Scan names are matched without regard to case, the same as _unread is looked up in
			// UnreadOf.
			_sheets = sheets.ToDictionary(s => s.Name, StringComparer.OrdinalIgnoreCase);
			_disks = DiskOrder.Kept(_job.Disks, sheets, _unread.Contains);
			ShareLooks();
			Fill();
			ShowDisks();
		}

		/// <summary>Where a disk's pieces are read from.</summary>
		private IEnumerable<string> ScansOf(DiskEntry entry)
		{
			foreach (var f in DiskOrder.Refs(entry)) { yield return f.Scan; }
			// A stitched disk takes its pieces only from its refs. Otherwise the sources of the
			// joins that start with "part:" also name frames on other scans.
			if (entry.Stitch != null) { yield break; }
			foreach (var join in new[] { JoinOf(entry, false), JoinOf(entry, true) })
			{
				if (join is not { } j) { continue; }
				foreach (var source in j.Pieces.Select(p => p.Source).Concat(j.Sections?.Select(s => s.Source) ?? []))
				{
					if (!source.StartsWith(DiskStitch.PartPrefix, StringComparison.Ordinal)) { continue; }
					if (DisksJob.Parse(source.Substring(DiskStitch.PartPrefix.Length)) is { } frame) { yield return frame.Scan; }
				}
			}
		}

		/// <summary>Pictures that have not been read, behind the disks that are being asked about.</summary>
		private List<string> UnreadOf(DiskEntry entry) =>
			ScansOf(entry).Where(_unread.Contains).Distinct(StringComparer.OrdinalIgnoreCase).ToList();

		/// <summary>Whether a disk can be shown without reading anything more.</summary>
		private bool IsKnown(DiskEntry entry) => (!entry.HasFront || _sheets.ContainsKey(entry.Front.Scan)) && UnreadOf(entry).Count == 0;

		/// <summary>
		/// Reads the pictures behind some disks and goes on with the list: the list is
		/// built from what each picture is, so the pictures have to be read first.
		/// </summary>
		private async Task<bool> ReadForDisksAsync(IReadOnlyList<string> names, Func<bool> wanted)
		{
			if (Root is not { } root || names.Count == 0) { return true; }
			using var working = Shell?.Busy();
			using var gate = new SemaphoreSlim(PicturesAtOnce);
			var read = true;
			var done = 0;
			Status = $"Reading the pictures the disks are on… 0 of {names.Count}";
			// Every name is read at once, but the semaphore keeps at most PicturesAtOnce reads
			// running. A name that gets its turn after the root has changed, or after the disk is
			// no longer wanted, is skipped and makes the whole call report false.
			await Task.WhenAll(names.Select(async name =>
			{
				await gate.WaitAsync();
				try
				{
					if (Root != root || !wanted()) { read = false; return; }
					await FramesOf(RootPictures.Full(root, name));
				}
				catch (Exception e)
				{
					Log.Warning(e, "The disks on {Picture} could not be found", name);
					read = false;
				}
				finally
				{
					gate.Release();
				}
				// This runs after the semaphore is released, so the count can move on while other
				// reads are still waiting. It is written only while the same root is open, so a
				// late finish never reports into another project.
				if (Root == root) { Status = $"Reading the pictures the disks are on… {++done} of {names.Count}"; }
			}));
			// A changed root means the frames just read belong to another project. Returning
			// before ListDisks leaves the new root's list untouched.
			if (Root != root) { return false; }
			// This is checked again after every read has finished, because the user can pick
			// another disk while the last picture is still being read.
			if (!wanted()) { read = false; }
			ListDisks();
			return read;
		}

		/// <summary>The mark a picture is prepared with, if it has the pictures to file a disk in (the mark the mode sets when the prepared result is filed back into the picture).</summary>
		private static PictureMark MarkOf(IReadOnlyList<DiskFrame> frames) =>
			frames.Any(f => DiskSizes.IsDisk(f.Kind) || f.Kind == DiskKind.Spine) ? PictureMark.Disks
			: frames.Any(f => DiskSizes.IsSleeve(f.Kind)) ? PictureMark.Sleeve
			: frames.Any(f => DiskSizes.IsLabel(f.Kind)) ? PictureMark.Label
			: PictureMark.None;

		/// <summary>The frame, whatever the scan says it is.</summary>
		private DiskFrame FrameOf(FrameRef frame) => _sheets[frame.Scan].Frames[frame.Index];

		private DiskRow? Chosen => _free == null
			? (_chosen is { } chosen && DiskList.SelectedItems.Contains(chosen) ? chosen : DiskList.SelectedItem as DiskRow)
			: null;

		private void ShowDisks()
		{
			// The key of the card to keep chosen is taken before ItemsSource is replaced, and the
			// selected keys and focus are taken too. Each refill builds new row objects, so rows
			// are matched again by key and not by reference.
			var shown = _free is { Listed: true } ? _disks.FirstOrDefault(d => ReferenceEquals(d.Stitch, _free.Join)) is { } first ? CardKey(first) : null : Chosen is { } chosen ? CardKey(chosen.Entry) : null;
			var picked = DiskList.SelectedItems.Cast<DiskRow>().Select(r => r.Key).ToHashSet();
			var focus = DiskList.IsKeyboardFocusWithin;
			var format = Shell?.Project.Export ?? ExportFormat.Png;
			var followed = false;
			var row = 0;
			var cards = _disks.Select(d => RowFor(d, ++row, format, ref followed)).ToList();
			if (followed)
			{
				_job.Disks = [.. _disks.Select(d => d.Copy())];
			}
			_cardsFilled = true;
			// _filling stays true while the selection is put back, so OnDiskChosen does not react
			// to it.
			_filling = true;
			DiskList.ItemsSource = ViewOf(cards);
			_chosen = cards.FirstOrDefault(r => r.Key == shown);
			// The item on show is held by its new row too, as the list may hold new entries now.
			if (_disk is { } was) { _disk = cards.FirstOrDefault(r => r.Key == was.Key) ?? was; }
			foreach (var r in cards.Where(r => picked.Contains(r.Key))) { DiskList.SelectedItems.Add(r); }
			_filling = false;
			if (focus)
			{
				DiskList.UpdateLayout();
				if ((_chosen ?? DiskList.SelectedItem) is { } keep && DiskList.ItemContainerGenerator.ContainerFromItem(keep) is ListBoxItem kept) { kept.Focus(); }
				else { DiskList.Focus(); }
			}
			MarkListed();
			if (_free is { Listed: true }) { MarkShown(_chosen, DiskSide.Front); }
			else { MarkShown(_disk, _side); }
			ShowCollapseAll();
			ObjectsCount.Text = $"{cards.Count}";
			NotFinishedCount.Text = $"{cards.Count(r => r.Warning)}";
			FinishedCount.Text = $"{cards.Count(r => r.Warning == false)}";
			MakeThumbs(cards);
		}

		private ObjectCard CardFor(DiskEntry d, int number, ExportFormat format) => CardOf(d, number,
			d.Stitch == null && d.HasFront && _sheets.ContainsKey(d.Front.Scan) ? FrameOf(d.Front).Kind : null, SaidOnCard, format,
			d.Stitch == null ? JoinOf(d) : null, d.Stitch == null ? JoinOf(d, true) : null);

		/// <summary>Where something is said, for the parts of a disk: the scan and the position of the frame in reading order.</summary>
		private string Said(FrameRef? frame)
		{
			if (frame == null) { return "—"; }
			if (!_sheets.TryGetValue(frame.Scan, out var sheet)) { return frame.Scan; }
			var row = DiskOrder.Reading(sheet.Frames).ToList().IndexOf(frame.Index) + 1;
			return $"{frame.Scan}, {row}";
		}

		/// <summary>Where something is said on a disk card, without the book and page: those are in the heading now.</summary>
		private string SaidOnCard(FrameRef frame) => _sheets.TryGetValue(frame.Scan, out var sheet)
			? $"{frame.Scan} · frame {DiskOrder.Reading(sheet.Frames).ToList().IndexOf(frame.Index) + 1}" : frame.Scan;

		private async void OnDiskChosen(object sender, SelectionChangedEventArgs e)
		{
			// Selection changes raised while the list is being filled in code are ignored, so that
			// refilling never shows a disk again.
			if (_filling) { return; }
			_pickWhenShown = null;
			var added = e.AddedItems.OfType<DiskRow>().ToList();
			// When several rows are added at once, the row under the mouse wins if the left button
			// is down. After that, a still-selected _chosen row wins (null means show nothing
			// new), then the last added row, then the current selection.
			var row = added.Count switch
			{
				0 => null,
				1 => added[0],
				_ when Mouse.LeftButton == MouseButtonState.Pressed && RowAt(Mouse.DirectlyOver) is { } hovered
					&& added.Contains(hovered) => hovered,
				_ => null,
			} ?? (_chosen is { } wanted && DiskList.SelectedItems.Contains(wanted) ? null
				: added.Count > 0 ? added[added.Count - 1]
				: DiskList.SelectedItem is DiskRow keep ? keep : null);
			if (row == null) { return; }
			if (AskedAboutStitch(row.Entry)) { return; }
			await ShowPickedAsync(row);
		}

		private async Task ShowPickedAsync(DiskRow row)
		{
			_chosen = row;
			_free = null;
			_filling = true;
			PictureList.SelectedItem = null;
			_pictureShown = null;
			_filling = false;
			_section = null;
			StopWorking();
			// Showing a disk needs every picture it is made from. The key is taken before the
			// await because the row object is replaced whenever the list is filled again; after
			// the read, the current row with the same key is shown, not the old one.
			if (UnreadOf(row.Entry) is { Count: > 0 } names)
			{
				var key = CardKey(row.Entry);
				_shown++;
				bool Wanted() => Chosen is { } now && CardKey(now.Entry) == key;
				var read = await ReadForDisksAsync(names, Wanted);
				// The user may have chosen something else during the read. In that case nothing is
				// shown and the status is left alone.
				if (!Wanted() || Chosen is not { } current) { return; }
				if (!read || UnreadOf(current.Entry).Count > 0)
				{
					Status = $"{row.Title} could not be shown: a picture it is made from could not be read, the log says why.";
					return;
				}
				row = current;
			}
			ShowChosen(row);
		}
	}
}
