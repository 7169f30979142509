using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Windows.Storage.Pickers;
using ArchiveTools.Shared.Processing;
using ArchiveTools.Shared.Processing.Imaging;
using ArchiveTools.Shared.Views;
using DiskScan.Disks;
using DiskScan.Processing;

#nullable enable

namespace DiskScan.Views
{
	public partial class DisksView : UserControl
	{
		/// <summary>
		/// Fills the drop-down with the pieces of the chosen disk that a part of
		/// this frame's kind fits in.
		/// </summary>
		private void FillPieces(FrameRef? frame)
		{
			var target = AddTarget;
			AsText.Visibility = PieceBox.Visibility = target == null ? Visibility.Collapsed : Visibility.Visible;
			if (target == null || frame == null)
			{
				_addSlots = [];
				PieceBox.ItemsSource = null;
				return;
			}

			var index = _disks.IndexOf(target) + 1;
			var kind = KindOf(frame);
			var card = CardOf(target, index, target.HasFront ? KindOf(target.Front) : null, SaidOnCard, ExportFormat.Png);
			var shown = card.Slots.Where(p => Fits(kind, p.Slot.Value)).ToList();
			// Setting ItemsSource and SelectedIndex raises selection events. The flag marks them
			// as coming from filling, not from the user.
			_fillingBar = true;
			_addSlots = shown.Select(p => p.Slot.Value).ToList();
			PieceBox.ItemsSource = shown.Select(p => p.Name).ToList();
			// Keeps the piece the user last chose when it is for this same card, scan and frame
			// and still offered. Otherwise it picks a suggested free slot. With no slots, nothing
			// is selected.
			PieceBox.SelectedIndex = _addSlots.Count == 0 ? -1
				: _addPiece is { } want && want.Key == CardKey(target) + "|" + frame.Scan + "|" + frame.Index && _addSlots.Contains(want.Slot) ? _addSlots.IndexOf(want.Slot)
				: _addSlots.IndexOf(Suggested(target, kind, _addSlots, Taken(card)));
			_fillingBar = false;
		}

		/// <summary>
		/// Which pieces a found part of this kind may go in: never another kind.
		/// </summary>
		internal static bool Fits(DiskKind? kind, PieceSlot slot) => kind switch
		{
			DiskKind.ThreeAndHalf or DiskKind.FiveAndQuarter or DiskKind.ThreeInch or DiskKind.Tape or DiskKind.Cartridge or DiskKind.CassetteCase => slot is not (PieceSlot.Label or PieceSlot.LabelBack or PieceSlot.LabelSpine),
			DiskKind.LabelFront or DiskKind.CartridgeLabel => slot == PieceSlot.Label,
			DiskKind.LabelBack => slot == PieceSlot.Label || slot == PieceSlot.LabelBack,
			DiskKind.Spine => slot == PieceSlot.Spine || slot == PieceSlot.LabelSpine,
			DiskKind.Sleeve or DiskKind.SleeveBack => slot is PieceSlot.SleeveFront or PieceSlot.SleeveBack,
			_ => true,
		};

		/// <summary>
		/// The slot a piece lands on when dropped, if there is room: the one
		/// asked for where it fits, else a suggested free one.
		/// </summary>
		private PieceSlot? DropSlot(DiskEntry target, DiskKind? kind, PieceSlot? on)
		{
			var index = _disks.IndexOf(target) + 1;
			var card = CardOf(target, index, target.HasFront ? KindOf(target.Front) : null, SaidOnCard, ExportFormat.Png);
			var free = card.Slots.Select(p => p.Slot.Value).Where(s => Fits(kind, s)).ToList();
			// The slot asked for wins only if this kind fits it. Otherwise a suggestion is used,
			// or null when no slot fits.
			if (on is { } wanted && free.Contains(wanted)) return wanted;
			return free.Count == 0 ? null : Suggested(target, kind, free, Taken(card));
		}

