/*
 * Wires the colour and retouch controls of the disks view and keeps each frame's colour settings
 * in the job. A change from the colour box goes through ChangeColours to the piece or stitch that
 * has levels. That redraws it and refreshes the retouch swatches through ShowPickerColours, which
 * reads the painted colours off the UI thread and caches them by key. Lock toggles and colour
 * edits copy the current settings, change them, show them in the colour box and go back through
 * ChangeColours. Applying a group to several disks goes through GiveColours, which targets a
 * stitch, a shared strip or a side's frame.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using DiskScan.Disks;
using System.Collections.Concurrent;
using System.Threading;
using System.Runtime.InteropServices;
using ArchiveTools.Shared.Dialogs;
using ArchiveTools.Shared.Processing;
using ArchiveTools.Shared.Processing.Imaging;
using ArchiveTools.Shared.Views;
using DiskScan.Processing;
using Serilog;

using Point = System.Windows.Point;
using Size = System.Windows.Size;

namespace DiskScan.Views;

public partial class DisksView : UserControl
{
    private const string NoPaletteText = "The piece in view has no palette. Choose one, or New palette…, in the Colours group.";

    /// <summary>
    /// Compared by SayWhenShown before and after it awaits a draw: if the number moved, another
    /// show began meanwhile.
    /// </summary>
    private int _shown;
    private ReadBehind _behind;
    private IDisposable? _behindBusy;
    private bool _inBackground;
    private string? _saidOnScreen;
    private const string BackgroundSaid = "Working in the background…";
    private IDisposable? _working;
    private CancellationTokenSource? _ahead;
    private const string FramesFormat = "DiskScan.Frames";
    private const string FinishedFormat = "DiskScan.Finished";
    private FrameRef? _pickWhenShown;
    private string? _framed;
    private bool _fillingType;
    private (string, int, string, object)? _cutAsked;
    private DiskRow? _chosen;
    /// <summary>
    /// The disk whose side is shown; OnApplyGroup uses it when no stitch is open.
    /// </summary>
    private DiskRow? _disk;
    private DiskSide _side;
    private (FrameRef Frame, Size Mm)? _labelled;
    private (FrameRef Frame, Size Mm)? _flapped;
    private CutOut? _sideCut;
    private (Point, DiskRow)? _dragFrom;
    private PieceSlot? _pieceFrom;
    private bool _exporting;
    /// <summary>
    /// Non-null while a stitch is open; colour actions then target the stitch rather than _disk.
    /// </summary>
    private FreeStitch? _free;
    private const string NotListed = " Not in the list yet: Add to list keeps it; showing anything else asks first.";
    private const string StitchFormat = "DiskScan.Stitch";
    private bool _askingAboutStitch;
    private bool _fillingLayers;
    private Point? _layersFrom;
    private string? _histogramOf;
    private (string, CutOut)? _beforeLevels;
    internal const string WholeLabel = "Label, front, spine and back";
    internal const string StitchedLabel = "Label, stitched";
    internal const string StitchedSleeve = "Sleeve, stitched";
    internal const string DropHere = "Drop a frame here, or Add one";
    private bool _cardsFilled;
    private bool _notFinishedOnly;
    private bool _finishedOnly;
    private const string LabelFormat = "DiskScan.Label";
    private string? _addTarget;
    private bool _fillingBar;
    private (string Key, PieceSlot Slot)? _addPiece;
    private const string PieceFormat = "DiskScan.Piece";
    private int _thumbing;
    private DiskRetouch _retouch;
    private bool _painting;
    private (string Key, List<RetouchStroke> Strokes)? _held;
    private bool _writing;
    private const string PictureStrokesKey = "picture|";
    private bool _toolChange;
    private Stitched _stitched;
    private (bool, int)? _section;
    private Cropping _cropping;
    private const string StitchStrokes = "stitch|";
    private (Point, PictureItem)? _picturePress;
    private string? _pictureShown;
    private bool _filling;
    private (GridLength Files, GridLength Disks) _paneWidths;
    private bool _measuring;
    private bool _rotating;
    private bool _framing;

    /// <summary>
    /// Must run once before the colour box is used, since every colour change reaches this view
    /// only through these handlers.
    /// </summary>
    private void WireColours()
    {
        LevelsBox.Changed += OnLevelsChanged;
        // Folded groups are restored from settings and written back, then saved, on every fold
        // change.
        ColourBox.Folded = App.Settings.FoldedColourGroups;
        ColourBox.FoldChanged += () =>
        {
            App.Settings.FoldedColourGroups = ColourBox.Folded.ToList();
            App.SaveSettings();
        };
        ColourBox.Changed += OnColoursChanged;
        ColourBox.ApplyWanted += OnApplyGroup;
        ColourBox.NewPaletteWanted += (count, open) => NewPaletteAsync(count, open);
        ColourBox.RemakePaletteWanted += count => RemakePaletteAsync(count);
        ColourBox.EditPaletteWanted += OpenPaletteEditor;
        ColourBox.ColourTaken += (background, colour) =>
        {
            // The chrome is loaded with the job's retouch settings only when it holds a different
            // object, so a colour taken never lands on stale settings.
            if (!ReferenceEquals(RetouchChrome.Settings, _job.Retouch)) RetouchChrome.Load(_job.Retouch);
            RetouchChrome.TakeColour(background, colour);
            Status = RetouchTools.TakenStatus(background, colour);
        };
        RetouchChrome.PaletteRenamed += RenamePalette;
        RetouchChrome.PaletteDeleteWanted += DeletePaletteInView;
        RetouchChrome.PaletteColourChanged += SetPaletteColour;
        RetouchChrome.PaletteColourLockToggled += ToggleColourLock;
        RetouchChrome.PaletteColourAdded += AddPaletteColour;
        RetouchChrome.PaletteColourRemoved += RemovePaletteColour;
        RetouchChrome.PaletteFromPicture += () => PaletteFromPieceAsync();
    }

    /// <summary>
    /// Looks up the stored settings by frame key and resolves them; null when the frame has none or
    /// they are none.
    /// </summary>
    private ColourSettings? ColoursOf(FrameRef frame)
        => Resolved(_job.Colours.GetValueOrDefault(frame.Key));

    /// <summary>The disc's colour settings with the palette they name written out.</summary>
    private ColourSettings? Resolved(ColourSettings? colours)
    {
        // Settings that are none count as no colours at all.
        if (colours is null || colours.IsNone) return null;
        // Works on a copy so the stored settings never carry the written-out palette; when no
        // palette has the named Id, PaletteColours is null.
        var resolved = colours.Copy();
        resolved.PaletteColours = _job.Palettes
            .FirstOrDefault(p => p.Id == colours.Palette)?.Colours.ToList();
        return resolved;
    }

    /// <summary>The key of the colours, led by a bar, or empty when they have none.</summary>
    private static string ColourKey(ColourSettings? colours)
        => ColourSettings.KeyOf(colours) is { Length: > 0 } key ? "|" + key : "";

    /// <summary>
    /// Null removes the frame's entry rather than storing null, so a frame with no colours has no
    /// key in the job.
    /// </summary>
    private void SetColours(FrameRef frame, ColourSettings? colours)
    {
        if (colours is null) _job.Colours.Remove(frame.Key);
        else _job.Colours[frame.Key] = colours;
    }

    private void OnColoursChanged(ColourSettings colours)
    {
        ChangeColours(colours, status: null);
    }

    /// <summary>Puts a new colour set on a picked piece or the stitch open, redraws
    /// it, and shows the piece's colours.</summary>
    private void ChangeColours(ColourSettings colours, string? status)
    {
        // Nothing happens when neither a picked piece nor an open stitch carries levels.
        var item = ItemWithLevels();
        if (item is null) return;
        item.SetColours(colours);
        // The draw is started before the picker refresh and its task kept, so the status can be
        // timed after it.
        var shown = ShowAgainAsync();
        ShowPickerColours(ItemWithLevels());
        if (status is not null) SayWhenShown(shown, status);
    }

    /// <summary>Sends <paramref name="status"/> once the piece has been drawn again, so
    /// the message cannot be taken by the draw that is already going: showing a piece
    /// writes the frame it is fitted to out as the status, and the message arrived
    /// before that, against a draw begun a moment later.</summary>
    private async void SayWhenShown(Task shown, string status)
    {
        // Shown at once, then again once the draw ends, since the draw itself overwrites the
        // status.
        Status = status;
        var before = _shown;
        try
        {
            await shown;
        }
        catch (Exception error)
        {
            // A failed draw leaves the status as set above.
            Log.Warning(error, "The piece could not be shown again");
            return;
        }
        // When _shown has changed, a later show has started and its own status is left in place.
        if (_shown == before) Status = status;
    }

    /// <summary>
    /// Key of the colours the picker last read or is reading; null when the picker shows no piece
    /// colours. A finished read is kept only if this still matches its key.
    /// </summary>
    private string? _pickerColoursOf;

    /// <summary>
    /// Colours read for _pickerColoursOf with edits cleared, so an index always refers to an
    /// unedited colour that edits map from.
    /// </summary>
    private IReadOnlyList<Bgr>? _pickerOriginals;

    /// <summary>
    /// Key without the locks; a new swatch key object is made only when this changes.
    /// </summary>
    private string? _pickerShownFor;

    private async void ShowPickerColours(LevelledItem? item)
    {
        var colours = item?.Colours;
        // No reduction, so the swatch strip is cleared.
        if (item is null || colours is null || !colours.ReduceColours)
        {
            _pickerColoursOf = null;
            RetouchChrome.SwatchPalette = null;
            return;
        }
        // Reducing to a palette shows that palette itself instead of colours read from the piece.
        if (colours.ReduceTo == ReduceTarget.ThisPalette)
        {
            _pickerColoursOf = null;
            RetouchChrome.SwatchPalette = Shown(PaletteInView());
            return;
        }
        // Only reductions to a count of greys or colours have piece colours to show.
        if (colours.PaletteOnly ||
            colours.ReduceTo is not (ReduceTarget.CountGrey or ReduceTarget.CountColours))
        {
            _pickerColoursOf = null;
            RetouchChrome.SwatchPalette = null;
            return;
        }
        var resolved = Resolved(colours)!;
        // Edits are cleared before reading and passed to PieceColours separately, so the read list
        // stays the originals.
        resolved.Edits = null;
        // A new shown key only when the colours change apart from their locks.
        var key = item.Picture + ColourKey(resolved);
        var unlocked = resolved.Copy();
        unlocked.Locked = null;
        unlocked.LockedAt = null;
        var plainKey = item.Picture + ColourKey(unlocked);
        // Toggling a lock leaves the plain key alone, so the swatch keeps its key object while its
        // blocks change.
        if (plainKey != _pickerShownFor) { _pickerShownFor = plainKey; _pickerShownKey = new object(); }
        // Same colours as before: the cached read is reused with the current edits and locks and
        // nothing is read again; while the first read is still running nothing is set.
        if (key == _pickerColoursOf)
        {
            if (_pickerOriginals is not null)
                RetouchChrome.SwatchPalette = PieceColours(_pickerShownKey!,
                    name: colours.ReduceTo == ReduceTarget.CountGrey ? $"Indexed grey, {ColourSettings.PowerOfTwo(colours.Colours)}" : $"Indexed colours, {ColourSettings.PowerOfTwo(colours.Colours)}",
                    _pickerOriginals, colours.Edits, colours.Locked);
            return;
        }
        // The key is claimed and the old read dropped before awaiting, so a late read from an
        // earlier call fails the check below.
        _pickerColoursOf = key;
        _pickerOriginals = null;
        try
        {
            var read = await Task.Run(() => ColoursShown(item, resolved));
            // Another call changed the key during the read, so this result is stale.
            if (_pickerColoursOf != key) return;
            _pickerOriginals = read;
            RetouchChrome.SwatchPalette = PieceColours(_pickerShownKey!,
                name: colours.ReduceTo == ReduceTarget.CountGrey ? $"Indexed grey, {ColourSettings.PowerOfTwo(colours.Colours)}" : $"Indexed colours, {ColourSettings.PowerOfTwo(colours.Colours)}",
                read, ItemWithLevels()?.Colours?.Edits, ItemWithLevels()?.Colours?.Locked);
        }
        catch (Exception error)
        {
            Log.Warning(error, "The piece's colours could not be read for the colour picker");
            // The swatch is cleared only if this read is still the current one.
            if (_pickerColoursOf == key) RetouchChrome.SwatchPalette = null;
        }
    }

    /// <summary>The colours read from a piece as a swatch palette, or null when there
    /// are none.</summary>
    private static PaletteShown? PieceColours(
        object key, string name, IReadOnlyList<Bgr> read,
        IReadOnlyList<ColourEdit>? edits, IReadOnlyList<Bgr>? locked)
    {
        // A piece with no opaque pixels gives no swatch palette.
        if (read.Count == 0) return null;
        return new(key, name,
            [.. read.Select((c, i) => new PaletteBlock(c, locked: locked?.Contains(c) == true))],
            Editable: true, Islands: true);
    }

    /// <summary>Locks or unlocks the colour clicked on the picked piece.</summary>
    private void ToggleColourLock(int index)
    {
        // A palette reduction keeps its locks on the palette, not on the piece's settings.
        if (ItemWithLevels()?.Colours is { ReduceColours: true, ReduceTo: ReduceTarget.ThisPalette })
        {
            TogglePaletteLock(index);
            return;
        }
        // The index must fall inside the cached read, so no lock can be toggled before the first
        // read finishes.
        if (ItemWithLevels() is not { } item
            || item.Colours is not { ReduceColours: true } colours
            || (colours.ReduceTo != ReduceTarget.CountGrey && colours.ReduceTo != ReduceTarget.CountColours)
            || _pickerOriginals is not { } originals || index < 0 || index >= originals.Count)
            return;
        // Returns the new lock lists and whether the clicked colour is now held; index 0 gives
        // "Colour 1 locked." or "Colour 1 unlocked.".
        var (locked, lockedAt, held) = ColourLocks.Toggle(
            colours.Locked, colours.LockedAt, originals[index], colours.Colours, colours.Dither);
        var kept = colours.Copy();
        kept.Locked = locked;
        kept.LockedAt = lockedAt;
        // The colour box is shown the new settings first, so it matches the piece that
        // ChangeColours redraws.
        ColourBox.Show(kept, _job.Palettes);
        ChangeColours(kept, status: $"Colour {index + 1} {(held ? "locked" : "unlocked")}.");
    }

    private void TogglePaletteLock(int index)
    {
        if (PaletteInView() is not { } palette || index < 0 || index >= palette.Colours.Count) return;
        // The palette is changed in place, then the chrome and picker are refreshed from it.
        var held = palette.ToggleLock(index);
        RetouchChrome.ShowPalette(Shown(palette));
        ShowPickerColours(ItemWithLevels());
        Status = $"Colour {index + 1} {(held ? "locked" : "unlocked")}.";
    }

    private void SetPieceColour(int index, Bgr colour)
    {
        if (ItemWithLevels() is not { } item
            || item.Colours is not { ReduceColours: true } colours
            || (colours.ReduceTo != ReduceTarget.CountGrey && colours.ReduceTo != ReduceTarget.CountColours)
            || _pickerOriginals is not { } originals || index < 0 || index >= originals.Count)
            return;
        var from = originals[index];
        var kept = colours.Copy();
        // Any earlier edit from the same original is dropped and a new one added only when the
        // colour differs. Setting A to B and then back to A leaves no edits, stored as null.
        var edits = (colours.Edits ?? new()).Where(e => e.From != from).ToList();
        if (colour != from) edits.Add(new(from, colour));
        kept.Edits = edits.Count == 0 ? null : edits;
        ColourBox.Show(kept, _job.Palettes);
        ChangeColours(kept, status: $"Colour {index + 1} made {Hex(colour)}.");
    }

    /// <summary>The colours of a piece as its levels and colours paint it, most common
    /// first, at most 256.</summary>
    private static IReadOnlyList<Bgr> ColoursShown(LevelledItem item, ColourSettings colours)
    {
        // A piece with no plain picture gives an empty list.
        var plain = item.Plain();
        if (plain is null) return Array.Empty<Bgr>();
        // Painted with no strokes and the item's own mapping, so only levels and colours shape the
        // result.
        var shown = DiskStrokes.Painted(plain, CutMapping.Itself, Array.Empty<RetouchStroke>(), item.Levels, colours);
        var counts = new Dictionary<Bgr, int>();
        // Four bytes per pixel in blue, green, red, alpha order; pixel 2 reads bytes 8, 9 and 10
        // with alpha at 11. Fully transparent pixels are not counted.
        for (var i = 0; i < shown.Width * shown.Height; i++)
            if (shown.Pixels[i * 4 + 3] != 0)
            {
                var colour = new Bgr(shown.Pixels[i * 4], shown.Pixels[i * 4 + 1], shown.Pixels[i * 4 + 2]);
                counts[colour] = counts.GetValueOrDefault(colour) + 1;
            }
        var ranked = new List<Bgr>();
        ranked.AddRange(counts.OrderByDescending(c => c.Value).Take(256).Select(c => c.Key));
        return ranked;
    }

    /// <summary>Applies a colour group to the disks the dialog picks.</summary>
    private void OnApplyGroup(ColourGroup group)
    {
        // Levels go through their own apply path.
        if (group == ColourGroup.Levels) { OnApplyLevels(); return; }
        var rows = DiskList.Items.Cast<DiskRow>().ToList();
        // Resolved now, before the dialog is shown.
        var picked = DiskList.SelectedItems.Cast<DiskRow>().Select(r => rows.IndexOf(r)).ToList();
        // The verb names the group in the dialog and the status; any group other than mode or
        // colours is despeckling.
        var verb = group switch
        {
            ColourGroup.Mode => "mode",
            ColourGroup.Colours => "colours",
            _ => "despeckling",
        };
        var to = new ApplyToDialog(verb, picked.Count, "item", "items")
        { Owner = Window.GetWindow(this) };
        if (to.ShowDialog() != true) return;
        // The stitch when one is open, else the disk picked.
        var index = _free is { } stitch
            ? rows.FindIndex(r => ReferenceEquals(r.Entry.Stitch, stitch.Join))
            : _disk is { } chosen ? rows.IndexOf(chosen) : -1;
        // Neither a stitch nor a disk is open, so there is nothing to apply from.
        if (index < 0) return;
        var from = ColourBox.Current;
        // A stitch always takes its colours on the front side.
        var side = _free is null ? _side : DiskSide.Front;
        // Counts only the disks that had something to receive the settings. WithGroup copies the
        // group from the colour box onto the disk's existing settings, or onto new ones.
        var changed = ItemScope.Resolve(to.Scope, index, picked, rows.Count)
            .Count(i => GiveColours(rows[i].Entry, side, kept => (kept ?? new ColourSettings()).WithGroup(group, from)));
        ShowAgain();
        // The verb is capitalised and pluralised by count: "mode" on 1 gives "Mode on 1 item.", on
        // 3 "Mode on 3 items.".
        Status = $"{char.ToUpperInvariant(verb[0])}{verb[1..]} on {changed} item{(changed == 1 ? "" : "s")}.";
    }

    /// <summary>Gives <paramref name="made"/> of the colours to a disk's stitch if it
    /// has one, else to its shared strip or the frame of the side; false when there is
    /// nothing to give them to.</summary>
    private bool GiveColours(DiskEntry entry, DiskSide side, Func<ColourSettings?, ColourSettings?> made)
    {
        // Checked in this order, so a disk with a stitch never gets colours on its shared strip or
        // frame.
        if (entry.Stitch is { } join)
        {
            // A stitch without a mode takes no colours.
            if (join.Mode is null) return false;
            join.Colours = made(join.Colours);
            return true;
        }
        if (SharedSide(entry, side) is { } shared)
        {
            if (!HasShared(entry, shared)) return false;
            SetSharedColours(entry, shared, made(SharedColours(entry, shared)));
            return true;
        }
        var frame = FrameOfSide(entry, side);
        if (frame is null) return false;
        // Gets the stored settings, not the resolved ones, so written-out palette colours are
        // never saved back.
        SetColours(frame, made(_job.Colours.GetValueOrDefault(frame.Key)));
        return true;
    }

}
