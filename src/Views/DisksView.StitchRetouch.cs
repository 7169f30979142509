using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ArchiveTools.Shared.Processing;
using ArchiveTools.Shared.Views;
using DiskScan.Disks;
using DiskScan.Processing;
using Serilog;

namespace DiskScan.Views;

/// <summary>
/// The disks page: each card's sides and pieces, stitching the pieces together and
/// retouching what is shown.
/// </summary>
public partial class DisksView : UserControl
{
	private void TurnPiece(bool clockwise)
	{
		// Turning only applies while layers are shown to retouch.
		if (_stitched == null)
		{
			return;
		}
		if (View.HasTaken)
		{
			View.TurnTaken(clockwise);
		}
		else
		{
			Status = "Click a piece to take it, then turn it.";
		}
	}

	/// <summary>
	/// Takes the last stroke off the stitch on show, or the stitch itself when it has no
	/// strokes left. False when there is nothing here to undo.
	/// </summary>
	private bool UndoOnStitched()
	{
		if (UndoOnFree() is { } done)
		{
			return done;
		}
		DiskRow? row = _disk;
		// Only the label or sleeve as a whole, not a single section and not while painting, has a
		// stitch to undo here.
		if (row == null || !(_section == null && !_painting &&
				(_side == DiskSide.Label || _side == DiskSide.Sleeve)))
		{
			return false;
		}
		bool sleeve = _side == DiskSide.Sleeve;
		StitchJoin? join = JoinOf(row.Entry, sleeve);
		if (join == null || join.Mode == null)
		{
			return false;
		}
		// With no strokes left, the next undo takes the whole stitch off; until then each undo
		// removes only the newest stroke.
		if (join.Strokes.Count == 0)
		{
			return Unstitch(row, sleeve);
		}
		join.Strokes.RemoveAt(join.Strokes.Count - 1);
		ShowSideAsync();
		return true;
	}

	/// <summary>
	/// Takes the stitch off when the strokes being undone are those of the stitch on show,
	/// either a free stitch or the label's or sleeve's own. False otherwise.
	/// </summary>
	private bool UndoPastStrokes(string key)
	{
		// A free stitch's key is checked before the card's own sides.
		if (_free is { } free && key == free.Key)
		{
			return UnstitchFree();
		}
		if (!(_disk is { } disk && (_side == DiskSide.Label || _side == DiskSide.Sleeve) &&
				key == StitchStrokesKey(disk.Entry, _side == DiskSide.Sleeve)))
		{
			return false;
		}
		return Unstitch(disk, _side == DiskSide.Sleeve);
	}

	/// <summary>Takes a label's or sleeve's stitch off its card, and the retouch with it.</summary>
	private bool Unstitch(DiskRow row, bool sleeve)
	{
		StitchJoin? join = JoinOf(row.Entry, sleeve);
		if (join == null || join.Mode == null)
		{
			return false;
		}
		// A null Mode marks the side as not stitched; JoinOf's entry itself stays, with its
		// sections, so the layers lie as they were.
		join.Mode = null;
		join.Strokes.Clear();
		join.Levels = null;
		join.Colours = null;
		// Paint's own held strokes are this stitch's, traced on its squared pieces;
		// they have nothing to trace once there is no stitch, and are thrown away.
		_held = null;
		_retouch?.Unload();
		_painting = false;
		_measuring = false;
		_rotating = false;
		RetouchChrome.Pointing = true;
		ShowDisks();
		// Not awaited: the card list is redrawn now and the side is shown again in the background.
		UnstitchedAsync(row, sleeve);
		return true;
	}

	private async Task UnstitchedAsync(DiskRow row, bool sleeve)
	{
		await ShowSideAsync();
		// The message is only for the card still shown; if the user moved on, it would describe
		// the wrong card.
		if (_disk == row)
		{
			Status = $"The stitch taken off {Whose(row, sleeve).ToLowerInvariant()}: its layers lie as they were. Finalize stitch makes them one picture again.";
		}
	}