		/// <summary>
		/// The slots already filled on a card.
		/// </summary>
		private static Func<PieceSlot, bool> Taken(ObjectCard card)
			=> card.Slots.Where(p => p.Present).Select(p => p.Slot.Value).ToHashSet().Contains;

		/// <summary>
		/// Swaps what is held in one piece of a disk with what is in another.
		/// </summary>
		private void MovePiece(DiskEntry entry, PieceSlot from, PieceSlot to)
		{
			// Nothing to move onto itself, and an empty source slot leaves the disk as it is.
			if (from == to || HeldIn(entry, from) is null) return;
			// Label stitch keys are taken before the slots change, so KeepLabelStitches can carry
			// them over afterwards.
			var keep = LabelKeys();
			Unpack(entry);
			var was = SlotOf(entry, from);
			var into = SlotOf(entry, to);
			// A disk with a front gets a kind, from its front, and an id if it has none, before
			// its slots are swapped.
			if (entry.HasFront)
			{
				entry.Kind ??= KindOf(entry.Front) is { } k ? ObjectOf(k) : null;
				entry.Id ??= NewId();
			}
			SetSlot(entry, to, was);
			// Both slots are read before either is set, so the swap loses neither piece.
			SetSlot(entry, from, into);
			KeepLabelStitches(keep);
			// The job keeps copies, so later edits to _disks do not reach the saved disks until
			// the next write like this one.
			_job.Disks = [.. _disks.Select(d => d.Copy())];
			CardStateOf(entry).IsOpen = true;
			ShowDisks();
			ShowAddBar();
			var at = _disks.IndexOf(entry) + 1;
			var card = CardOf(entry, at, entry.HasFront ? KindOf(entry.Front) : null, SaidOnCard, ExportFormat.Png);
			Status = card.Title + ": moved to " + (card.Slots.FirstOrDefault(p => p.Slot == to)?.Name.ToLowerInvariant() ?? "its place") + ".";
		}

		/// <summary>
		/// Small pictures of every piece, one after another; a newer run stops
		/// an older one.
		/// </summary>
		private async void MakeThumbs(IReadOnlyList<DiskRow> rows)
		{
			// Each call takes a new run number. Only the latest run keeps going.
			var run = ++_thumbing;
			var root = Root;
			if (root == null) return;
			foreach (var p in rows.SelectMany(r => r.Pieces))
			{
				// A newer run bumps _thumbing, and a changed Root means another folder. Either one
				// ends this loop before its next piece, so old thumbs are not made for rows no
				// longer shown.
				if (run != _thumbing || Root != root) return;
				await ThumbAsync(p, root);
			}
		}

		/// <summary>
		/// A small picture of one piece, for its thumb.
		/// </summary>
		private async System.Threading.Tasks.Task ThumbAsync(PieceRow piece, string root)
		{
			if (piece.Frame is not { } at || !_sheets.ContainsKey(at.Scan)) return;
			// Label sides take their picture from where the label lies on the scan. Other sides
			// take a copy of the frame, so setting Turns later does not change the stored frame.
			var frame = piece.Side == DiskSide.LabelFound || piece.Side == DiskSide.LabelBackFound ? LabelOnScan(at) : FrameOf(at).Copy();
			if (frame == null) return;
			// The key holds the frame's position, size, angle and turns, given round-trip (R)
			// formatting. Any move or turn makes a new thumb, and the same frame reuses the cached
			// one.
			var key = $"{at.Key}|{frame.X:R}|{frame.Y:R}|{frame.Width:R}|{frame.Height:R}|{frame.Angle:R}|{frame.Turns}";
			if (!_thumbs.TryGetValue(key, out var small))
			{
				var path = RootPictures.Full(root, at.Scan);
				small = await System.Threading.Tasks.Task.Run(() => Thumb(path, frame));
				if (small == null) return;
				// Caps the cache by emptying it all at once past 4000 entries, not by dropping the
				// oldest.
				if (_thumbs.Count > 4000) _thumbs.Clear();
				_thumbs[key] = small;
			}
			piece.Thumb = small;
		}

