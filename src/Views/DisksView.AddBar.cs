/*
 * Keeps the bar for adding frames in step with the state of the disks view and acts on it. It adds
 * picked frames of the shown picture to the disk list, marks frames that are already listed, turns
 * things, finds frames again, previews the cut piece and changes a frame's kind. ShowAddBar picks
 * one of three states: a stitch being collected, an item to mark, or frames picked on the framed
 * picture. It then fills the bar and calls ShowCutOnPicture and FillAddTo. _fillingType is raised
 * while the bar sets its boxes in code, so the change handlers ignore those updates. _cutAsked
 * holds the latest preview request, so repeated or outdated cuts are dropped.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using ArchiveTools.Shared.Dialogs;
using DiskScan.Disks;
using Serilog;

namespace DiskScan.Views;

public partial class DisksView
{

	/// <summary>
	/// Does nothing unless no disk is open, the selected picture is the framed one, its sheet is
	/// known and at least one frame is given. DiskOrder.ToAdd splits the frames into those to add
	/// and a count of those already listed.
	/// </summary>
	private void AddFrames(IReadOnlyList<int> frames, DiskRow before)
	{
		PictureItem? shown;
		SheetOfDisks? sheet;
		if (_disk != null ||
			(shown = PictureList.SelectedItem as PictureItem) == null ||
			_framed != shown.Name ||
			!_sheets.TryGetValue(shown.Name, out sheet) ||
			frames.Count == 0)
		{
			return;
		}
		(IReadOnlyList<FrameRef> added, var skipped) = DiskOrder.ToAdd(_disks, sheet, frames);
		if (added.Count == 0)
		{
			// Reached only when every frame was already listed, so the message speaks of that
			// frame or those frames.
			Status = skipped == 1
				? "That frame is in the list already."
				: "Those frames are in the list already.";
			return;
		}
		// A null row, or one whose entry is no longer in the list, gives -1, and the new entries
		// go to the end. Otherwise they go in before that row's entry.
		int at = before == null ? -1 : _disks.IndexOf(before.Entry);
		_disks.InsertRange(at < 0 ? _disks.Count : at, added.Select(part => new DiskEntry { Front = part }));
		// The job's disk list is rebuilt from a Copy() of every entry after the insert, so the job
		// follows the new order.
		_job.Disks = [.. _disks.Select(d => d.Copy())];
		ShowDisks();
		// Gives 1-based positions found by matching Front. For example, two frames inserted before
		// the row at index 2 give "3, 4".
		string what = string.Join(", ", added.Select(p => _disks.FindIndex(d => d.Front == p) + 1));
		// For example, two added and one skipped gives "Added to the list as items 3, 4. 1 was in
		// it already."
		Status = $"Added to the list as {(added.Count == 1 ? "item" : "items")} {what}." +
			(skipped == 0 ? "" : $" {skipped} {(skipped == 1 ? "was" : "were")} in it already.");
	}


	private void MarkListed()
	{
		// These stay empty when a disk or section is open or no picture is selected, so ShowListed
		// then gets no marks.
		var shown = new Dictionary<int, int>();
		var labelled = new Dictionary<int, string>();
		if (_disk == null &&
			_section == null &&
			PictureList.SelectedItem is PictureItem picture)
		{
			for (int i = 0; i < _disks.Count; i++)
			{
				string title = TitleOf(_disks[i], i + 1);
				foreach ((FrameRef part, string name) in NamedRefs(_disks[i]))
				{
					// Only frames on the shown picture count, compared without case. TryAdd keeps
					// the first item that lists a frame, and later items naming the same frame are
					// skipped.
					if (!string.Equals(part.Scan, picture.Name, StringComparison.OrdinalIgnoreCase) ||
						!shown.TryAdd(part.Index, i + 1))
					{
						continue;
					}
					// The number might point at some other object at a glance.
					labelled[part.Index] = name.Length == 0 ? title : title + " " + name;
				}
			}
		}
		View.ShowListed(shown, labelled);
	}



	/// <summary>
	/// Picks the frame that waits for its picture, once that picture is shown.
	/// </summary>
	private void PickWhenShown(string name)
	{
		// The wait is one-shot: it is cleared below even when the name does not match.
		FrameRef? wait = _pickWhenShown;
		if (wait != null && string.Equals(wait.Scan, name, StringComparison.OrdinalIgnoreCase))
		{
			View.Take(wait.Index);
		}
		_pickWhenShown = null;
	}
	private void ShowAddBar()
	{
		// A stitch is collected when the free piece is not yet listed, has a join mode, and
		// neither painting nor measuring is on.
		bool collecting = _free is { Listed: false, Join.Mode: not null } && !_painting && !_measuring;
		DiskRow? item = !_painting && !_measuring ? ItemToMark : null;
		View.CarriesPicture = !_rotating && (collecting || (item?.Entry is { } entry && !entry.Finished));
		string text = item == null ? "Add" :
			item.Entry.Finished ? "Not finished" :
			"Mark as finished";
		string tip = item != null ? "Show in the list whether this item is finished (green with ✓)" :
			collecting ? "Add the stitch to the list on the right" :
			"Add the frame picked to the object chosen, or the frames picked as new objects " +
				"(Ctrl and a click, Shift and a click, or Ctrl+A pick several)";
		AddButton.Content = text; 
		AddButton.ToolTip = tip;

		// Hidden first; only the frame-picking state at the end shows it again.
		AddToGroup.Visibility = Visibility.Collapsed;
		if (collecting || item != null)
		{
			// Clears any preview, because neither of these states shows a frame's cut.
			ShowCutOnPicture(null, -1, null);
		}
		if (collecting)
		{
			FrameTypeBox.Visibility = BackgroundBox.Visibility = Visibility.Collapsed;
			AddGroup.Visibility = Visibility.Visible;
			PickedText.Text = "The stitch";
			AddButton.IsEnabled = true;
			return;
		}
		if (item != null)
		{
			FrameRef? part = PieceFrame();
			// Raised so that setting the check box here is not taken by OnRemoveBackground as a
			// user's change.
			_fillingType = true;
			FrameTypeBox.Visibility = Visibility.Collapsed;
			BackgroundBox.Visibility = part == null ? Visibility.Collapsed : Visibility.Visible;
			// A ticked box means the background is removed, so it is ticked unless the frame keeps
			// its background.
			BackgroundBox.IsChecked = part == null || !FrameOf(part).KeepBackground;
			_fillingType = false;
			AddGroup.Visibility = Visibility.Visible;
			PickedText.Text = $"Item {_disks.IndexOf(item.Entry) + 1}";
			AddButton.IsEnabled = true;
			return;
		}
		// Frames can be added only on the framed picture with framing on and every other mode
		// (labelling, stitching, measuring, painting) off.
		bool ready = _disk == null && _section == null &&
			PictureList.SelectedItem is PictureItem shown &&
			_framed == shown.Name && View.HasPicture && View.Framing && !View.Labelling &&
			!View.Stitching && !_measuring && !_painting;
		AddGroup.Visibility = ready ? Visibility.Visible : Visibility.Collapsed;
		AddFrameButton.Visibility = ready && _framing ? Visibility.Visible : Visibility.Collapsed;

		int picked = View.Picked.Count;
		// A sheet is used only for exactly one picked frame whose index lies within the sheet's
		// frames.
		SheetOfDisks? sheet = picked == 1 && ready &&
			PictureList.SelectedItem is PictureItem row &&
			_sheets.TryGetValue(row.Name, out var s) && View.Picked[0] < s.Frames.Count
			? s : null;
		DiskFrame? selected = sheet?.Frames[View.Picked[0]];
		PickedText.Text = picked switch
		{
			0 => "No frame picked",
			1 when sheet != null =>
				$"Frame {DiskOrder.Reading(sheet.Frames).ToList().IndexOf(View.Picked[0]) + 1},",
			1 => "1 frame picked",
			_ => $"{picked} frames picked",
		};
		// The narrower right margin leaves room for the type box that follows.
		PickedText.Margin = selected == null ? new Thickness(0, 0, 14, 0) : new Thickness(0, 0, 6, 0);
		_fillingType = true;
		FrameTypeBox.Visibility = selected == null ? Visibility.Collapsed : Visibility.Visible;
		// A kind missing from Types gives -1, so nothing is selected.
		FrameTypeBox.SelectedIndex = selected == null ? -1 : Array.IndexOf(Types, selected.Kind);
		BackgroundBox.Visibility = FrameTypeBox.Visibility;
		BackgroundBox.IsChecked = selected == null || !selected.KeepBackground;
		_fillingType = false;
		AddButton.IsEnabled = picked > 0;
		ShowCutOnPicture(selected == null ? null : sheet!.Name, selected == null ? -1 : View.Picked[0], selected);
		if (ready && picked > 0)
		{
			if (PictureList.SelectedItem is PictureItem current)
			{
				AddToGroup.Visibility = Visibility.Visible;
				FillAddTo(current.Name, picked == 1 ? View.Picked[0] : null);
			}
		}
	}
	private void OnTurnLeft(object sender, RoutedEventArgs e) => Turn(clockwise: false);
	private void OnTurnRight(object sender, RoutedEventArgs e) => Turn(clockwise: true);
	/// <summary>
	/// A stitched free piece is turned first, then the open disk's side, and otherwise the view.
	/// </summary>
	private void Turn(bool clockwise)
	{
		if (_free != null && _stitched != null)
		{
			TurnPiece(clockwise);
		}
		else if (_disk != null)
		{
			TurnSide(clockwise);
		}
		else
		{
			View.TurnView(clockwise);
		}
	}
	/// <summary>
	/// What finding the frames said on a picture, for the box and the log.
	/// </summary>
	private static string Said(string name, FoundFrames found)
	{
		// Disks, spines and sleeves count as found. Every other frame is counted in extra.
		var disks = found.Frames.Where(d => DiskSizes.IsDisk(d.Kind)
			|| d.Kind == DiskKind.Spine || DiskSizes.IsSleeve(d.Kind)).ToList();
		int extra = found.Frames.Count - disks.Count;
		// Groups are ordered by kind and named from the first frame's width and height. For
		// example: "2 found on a.tif: 2 × …; 1 not a disk's size, against the empty glass."
		string kinds = string.Join(", ", disks.GroupBy(d => d.Kind).OrderBy(g => g.Key)
			.Select(g => $"{g.Count()} × {DiskSizes.Name(g.Key, g.First().Width, g.First().Height)}"));
		string text = disks.Count == 0 ? "No disks found on " + name : $"{disks.Count} found on {name}: {kinds}";
		if (extra > 0)
		{
			text += $"; {extra} not a disk's size";
		}
		return text + (found.AgainstGlass ? ", against the empty glass." : ", against the lid's own colour.");
	}
	/// <summary>
	/// After asking, throws away the frames, labels' frames and flaps kept for the chosen
	/// pictures, so that the frames on them are found again.
	/// </summary>
	private void FindAgain(IReadOnlyList<PictureItem> rows)
	{
		if (rows.Count == 0)
		{
			return;
		}
		// These are gathered before asking, so that the question can say what set by hand will be
		// lost. A scan with Frames set counts as frames set by hand.
		List<string> editedFrames = [.. rows.Where(r => _job.Scans.TryGetValue(r.Name, out var scanned)
			&& scanned.Frames != null).Select(r => r.Name)];
		List<string> editedLabels = [.. rows.Where(r => _job.Labels.Keys.Any(k => KeyOnScan(k, r.Name))).Select(r => r.Name)];
		List<string> editedFlaps = [.. rows.Where(r => _job.Flaps.Keys.Any(k => KeyOnScan(k, r.Name))).Select(r => r.Name)];
		(string what, string sets) = FindAgainAsked(rows.Select(r => r.Name).ToList(), editedFrames, editedLabels, editedFlaps);
		bool any = editedFrames.Count + editedLabels.Count + editedFlaps.Count > 0;
		if (MessageDialog.Ask(Window.GetWindow(this), "Find again",
			"Find the frames on " + what + " again?", sets, "Find again", null, "Cancel", any) !=
			Answer.Primary)
		{
			return;
		}
		foreach (var row in rows)
		{
			if (_job.Scans.GetValueOrDefault(row.Name) is { Frames: { } found } scan)
			{
				// FrameRemoved is called for each frame from the highest index down before the
				// scan's frames are dropped.
				for (int i = found.Count - 1; i >= 0; i--)
				{
					_job.FrameRemoved(row.Name, i);
				}
				scan.Frames = null;
			}
			// The keys are copied with ToList first, because a dictionary cannot be changed while
			// its keys are being enumerated.
			foreach (string key in _job.Labels.Keys.Where(k => KeyOnScan(k, row.Name)).ToList())
			{
				_job.Labels.Remove(key);
			}
			foreach (string key in _job.Flaps.Keys.Where(k => KeyOnScan(k, row.Name)).ToList())
			{
				_job.Flaps.Remove(key);
			}
			DiskFound.Forget(_job, row.Name);
			_found.Remove(row.Name);
		}
		_retouch?.Forget();
		Status = "The frames on " + what + " are found again.";
		Log.Information("Finding the frames again on {Count} pictures; set by hand: frames on {Frames}, labels' frames on {Labels}, flaps on {Flaps}",
			rows.Count, editedFrames.Count, editedLabels.Count, editedFlaps.Count);
		// The shown picture is redrawn at once. The other chosen pictures are queued in Behind, in
		// the list's order, and FindAgainBehind leaves out the shown one.
		string? shown = (PictureList.SelectedItem as PictureItem)?.Name;
		if (shown != null && rows.Any(r => r.Name == shown))
		{
			ShowPicture();
		}
		List<string> before = [.. PictureList.Items.OfType<PictureItem>().Select(i => i.Name)];
		foreach (string name in FindAgainBehind(before, rows.Select(r => r.Name).ToList(), shown))
		{
			Behind.Add(name);
		}
		ListDisks();
	}
	/// <summary>
	/// What the question about finding the frames again says: the picture named,
	/// or "3 pictures" if there are several, and what was set by hand that is to go.
	/// </summary>
	internal static (string what, string sets) FindAgainAsked(IReadOnlyList<string> chosen,
		IReadOnlyList<string> frames, IReadOnlyList<string> labels, IReadOnlyList<string> flaps)
	{
		// One picture is named; several give "3 pictures".
		string what = chosen.Count == 1 ? chosen[0] : $"{chosen.Count} pictures";
		string them = chosen.Count == 1 ? "it" : "them";
		// The pictures that have anything set by hand. If there are none, the answer only says
		// everything is found again.
		var withSet = chosen.Where(n => frames.Contains(n) || labels.Contains(n) || flaps.Contains(n)).ToList();
		if (withSet.Count == 0)
		{
			return (what, "What was found on " + them + " before is found again.");
		}
		var sets = new List<string>();
		// The kinds named come from the whole lists, not from each picture.
		if (frames.Count > 0)
		{
			sets.Add("frames");
		}
		if (labels.Count > 0)
		{
			sets.Add("labels' frames");
		}
		if (flaps.Count > 0)
		{
			sets.Add("flaps");
		}
		// For example, frames, labels and flaps give "frames, labels' frames and flaps".
		string say = sets.Count == 1 ? sets[0] : string.Join(", ", sets.Take(sets.Count - 1)) + " and " + sets[^1];
		string pairs = frames.Count > 0 ? ", with the pairs made with them" : "";
		// One of three wordings: all chosen pictures have hand-set data, only one does, or some
		// do, in which case those pictures are listed by name.
		string how = withSet.Count == chosen.Count ? $"The {say} set by hand on {them} are thrown away{pairs}." :
			withSet.Count == 1 ? $"The {say} set by hand on {withSet[0]} are thrown away{pairs}." :
			$"The {say} set by hand on {withSet.Count} of them are thrown away{pairs}: {string.Join(", ", withSet)}.";
		return (what, how);
	}
	/// <summary>
	/// The listed pictures that were chosen, in the list's order, but for the one shown.
	/// </summary>
	internal static IReadOnlyList<string> FindAgainBehind(IReadOnlyList<string> listed, IReadOnlyList<string> chosen, string? shown) =>
		listed.Where(n => chosen.Contains(n, StringComparer.OrdinalIgnoreCase)
			&& !string.Equals(n, shown, StringComparison.OrdinalIgnoreCase)).ToList();
	private void OnFrameTypeChosen(object sender, SelectionChangedEventArgs e)
	{
		// Acts only on a change made by the user while exactly one frame is picked.
		if (!_fillingType && FrameTypeBox.SelectedIndex >= 0 &&
			View.Picked is [int picked])
		{
			SetFrameType(picked, Types[FrameTypeBox.SelectedIndex]);
		}
	}
	private void OnRemoveBackground(object sender, RoutedEventArgs e)
	{
		if (_fillingType)
		{
			return;
		}
		// The value passed is true when the box is unticked or indeterminate.
		bool remove = !(BackgroundBox.IsChecked ?? false);
		// The shown side's frame of the item to mark comes first; otherwise the single picked
		// frame is used.
		if (PieceFrame() is { } part)
		{
			SetKeepBackground(part, remove);
		}
		else if (View.Picked is [int picked])
		{
			SetKeepBackground(picked, remove);
		}
	}
	/// <summary>
	/// Paints the photograph of the frame in question onto the picture at the frame's
	/// width and height, or puts the disk's back.
	/// </summary>
	private async void ShowCutOnPicture(string? name, int index, DiskFrame? frame)
	{
		// With no frame, both the request and the preview are cleared.
		if (name == null || frame == null)
		{
			_cutAsked = null;
			View.ShowCutInFrame(-1, null, null);
			return;
		}
		// A piece cut from the picture and softened at its edge, cut again when the frame changes.
		var asked = (name, index, JsonSerializer.Serialize(frame), (object?)View.Shown);
		if (_cutAsked is { } before && before.Item1 == asked.Item1 && before.Item2 == asked.Item2 &&
			before.Item3 == asked.Item3 && ReferenceEquals(before.Item4, asked.Item4))
		{
			return;
		}
		_cutAsked = asked;
		try
		{
			Part part = PartOf(new FrameRef(name, index));
			// The cutting is done off the UI thread.
			CutOut cut = await Task.Run(() => SoftEdge.Applied(CutOf(part)));
			// Another piece was asked for meanwhile.
			if (_cutAsked != asked)
			{
				return;
			}
			View.ShowCutInFrame(index, frame, cut.AsPicture());
		}
		catch (Exception ex)
		{
			// The frame number in the log is 1-based.
			Log.Warning(ex, "The piece in frame {Index} on {Name} could not be cut", index + 1, name);
		}
	}
	/// <summary>
	/// The frame the shown side of the item to mark is cut from, or null.
	/// </summary>
	private FrameRef? PieceFrame()
	{
		DiskRow? item = ItemToMark;
		// This is null while painting or measuring, on the label, sleeve or spine side, or when
		// the side's frame is missing or lies beyond its sheet's frames.
		return item is { Entry: { } entry } && !_painting && !_measuring &&
			_side is not (DiskSide.Label or DiskSide.Sleeve or DiskSide.Spine) &&
			Has(entry, _side) && FrameOfSide(entry, _side) is { } part &&
			_sheets.TryGetValue(part.Scan, out var sheet)
			&& part.Index < sheet.Frames.Count ? part : null;
	}

	private void OnAddFrameMenu(object sender, RoutedEventArgs e)
	{
		var menu = new ContextMenu { PlacementTarget = AddFrameButton, Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom };
		// Each ready kind gets one entry. Clicking it adds that frame in the view for the user to
		// move into place.
		foreach (DiskKind type in ReadyTypes)
		{
			var item = new MenuItem { Header = TypeName(type) };
			item.Click += (_, _) =>
			{
				View.AddReadyInView(type);
				Status = "A " + TypeName(type).ToLowerInvariant() + " frame added: move it onto what it holds.";
			};
			menu.Items.Add(item);
		}
		menu.IsOpen = true;
	}
	/// <summary>
	/// Changes one frame's kind and keeps it with the picture's frames in the job.
	/// </summary>
	private void SetFrameType(int index, DiskKind kind)
	{
		if (PictureList.SelectedItem is not PictureItem { Name: string name } ||
			_framed != name || _disk != null)
		{
			return;
		}
		if (KnownFrames(name) is not { } known || index < 0 || index >= known.Count)
		{
			return;
		}
		// The scan entry is made on first need.
		if (!_job.Scans.TryGetValue(name, out var scan))
		{
			_job.Scans[name] = scan = new PictureDisks();
		}
		// The first edit copies the found frames into the job. From then on FindAgain treats this
		// picture's frames as set by hand.
		scan.Frames ??= [.. known.Select(f => f.Copy())];
		// Picking the same kind again changes nothing and refreshes nothing.
		if (scan.Frames[index].Kind == kind)
		{
			return;
		}
		scan.Frames[index].Kind = kind;
		// The message uses the reading-order number, as the bar shows it.
		int number = DiskOrder.Reading(scan.Frames).ToList().IndexOf(index) + 1;
		ListDisks();
		View.ShowFrames(scan.Frames);
		ShowAddBar();
		Status = $"Frame {number} is a {TypeName(kind).ToLowerInvariant()} now.";
	}
}