	/// <summary>
	/// A label's or sleeve's joined stitch, opened to retouch as one picture.
	/// </summary>
	private Task ShowStitchedRetouchAsync(DiskRow row, bool sleeve, int shown) =>
		ShowJoinRetouchAsync(StitchStrokesKey(row.Entry, sleeve), JoinFor(row.Entry, sleeve), row.Title + ", " + (sleeve ? "sleeve" : "label"), row.Title.ToLowerInvariant() + "'s " + (sleeve ? "sleeve" : "label"), () => StitchedLooked(row.Entry, sleeve, true, true), shown, SharedLevels(row.Entry, sleeve));

	/// <summary>
	/// A label or sleeve not joined yet, opened to retouch layer by layer.
	/// </summary>
	private async Task ShowUnstitchedRetouchAsync(DiskRow row, bool sleeve, int shown)
	{
		string what = row.Title + ", " + (sleeve ? "sleeve" : "label");
		Stitched? st = await LayersOfAsync(row, sleeve, shown);
		if (shown != _shown || _disk != row)
		{
			return;
		}
		if (st == null)
		{
			// Clears away what was shown last, else that would still show
			// alongside "no ... here", as if it answered this side.
			_retouch?.Unload();
			View.Show(null);
			Status = sleeve ? $"{what} has no pieces."
				: "No label on " + row.Title.ToLowerInvariant() + "'s front: add its frame on the Front.";
			return;
		}
		await ShowLayersRetouchAsync(st, what, shown, () => _disk == row);
	}

	private async Task ShowLayersRetouchAsync(Stitched st, string what, int shown, Func<bool> still)
	{
		ViewTitle.Text = what + " — retouch";
		View.Framing = false;
		View.Labelling = false;
		View.Outlining = false;
		ViewHint.Visibility = Visibility.Collapsed;
		_labelled = null;
		_flapped = null;
		_sideCut = null;
		_cropping = null;
		TurnLeftButton.IsEnabled = TurnRightButton.IsEnabled = false;
		_retouch.Unload();
		ShowRetouchChrome();
		_stitched = st;
		ShowPieces();
		// Chosen on the source the View holds now, before any await could move it elsewhere.
		int startAt = LayerToPaint(st);
		if (startAt < 0)
		{
			Status = what + ": none of its layers can be painted.";
			return;
		}
		StitchPiece first = st.Pieces[startAt].Piece;
		string name = PieceName(first.Source);
		Func<LayerSource?> source = st.LayerOf(first);
		Look look = st.LookOf(first.Source);
		PictureLevels? levels = look.Levels;
		// Kept before the await, so a side reopened meanwhile already starts on this piece.
		_layerTaken[st.Key] = first.Source; // reopening this side paints the same piece
		View.PaintLayer(startAt);
		Status = "Making " + name.ToLowerInvariant() + " to paint…";
		try
		{
			(LayerSource Item, CutOut Plain, ColourSnap Snap)? taken = await Task.Run(() =>
			{
				if (source() is not { } layer)
				{
					return null;
				}
				(CutOut cut, CutOut _, ColourSnap colours) = LayerShown(layer with { Own = Array.Empty<RetouchStroke>() }, look);
				return ((LayerSource, CutOut, ColourSnap)?)(layer, cut, colours);
			});
			// The layer was made in the background; by now the user may have moved on, and loading
			// it would paint over a different side.
			if (shown != _shown || !still() || !ReferenceEquals(_stitched, st))
			{
				return;
			}
			if (taken == null)
			{
				Status = what + ": " + name.ToLowerInvariant() + " could not be made.";
				return;
			}
			(LayerSource item, CutOut plain, ColourSnap snap) = taken.Value;
			string key = item.Key;
			// The job's own strokes, so that what is painted lands back in it; a copy is
			// what gets painted from in the background.
			List<RetouchStroke> strokes = JobStrokes(key);
			// Held strokes are kept only when they belong to another key; reopening the same layer
			// keeps what paint already holds.
			if (_held?.Key != key)
			{
				_held = (key, strokes.ToList());
			}
			// A separate copy, so the background painting never reads the list that the retouch
			// adds strokes to meanwhile.
			List<RetouchStroke> now = strokes.ToList();
			CutMapping map = item.Map;
			CutOut painted = await Task.Run(() => DiskStrokes.PaintedOn(plain, map, DiskStrokes.Levelled(now, levels), snap));
			// Checked again after the second background step, for the same reason: painting can
			// take long enough for the side to change.
			if (shown != _shown || !still() || !ReferenceEquals(_stitched, st))
			{
				return;
			}
			_retouch!.Load(key, name.ToLowerInvariant() + " of " + st.What.ToLowerInvariant(), plain, painted, map, strokes, levels, snap);
			Status = $"{what}: painting {name.ToLowerInvariant()} where it lies" +
				(strokes.Count != 0 ? $", with its {strokes.Count} stroke{(strokes.Count == 1 ? "" : "s")}" : "") +
				". " + "The pointer moves and takes the layers; Finalize stitch makes them one picture.";
		}
		catch (Exception error)
		{
			Log.Error(error, "Showing {What} to retouch failed", what);
			if (shown == _shown)
			{
				Status = what + " could not be made: " + error.Message;
			}
		}
	}