		/// <summary>
		/// Where a side's label lies on the scan: the kept label, or the one
		/// found there, turned as its text is. Nothing where there is no label.
		/// </summary>
		private DiskFrame? LabelOnScan(FrameRef at)
		{
			var scanned = FrameOf(at);
			var kept = KeptLabel(at);
			DiskFrame? label;
			if (kept.Kept) label = kept.Frame;
			else if (DiskFound.TryKept(_job, f => f.Labels, at.Key, PartOn(PartOf(at), DiskLabels.FindVersion), out var found) && found?.Frame is { } f)
			{
				label = f;
				// Turns the found label a quarter at a time until its text reads upright.
				for (var turns = found.TextTurns ?? 0; turns > 0; turns--) label.Quarter(true);
			}
			else return null;
			if (label == null) return null;
			var on = DiskLabels.OnScan(scanned, label);
			// The label's angle on the scan, as quarter turns
			on.Turns = ((int)Math.Round(-on.Angle / 90) % 4 + 4) % 4;
			return on;
		}

		/// <summary>
		/// A small picture of where a frame lies on a scan, cut from the scan's
		/// screen copy where one is kept, and turned upright.
		/// </summary>
		private static System.Windows.Media.Imaging.BitmapSource? Thumb(string path, DiskFrame frame)
		{
			try
			{
				var screen = ScanMemory.ScreenIfKept(path, 1600);
				if (screen == null) return null;
				var header = ImageFile.Header(path);
				// A dpi of 0 or 1 in the header is taken as unknown, and 600 is used so the scale
				// never divides by zero.
				var dpi = header.DpiX > 1 ? header.DpiX : 600;
				// Screen pixels per millimetre of the scan. The file's width in pixels, divided by
				// its dpi and times 25.4, is its width in millimetres. For example 4800 px at 600
				// dpi is 203.2 mm, and a 1600 px screen copy gives about 7.87 px per mm.
				var scale = screen.PixelWidth / (header.Width * 25.4 / dpi);
				// The frame's bounds, for any angle
				var radians = frame.Angle * Math.PI / 180;
				var c = Math.Abs(Math.Cos(radians));
				var s = Math.Abs(Math.Sin(radians));
				// The upright box that holds a rectangle turned by the angle. A 40 by 20 frame
				// turned 90 degrees needs 20 by 40.
				var width = (frame.Width * c + frame.Height * s) * scale;
				var height = (frame.Width * s + frame.Height * c) * scale;
				// Frame X and Y are the centre, so half the box is taken off. The clamp keeps the
				// corner on the screen copy even when the frame runs past an edge.
				var left = (int)Math.Clamp(Math.Floor(frame.X * scale - width / 2), 0, screen.PixelWidth - 1);
				var top = (int)Math.Clamp(Math.Floor(frame.Y * scale - height / 2), 0, screen.PixelHeight - 1);
				// At least one pixel, and never past the right or bottom edge from the clamped
				// corner, so the crop rectangle stays inside the bitmap.
				var cutWidth = (int)Math.Clamp(Math.Ceiling(width), 1, screen.PixelWidth - left);
				var cutHeight = (int)Math.Clamp(Math.Ceiling(height), 1, screen.PixelHeight - top);
				System.Windows.Media.Imaging.BitmapSource part = new System.Windows.Media.Imaging.CroppedBitmap(screen, new(left, top, cutWidth, cutHeight));
				// Only shrinks, to fit a 96 px square. A cut smaller than that keeps its size,
				// because fit is capped at 1.
				var fit = Math.Min(1, 96.0 / Math.Max(cutWidth, cutHeight));
				if (fit < 1) part = new System.Windows.Media.Imaging.TransformedBitmap(part, new System.Windows.Media.ScaleTransform(fit, fit));
				// Straight up however it was turned
				var turns = (frame.Turns % 4 + 4) % 4;
				if (turns > 0) part = new System.Windows.Media.Imaging.TransformedBitmap(part, new System.Windows.Media.RotateTransform(90 * turns));
				// Copying into a writeable bitmap and freezing it makes the picture usable on the
				// UI thread after it was built in Task.Run.
				var small = new System.Windows.Media.Imaging.WriteableBitmap(part);
				small.Freeze();
				return small;
			}
			catch (Exception ex)
			{
				Serilog.Log.Debug(ex, "No small picture for a frame on {Path}", path);
				return null;
			}
		}

		/// <summary>
		/// The paint toolbar, over the whole sheet.
		/// </summary>
		private void WireRetouch()
		{
			_retouch = new DiskRetouch(View, RetouchChrome, this);
			_retouch.Said += said => Status = said;
			_retouch.StrokesChanged += OnStrokesChanged;
			WireLevels(_retouch);
			_retouch.UndoPast = UndoPastStrokes;
			RetouchChrome.InsetChanged += (_, _) => FitViewToChrome();
			RetouchChrome.ToolChanged += OnPaintToolChosen;
			RetouchChrome.LastColoursChanged += () =>
			{
				App.Settings.LastColours = [.. _job.Retouch.Recent];
				if (App.Started) App.SaveSettings();
			};
		}

		/// <summary>
		/// Every stroke on a cut: those on the whole picture, then the frame's
		/// own over them.
		/// </summary>
		private IReadOnlyList<RetouchStroke> StrokesOf(FrameRef frame)
		{
			var picture = PictureStrokesOf(frame.Scan);
			var own = OwnStrokesOf(frame);
			// Whole-picture strokes come first so the frame's own paint over them.
			return [.. picture, .. own];
		}

		/// <summary>
		/// A frame's own strokes, as they currently stand.
		/// </summary>
		private IReadOnlyList<RetouchStroke> OwnStrokesOf(FrameRef frame)
		{
			var key = frame.Key;
			IReadOnlyList<RetouchStroke> own = _job.Strokes.TryGetValue(frame.Key, out var strokes) ? [.. strokes] : [];
			return DiskExport.CurrentStrokes(key, own, _held, _writing);
		}

		/// <summary>
		/// The key under which a label's own strokes live, apart from the frame
		/// it came from.
		/// </summary>
		private static string LabelStrokesKey(FrameRef side) => "label|" + side.Key;

		/// <summary>
		/// A label's strokes: the picture's, then the label's own over them.
		/// </summary>
		private IReadOnlyList<RetouchStroke> LabelStrokesOf(FrameRef side)
		{
			var key = LabelStrokesKey(side);
			var picture = PictureStrokesOf(side.Scan);
			IReadOnlyList<RetouchStroke> own = _job.Strokes.TryGetValue(key, out var strokes) ? [.. strokes] : [];
			var current = DiskExport.CurrentStrokes(key, own, _held, _writing);
			return [.. picture, .. current];
		}

		/// <summary>
		/// Only the label's own strokes.
		/// </summary>
		private IReadOnlyList<RetouchStroke> LabelOwnStrokesOf(FrameRef side)
		{
			var key = LabelStrokesKey(side);
			IReadOnlyList<RetouchStroke> own = _job.Strokes.TryGetValue(key, out var strokes) ? [.. strokes] : [];
			return DiskExport.CurrentStrokes(key, own, _held, _writing);
		}

		/// <summary>
		/// What has been done to a whole scan, in order, to show it under any
		/// cut out of it.
		/// </summary>
		private IReadOnlyList<RetouchStroke> PictureStrokesOf(string picture)
		{
			var key = PictureStrokesKey + picture;
			IReadOnlyList<RetouchStroke> strokes = _job.PictureStrokes.TryGetValue(picture, out var own) ? [.. own] : [];
			return DiskExport.CurrentStrokes(key, strokes, _held, _writing);
		}