	/// <summary>
	/// The layer retouch opens a side on: the piece last taken on it, when it still has a
	/// picture; for a sleeve flap without one, the sleeve's back; else the first layer that
	/// has a picture. -1 when none has.
	/// </summary>
	private int LayerToPaint(Stitched st)
	{
		bool painted(int i) => st.LayerOf(st.Pieces[i].Piece) != null;
		int IndexOf(string source) => st.Pieces.FindIndex(p => p.Piece.Source == source);
		// The remembered piece is used only when it is still among the pieces; a source that left
		// the stitch falls through to the first painted layer.
		if (_layerTaken.GetValueOrDefault(st.Key) is { } kept && IndexOf(kept) is var i && i >= 0)
		{
			if (painted(i))
			{
				return i;
			}
			// A sleeve flap without a picture of its own opens on the sleeve's back, when the back
			// is there and has one.
			if (kept.StartsWith(DiskStitch.FlapPrefix, StringComparison.Ordinal) && IndexOf(DiskStitch.SleeveBack) is var k && k >= 0 && painted(k))
			{
				return k;
			}
		}
		// With no painted layer this is -1, which the caller turns into "none of its layers can be
		// painted".
		return Enumerable.Range(0, st.Pieces.Count).FirstOrDefault(painted, -1);
	}

	/// <summary>
	/// Notes the source of the piece the View holds, so coming back to this side opens on
	/// the same piece.
	/// </summary>
	private void KeepLayerTaken()
	{
		if (_stitched is not { } st || !View.Stitching)
		{
			return;
		}
		int taken = View.Taken;
		if (taken < 0 || taken >= st.Pieces.Count)
		{
			return;
		}
		_layerTaken[st.Key] = st.Pieces[taken].Piece.Source;
	}

	/// <summary>
	/// The strokes written in the job under a key: a key starting with PictureStrokesKey is
	/// looked up among the pictures' strokes, any other among the job's strokes. Never null —
	/// a key without strokes yet gets a new, empty list.
	/// </summary>
	private List<RetouchStroke> JobStrokes(string key)
	{
		if (key.StartsWith(PictureStrokesKey, StringComparison.Ordinal))
		{
			// The prefix is cut off, so pictures' strokes are stored under the bare picture key.
			return _job.PictureStrokes.TryGetValue(key[PictureStrokesKey.Length..], out List<RetouchStroke>? strokes)
				? strokes
				: new();
		}
		return _job.Strokes.TryGetValue(key, out List<RetouchStroke>? direct)
			? direct
			: new();
	}

	/// <summary>
	/// A single label or sleeve section, opened to retouch: the frame or picture it comes
	/// from, or nothing when that is gone.
	/// </summary>
	private async Task ShowSectionRetouchAsync(DiskRow row, (bool Sleeve, int Index) at, int shown)
	{
		List<StitchSection> sections = SectionsOf(row.Entry, at.Sleeve);
		// Sections can shrink after the index was chosen; an index past the end is dropped, not
		// shown.
		if (at.Index >= sections.Count)
		{
			_section = null; // stale
			return;
		}
		string source = sections[at.Index].Source;
		string what = $"{row.Title}, {(at.Sleeve ? "sleeve" : "label")} piece {at.Index + 1}";
		string name = $"{row.Title.ToLowerInvariant()}'s {(at.Sleeve ? "sleeve" : "label")} piece {at.Index + 1}";
		FrameRef? region = source switch
		{
			DiskStitch.Front when row.Entry.HasFront => row.Entry.Front,
			DiskStitch.Back => row.Entry.Back,
			DiskStitch.Spine => row.Entry.Spine,
			DiskStitch.SleeveFront => row.Entry.SleeveFront,
			DiskStitch.SleeveBack => row.Entry.SleeveBack,
			_ when source.StartsWith(DiskStitch.PartPrefix, StringComparison.Ordinal) && DisksJob.Parse(source[DiskStitch.PartPrefix.Length..]) is { } part && FrameExists(part)
				=> part,
			_ => null
		};
		// The "or" pattern binds to the strings alone, so this reads as region != null and source
		// being "front" or "back".
		if (region != null && source is DiskStitch.Front or DiskStitch.Back)
		{
			await ShowLabelRetouchAsync(row, region, source == DiskStitch.Back, what, name, shown, () => _disk == row);
			return;
		}
		if (region != null)
		{
			await ShowPartRetouchAsync(region, what, name, 0, null, shown, () => _disk == row);
			return;
		}
		if (source.StartsWith(DiskStitch.PicturePrefix, StringComparison.Ordinal) && Root is { } root)
		{
			string path = source[DiskStitch.PicturePrefix.Length..];
			if (File.Exists(RootPictures.Full(root, path)))
			{
				await ShowPictureRetouchAsync(path, RootPictures.Full(root, path), what, shown, () => _disk == row);
				return;
			}
		}
		_retouch?.Unload();
		View.Show(null);
		Status = what + ": there is nothing to show.";
	}

	/// <summary>
	/// A joined stitch opened to retouch: its picture as the maker lays it out, with the
	/// stitch's own strokes painted on it.
	/// </summary>
	private async Task ShowJoinRetouchAsync(string key, StitchJoin join, string what, string name, Func<Func<(CutOut Cut, ColourSnap Colours)?>> maker, int shown, PictureLevels? levels)
	{
		ViewTitle.Text = what + " — retouch";
		View.Framing = false;
		View.Labelling = false;
		View.Outlining = false;
		ViewHint.Visibility = Visibility.Collapsed;
		_labelled = null;
		_flapped = null;
		_sideCut = null;
		_stitched = null;
		_cropping = null;
		TurnLeftButton.IsEnabled = TurnRightButton.IsEnabled = false;
		// The stitch's own strokes, kept as the job wrote them.
		if (_held?.Key != key)
		{
			_held = (key, join.Strokes.ToList());
		}
		_retouch!.Unload();
		ClearView();
		ShowRetouchChrome();
		List<RetouchStroke> strokes = join.Strokes, now = strokes.ToList();
		Func<(CutOut Cut, ColourSnap Colours)?> make = maker();
		Status = "Making " + what.ToLowerInvariant() + "…";
		try
		{
			(CutOut Plain, CutOut Painted, ColourSnap Snap) = await Task.Run(() =>
			{
				(CutOut cut, ColourSnap snap) = make() ?? throw new InvalidOperationException("It has no pieces.");
				return (cut, DiskStrokes.PaintedOn(cut, CutMapping.Itself, DiskStrokes.Levelled(now, levels), snap), snap);
			});
			// The stitch is loaded only while painting is still on; leaving paint during the
			// background work drops the result.
			if (shown != _shown || !_painting)
			{
				return;
			}
			_retouch!.Load(key, name, Plain, Painted, CutMapping.Itself, strokes, levels, Snap);
			Status = $"{what}, stitched" + (strokes.Count != 0 ? $", with its {strokes.Count} stroke{(strokes.Count == 1 ? "" : "s")}" : "") + ".";
		}
		catch (Exception error)
		{
			Log.Error(error, "Showing {What} to retouch failed", what);
			if (shown == _shown)
			{
				Status = what + " could not be made: " + error.Message;
			}
		}
	}