		/// <summary>
		/// Reads something while marked as writing, so held strokes count as
		/// they are about to be saved.
		/// </summary>
		private T Writing<T>(Func<T> read)
		{
			// The flag is cleared in finally, so it never stays set even if the read throws.
			_writing = true;
			try { return read(); }
			finally { _writing = false; }
		}

		/// <summary>
		/// A part's cut, with its strokes painted on.
		/// </summary>
		private static CutOut CutOf(Part part)
			=> Stroked(part, DiskCutter.Cut(part.Path, part.Glass, part.Area, part.Frame));

		/// <summary>
		/// A cut with a part's strokes, levels and colours painted on.
		/// </summary>
		private static CutOut Stroked(Part part, CutOut plain, double margin = 0)
			=> DiskStrokes.Painted(plain, part.Path, part.Frame, margin, part.Strokes, part.Levels, part.Colours);

		/// <summary>
		/// Keeps changed strokes with the job, under their key: a free stitch's,
		/// a stitch's, a whole picture's or a frame's own.
		/// </summary>
		private void OnStrokesChanged(string key, List<RetouchStroke> strokes)
		{
			// Any stroke change marks label strokes as kept apart in this job.
			_job.LabelStrokesOwn = true;
			// A free join's strokes live on the join itself, not in the job's dictionaries.
			if (_free is { } free && key == free.Key)
			{
				free.Join.Strokes = strokes;
				return;
			}
			if (key.StartsWith(StitchStrokes, StringComparison.Ordinal))
			{
				// What is between two scans, kept with the stitch it belongs to
				if (_job.Stitches.TryGetValue(key[StitchStrokes.Length..], out var join)) join.Strokes = strokes;
				return;
			}
			if (key.StartsWith(PictureStrokesKey, StringComparison.Ordinal))
			{
				var picture = key[PictureStrokesKey.Length..];
				// An empty list removes the entry, so the job keeps no empty stroke lists.
				if (strokes.Count == 0) _job.PictureStrokes.Remove(picture);
				else _job.PictureStrokes[picture] = strokes;
			}
			else if (strokes.Count == 0) _job.Strokes.Remove(key);
			else _job.Strokes[key] = strokes;
		}

		/// <summary>
		/// The selected side under the paint toolbar, on its own frame.
		/// </summary>
		private System.Threading.Tasks.Task ShowRetouchAsync(DiskRow row, int shown)
		{
			var side = _side;
			var frame = FrameOfSide(row.Entry, side);
			return ShowPartRetouchAsync(frame, row.Title + ", " + Named(side), row.Title.ToLowerInvariant() + "'s " + Named(side), 0, null, shown, () => _painting && _side == side && _section is null && _disk == row);
		}

		/// <summary>
		/// The selected side's found label under the paint toolbar.
		/// </summary>
		private System.Threading.Tasks.Task ShowFoundLabelRetouchAsync(DiskRow row, int shown)
		{
			var side = _side;
			var frame = FrameOfSide(row.Entry, side);
			return ShowLabelRetouchAsync(row, frame, side == DiskSide.LabelBackFound, row.Title + ", " + Named(side), row.Title.ToLowerInvariant() + "'s " + Named(side), shown, () => _painting && _side == side && _section is null && _disk == row);
		}

		/// <summary>
		/// A label under the paint toolbar, cut from where it is kept, with its
		/// strokes under the label's own key.
		/// </summary>
		private System.Threading.Tasks.Task ShowLabelRetouchAsync(DiskRow row, FrameRef frame, bool back, string what, string name, int shown, Func<bool> still)
		{
			var kept = KeptLabel(frame);
			var which = back ? "back" : "front";
			return ShowPartRetouchAsync(frame, what, name, 0, part => LabelCut(part, kept, true), shown, still,
				$"No label on {row.Title.ToLowerInvariant()}'s {which}: add its frame on the {(back ? "Back" : "Front")}.",
				row.Entry, LabelStrokesKey(frame));
		}
	}
}