	private void PickPiece(DiskRow row, PieceRow piece, bool range)
	{
		if (!piece.Pickable)
		{
			if (!piece.IsStitch)
			{
				Status = piece.InStitch ? piece.Name + " is in the stitch."
					: piece.StitchSource == null ? "Only a label's or a sleeve's pieces are stitched."
					: piece.Name + " is not there yet.";
			}
			return;
		}
		// Picks on other cards are put down first, so only one card ever holds picks.
		foreach (DiskRow other in DiskList.Items.OfType<DiskRow>().Where(r => r.Entry != row.Entry && r.Card.Picks.Count > 0))
		{
			LetGoOfPicks(other); // one card's set of pieces is picked at a time
		}
		CardState state = row.Card;
		// Picks made on the label cannot be mixed with the sleeve's, so switching side starts the
		// picks afresh.
		if (state.PicksSleeve != piece.OfSleeve)
		{
			LetGoOfPicks(row); // since they go on different sides
			state.PicksSleeve = piece.OfSleeve;
		}
		// What is clicked next to: only the pickable pieces of the side being chosen from,
		// in the order shown there.
		List<string> order = PiecesOf(row, state.PicksSleeve)
			.Where(p => p.Pickable).Select(p => p.StitchSource!).ToList();
		string source = piece.StitchSource!;
		// A range runs from the last single pick to this one, either way round; e.g. from index 4
		// to 1 picks 1, 2, 3 and 4.
		if (range && state.PickedFrom is { } from && order.IndexOf(from) is var fromAt and >= 0)
		{
			int toAt = order.IndexOf(source);
			state.Picks.Clear();
			state.Picks.AddRange(order.Skip(Math.Min(fromAt, toAt)).Take(Math.Abs(fromAt - toAt) + 1));
		}
		else
		{
			// A single click toggles: a piece already picked is removed, any other added.
			if (!state.Picks.Remove(source))
			{
				state.Picks.Add(source);
			}
			state.PickedFrom = source;
		}
		// Picks are kept in the order shown, so the stitch lays its sections out in that order
		// whatever the click order.
		state.Picks.Sort((x, y) => order.IndexOf(x).CompareTo(order.IndexOf(y)));
		ShowPicks(row);
		Status = state.Picks.Count switch
		{
			0 => "No piece picked.",
			1 => PiecesOf(row, state.PicksSleeve).First(p => p.StitchSource == state.Picks[0]).Name + " picked.",
			_ => $"{state.Picks.Count} pieces picked."
		};
	}

	/// <summary>
	/// What the card shows of what is picked, and the strip's buttons with it.
	/// </summary>
	private static void ShowPicks(DiskRow row)
	{
		foreach (PieceRow p in row.LabelPieces.Concat(row.SidePieces))
		{
			// Only pickable pieces on the side being picked from show as picked.
			p.IsPicked = p.Pickable && p.OfSleeve == row.Card.PicksSleeve && row.Card.Picks.Contains(p.StitchSource!);
		}
		row.Card.PicksChanged();
	}

	private static IEnumerable<PieceRow> PiecesOf(DiskRow row, bool sleeve) =>
		sleeve ? row.SidePieces.Where(p => p.OfSleeve) : row.LabelPieces;

	/// <summary>
	/// Puts the card's picked pieces down. The picks are a selection, not a state: they are
	/// for stitching, and no longer exist once that is done or the card is left.
	/// </summary>
	private static void LetGoOfPicks(DiskRow row)
	{
		row.Card.Picks.Clear();
		row.Card.PickedFrom = null;
		ShowPicks(row);
	}

	/// <summary>
	/// Puts every card's picked pieces down. False if none were picked.
	/// </summary>
	private bool LetGoOfAllPicks()
	{
		List<DiskRow> picked = DiskList.Items.OfType<DiskRow>().Where(r => r.Card.Picks.Count > 0).ToList();
		foreach (DiskRow row in picked)
		{
			LetGoOfPicks(row);
		}
		return picked.Count > 0;
	}

	/// <summary>
	/// Called on a button click.
	/// </summary>
	/// <param name="sender">The control that fired the event.</param>
	/// <param name="e">Routed-event arguments.</param>
	private void OnStitchPickedPieces(object? sender, System.Windows.RoutedEventArgs e)
	{
		if (RowAt(sender) is { } row)
		{
			StitchPieces(row);
		}
	}

	/// <summary>
	/// Lays a card's picked pieces out as its side's stitch, asking nothing. Does not wait
	/// on the layout: it runs in the background like any other side's.
	/// </summary>
	private void StitchPieces(DiskRow row)
	{
		CardState state = row.Card;
		bool sleeve = state.PicksSleeve;
		// A stitch needs at least two pieces; with fewer the button does nothing.
		if (state.Picks.Count < 2)
		{
			return;
		}
		// An existing stitch is never overwritten; it has to be undone first.
		if (Stitching(JoinOf(row.Entry, sleeve)))
		{
			Status = Whose(row, sleeve) + " is stitched already: Undo stitch on its card takes it off.";
			return;
		}
		List<string> picks = state.Picks.ToList();
		StitchJoin join = JoinFor(row.Entry, sleeve);
		join.Sections = picks.Select(s => new StitchSection { Source = s }).ToList();
		join.Pieces = new();
		join.Mode = null;
		join.Strokes.Clear();
		join.Levels = null;
		join.Colours = null;
		// Picks are let go before ShowDisks rebuilds the rows, so the fresh rows show none.
		LetGoOfPicks(row);
		_side = sleeve ? DiskSide.Sleeve : DiskSide.Label;
		_section = null;
		ShowDisks();
		Status = $"Laying out {picks.Count} pieces…";
		// The fresh DiskRow, which holds this card's entry.
		DiskRow? shown = DiskList.Items.OfType<DiskRow>().FirstOrDefault(r => r.Entry == row.Entry);
		if (shown == null)
		{
			return;
		}
		// The collection changed under the selection, and PickOnly makes
		// this card and no other selected whatever it was.
		if (DiskList.SelectedItems.Count == 1 && DiskList.SelectedItem == shown)
		{
			ShowPickedAsync(shown);
		}
		else
		{
			DiskList.PickOnly(shown);
		}
	}

	/// <summary>
	/// Called on a button click.
	/// </summary>
	/// <param name="sender">The control that fired the event.</param>
	/// <param name="e">Routed-event arguments.</param>
	private void OnUndoStitch(object? sender, System.Windows.RoutedEventArgs e)
	{
		if (RowAt(sender) is { } row)
		{
			// The button's PieceRow tells which side it belongs to: a sleeve piece undoes the
			// sleeve's stitch, anything else the label's.
			UndoStitch(row, sender is FrameworkElement { DataContext: PieceRow { OfSleeve: true } });
		}
	}
}
