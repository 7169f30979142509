using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using ArchiveTools.Shared.Dialogs;
using ArchiveTools.Shared.Processing;
using ArchiveTools.Shared.Processing.Imaging;
using ArchiveTools.Shared.Views;
using DiskScan.Disks;
using DiskScan.Processing;
using Serilog;

namespace DiskScan.Views;

public partial class DisksView : UserControl
{
    /// <summary>The winning palette of the piece in the view, unless the settings of this view made it.</summary>
    private NamedPalette? PaletteInView()
    {
        string? id = ItemWithLevels()?.Colours?.Palette;
        return id is null
            ? null
            : _job.Palettes.FirstOrDefault(p => p.Id == id);
    }

    private static PaletteShown? Shown(NamedPalette? palette) => PaletteShown.Of(palette);

    /// <summary>
    /// The colours read off the piece in view, with its own colour settings but no reduction, quantized to
    /// the count asked for with the locked colours kept.
    /// </summary>
    private async Task<IReadOnlyList<Bgr>> ColoursOfPieceAsync(int count, IReadOnlyList<Bgr>? locked = null)
    {
        LevelledItem? item = ItemWithLevels();
        if (item is null)
            return [];
        // A copy, so switching off the reduction and the palette here leaves the piece's own
        // settings untouched.
        ColourSettings colours = (item.Colours ?? new()).Copy();
        colours.ReduceColours = false;
        colours.Palette = null;
        Status = "Reading the piece's colours…";
        return await Task.Run(() =>
        {
            CutOut? cut = item.Uncoloured();
            if (cut is null)
                return [];
            CutOut coloured = DiskStrokes.Painted(cut, CutMapping.Itself, [], null, colours);
            // Each kept pixel adds three bytes, so the list is sized for the case where every
            // pixel is opaque.
            List<byte> columns = new(coloured.Width * coloured.Height * 3);
            for (int at = 0; at < coloured.Width * coloured.Height; at++)
            {
                // Fully transparent pixels lie outside the cut-out and would pull the palette
                // toward colours that are not on the disk.
                if (coloured.Pixels[at * 4 + 3] == 0)
                    continue;
                columns.Add(coloured.Pixels[at * 4]);
                columns.Add(coloured.Pixels[at * 4 + 1]);
                columns.Add(coloured.Pixels[at * 4 + 2]);
            }
            // The pixels are laid out as one row of width count/3 with three channels; for example
            // 30 kept bytes make a 10 by 1 picture.
            return columns.Count == 0
                ? []
                : Quantizer.ColoursOf(
                    new(columns.Count / 3, 1, 3, columns.ToArray(), coloured.Dpi, coloured.Dpi), count, locked);
        });
    }

    /// <summary>
    /// A new palette made from the colours of the piece in the view, set on the piece, and opened to be
    /// checked when asked.
    /// </summary>
    private async Task NewPaletteAsync(int count, bool open)
    {
        LevelledItem? item = ItemWithLevels();
        if (item is null)
            return;
        IReadOnlyList<Bgr> colours;
        try
        {
            colours = await ColoursOfPieceAsync(count);
            // The await lets the view move on; if another picture is in view by now, the colours
            // belong to a different piece and nothing is made from them.
            if (colours.Count == 0 || ItemWithLevels()?.Picture != item.Picture)
            {
                ColourBox.Show(ItemWithLevels()?.Colours, _job.Palettes);
                Status = "No colours on the piece to make a palette of.";
                return;
            }
            int number = 1;
            // Takes the lowest free number, so with "Palette 1" and "Palette 3" taken the new one
            // is "Palette 2".
            while (_job.Palettes.Any(p => p.Name == $"Palette {number}"))
                number++;
            NamedPalette palette = new()
            {
                Name = $"Palette {number}",
                Colours = colours.Select(PaletteColour.Of).ToList(),
            };
            _job.Palettes.Add(palette);
            // Read again after the await, so settings changed meanwhile are kept apart from the
            // reduction and palette set here.
            ColourSettings made = (ItemWithLevels()?.Colours ?? new()).Copy();
            made.ReduceColours = true;
            made.ReduceTo = ReduceTarget.Colours;
            made.Palette = palette.Id;
            item.SetColours(made);
            ColourBox.Show(made, _job.Palettes);
            ShowAgain();
            ShowPickerColours(ItemWithLevels());
            if (open)
                OpenPaletteEditor(select: -1);
            Status = $"{palette.Name}: {colours.Count} colour{(colours.Count == 1 ? "" : "s")} from this piece.";
        }
        catch (Exception error)
        {
            Log.Error(error, "A palette could not be made from the piece");
            Status = "No palette made: " + error.Message;
        }
    }

    /// <summary>
    /// Makes the palette of the piece again at the size it is made at now, its locked colours kept.
    /// </summary>
    private async Task RemakePaletteAsync(int count)
    {
        NamedPalette? palette = PaletteInView();
        if (palette is null)
            return;
        try
        {
            IReadOnlyList<Bgr> colours = await ColoursOfPieceAsync(count, palette.LockedMatches());
            // Dropped if the palette in view changed or the size asked for no longer matches the
            // box while the colours were read, so a stale read never overwrites a newer choice.
            if (colours.Count == 0 || PaletteInView() != palette || ColourSettings.PowerOfTwo(ColourBox.Current.Colours) != count)
                return;
            palette.Remake(colours);
            PaletteChanged($"{palette.Name}: {colours.Count} colour{(colours.Count == 1 ? "" : "s")} from this piece.");
        }
        catch (Exception error)
        {
            Log.Error(error, "The palette could not be made again from the piece");
            Status = "The palette was not made again: " + error.Message;
        }
    }

    /// <summary>The palette in the view, opened to be looked at and changed there.</summary>
    private void OpenPaletteEditor(int select)
        => RetouchChrome.OpenPalette(Shown(PaletteInView()), select, NoPaletteText);

    /// <summary>The settings and the palette drawn every way, and the pieces remade to match.</summary>
    private void PaletteChanged(string status)
    {
        ColourBox.Show(ItemWithLevels()?.Colours, _job.Palettes);
        RetouchChrome.ShowPalette(Shown(PaletteInView()));
        ShowPickerColours(ItemWithLevels());
        ShowAgain();
        Status = status;
    }

    private void RenamePalette(string typed)
    {
        NamedPalette? palette = PaletteInView();
        if (palette is null)
            return;
        string name = typed.Trim();
        // An empty name, the same name or one taken by another palette is refused, and the editor
        // is redrawn to show the old name again.
        if (name.Length == 0 || name == palette.Name
            || _job.Palettes.Any(p => !ReferenceEquals(p, palette) && p.Name == name))
        {
            RetouchChrome.ShowPalette(Shown(palette));
            return;
        }
        string was = palette.Name;
        palette.Name = name;
        ColourBox.Show(ItemWithLevels()?.Colours, _job.Palettes);
        RetouchChrome.ShowPalette(Shown(palette));
        ShowPickerColours(ItemWithLevels());
        Status = was + " named " + name + ".";
    }

    /// <summary>Every colour setting kept on the job — the pieces at large and the frozen ones.</summary>
    private IEnumerable<ColourSettings> AllColours()
        => _job.Colours.Values.Concat(_job.OneColours.Values)
            .Concat(_job.Stitches.Values.Select(s => s.Colours))
            .Concat((_job.Disks ?? []).Select(d => d.Stitch?.Colours))
            .OfType<ColourSettings>();

    /// <summary>
    /// Takes the winning palette out, after counting the pieces made with it — those go back to their own
    /// reduction.
    /// </summary>
    private void DeletePaletteInView()
    {
        NamedPalette? palette = PaletteInView();
        if (palette is null)
            return;
        // Collected before the palette is removed, so the count in the question and the settings
        // cleared afterwards are the same list.
        List<ColourSettings> made = AllColours().Where(c => c.Palette == palette.Id).ToList();
        if (MessageDialog.Ask(Window.GetWindow(this), "Delete palette", $"Delete {palette.Name}?",
                $"{made.Count} piece{(made.Count == 1 ? " is" : "s are")} made with it, and will be made without it.",
                "Delete", null, "Cancel", true)
            != Answer.Yes)
            return;
        _job.Palettes.Remove(palette);
        foreach (ColourSettings colours in made)
            colours.Palette = null;
        PaletteChanged(palette.Name + " deleted.");
    }

    /// <summary>One colour of the winning palette set, and every piece made with it remade; for a piece not
    /// reduced to a palette, the colour of the piece itself.</summary>
    private void SetPaletteColour(int index, Bgr colour)
    {
        // Unless the piece is reduced to a palette, the swatches are the piece's own colours and
        // the index refers to them rather than to a palette.
        if (ItemWithLevels()?.Colours is not { ReduceColours: true, ReduceTo: ReduceTarget.ThisPalette })
        {
            SetPieceColour(index, colour);
            return;
        }
        NamedPalette? palette = PaletteInView();
        if (palette is null || index < 0 || index >= palette.Colours.Count)
            return;
        palette.Colours[index] = palette.Colours[index] with { Colour = colour };
        PaletteChanged($"{palette.Name}: colour {index + 1} made {Hex(colour)}.");
    }

    /// <summary>A colour taken out of the winning palette, and every piece made with it remade to the ones
    /// left.</summary>
    private void RemovePaletteColour(int index)
    {
        NamedPalette? palette = PaletteInView();
        if (palette is null || index < 0 || index >= palette.Colours.Count)
            return;
        Bgr colour = palette.Colours[index].Colour;
        palette.Colours.RemoveAt(index);
        PaletteChanged($"{palette.Name}: {Hex(colour)} taken out.");
    }

    /// <summary>A new colour for the winning palette — the chooser's first recent colour, else black — and the
    /// palette opened at it.</summary>
    private void AddPaletteColour()
    {
        NamedPalette? palette = PaletteInView();
        if (palette is null)
            return;
        // Empty slots in the recent list are skipped; with none filled, black is used.
        Bgr colour = RetouchChrome.Settings.Recent.FirstOrDefault(c => c is not null) ?? Bgr.Black;
        palette.Colours.Add(PaletteColour.Of(colour));
        PaletteChanged($"{palette.Name}: {Hex(colour)} added.");
        RetouchChrome.OpenPalette(Shown(palette), palette.Colours.Count - 1, NoPaletteText);
    }

    /// <summary>
    /// The whole palette re-read from the piece in view, its locked colours kept, and the pieces made with it
    /// made again.
    /// </summary>
    private async Task PaletteFromPieceAsync()
    {
        NamedPalette? palette = PaletteInView();
        if (palette is null)
            return;
        try
        {
            IReadOnlyList<Bgr> colours = await ColoursOfPieceAsync(
                ColourSettings.PowerOfTwo(ColourBox.Current.Colours), palette.LockedMatches());
            // The palette in view may have changed during the read; then the result is thrown away
            // rather than written into another palette.
            if (colours.Count == 0 || PaletteInView() != palette)
                return;
            palette.Remake(colours);
            PaletteChanged($"{palette.Name}: {colours.Count} colour{(colours.Count == 1 ? "" : "s")} from this piece.");
        }
        catch (Exception error)
        {
            Log.Error(error, "The palette could not be made from the piece");
            Status = "The palette was not made from the piece: " + error.Message;
        }
    }

    private static string Hex(Bgr colour) => $"#{colour.R:X2}{colour.G:X2}{colour.B:X2}";

    private ReadBehind Behind
    {
        get
        {
            if (_behind != null)
                return _behind;
            _behind = new((root, name) => FindFramesAsync(name, root), () => Root!);
            _behind.Changed += ShowWork;
            return _behind;
        }
    }

    /// <summary>
    /// What the status line says for the piece in the view — kept while other pieces are read behind it,
    /// and shown again once they are done.
    /// </summary>
    private string? SaidOnScreen
    {
        set
        {
            _saidOnScreen = value;
            if (!_inBackground)
                Status = value;
        }
    }

    /// <summary>
    /// A piece's row counted as being read while its frames are worked out, until the returned handle is
    /// disposed.
    /// </summary>
    private IDisposable Reading(string name)
    {
        // Counts rather than flags, so two overlapping reads of the same piece keep it marked
        // until both handles are disposed.
        _readingNow[name] = _readingNow.GetValueOrDefault(name) + 1;
        ShowWork();
        return new Ending(() =>
        {
            if (_readingNow.TryGetValue(name, out int count))
            {
                // A count of one or less means this was the last read, so the name is removed
                // instead of left at zero.
                if (count <= 1)
                    _readingNow.Remove(name);
                else
                    _readingNow[name] = count - 1;
            }
            ShowWork();
        });
    }

    /// <summary>What is happening to the frames of this piece.</summary>
    private PictureWork WorkOf(string name)
    {
        if (_readingNow.ContainsKey(name))
            return PictureWork.Reading;
        return _behind?.IsWaiting(name) == true ? PictureWork.Waiting : PictureWork.None;
    }

    /// <summary>Says to each row what is happening to it, and shows the shell as busy for the work left behind.</summary>
    private void ShowWork()
    {
        foreach (PictureItem item in PictureList.Items.OfType<PictureItem>())
            item.Work = WorkOf(item.Name);
        // Reading the piece on screen does not count as background work; only waiting scans or
        // other names do.
        bool behind = _behind?.Waiting > 0
            || _readingNow.Keys.Any(n => !string.Equals(n, _pictureShown, StringComparison.OrdinalIgnoreCase));
        // Only a change of state takes or gives back the busy handle, so it is never taken twice
        // or disposed twice.
        if (behind == _inBackground)
            return;
        _inBackground = behind;
        switch (behind)
        {
            case true:
                _behindBusy = Shell?.Busy();
                Status = BackgroundSaid;
                break;
            default:
                _behindBusy?.Dispose();
                _behindBusy = null;
                // The status for the piece on screen, held back while background work was shown,
                // is put back.
                if (_saidOnScreen is { } said)
                    Status = said;
                break;
        }
    }

    /// <summary>
    /// A small copy of a scan with its retouch strokes painted on, at the dpi this size stands for.
    /// </summary>
    private static BitmapSource OnScreen(BitmapSource small, double dpi, int fullWidth,
        IReadOnlyList<RetouchStroke> strokes)
    {
        // Without strokes the small copy is returned as it is, with no conversion.
        if (strokes.Count == 0)
            return small;
        FormatConvertedBitmap converted = new(small, System.Windows.Media.PixelFormats.Bgra32, null, 0);
        byte[] raw = new byte[converted.PixelWidth * converted.PixelHeight * 4];
        converted.CopyPixels(raw, converted.PixelWidth * 4, 0);
        // The dpi is scaled to the small copy; for example a 600 dpi scan 4800 pixels wide shown
        // 1600 wide gives 200 dpi.
        CutOut cut = new(raw, converted.PixelWidth, converted.PixelHeight, dpi * converted.PixelWidth / fullWidth);
        return DiskStrokes.Painted(cut, CutMapping.Itself, strokes).AsPicture();
    }

    /// <summary>Says that work is going on, until what has been said is noticed as ended.</summary>
    private IDisposable? Working()
    {
        // Any earlier busy handle is released first, so only one is held at a time.
        StopWorking();
        return _working = Shell?.Busy();
    }

    /// <summary>Notices an earlier screen's work is over, when the work itself was taken away.</summary>
    private void StopWorking()
    {
        _working?.Dispose();
        _working = null;
    }

    /// <summary>
    /// Shows the scan chosen in the list, with the frames of its disks: those kept for it, else those found
    /// on it.
    /// </summary>
    private async void ShowPicture()
    {
        // Each call takes a new number; after any await, a mismatch with _shown means a later
        // choice has replaced this one and the rest is skipped.
        int shown = ++_shown;
        ShowLevelsOf(null);
        StopWorking();
        _free = null;
        _pictureShown = (PictureList.SelectedItem as PictureItem)?.Name;
        _framed = null;
        _saidOnScreen = null;
        // A pending pick for another scan is dropped, so it never applies to the scan now shown.
        FrameRef? toPick = _pickWhenShown;
        if (toPick is not null
            && !string.Equals(toPick.Scan, _pictureShown, StringComparison.OrdinalIgnoreCase))
            _pickWhenShown = null;
        if (PictureList.SelectedItem is not PictureItem row || Root is null)
        {
            View.Show(null);
            ViewTitle.Text = "View";
            ShowStrip();
            return;
        }
        ViewTitle.Text = row.Name;
        ScanMemory.OnScreen = PathOf(row);
        StopWorkingAhead();
        View.Framing = true;
        View.Labelling = false;
        View.Outlining = false;
        ViewHint.Visibility = Visibility.Collapsed;
        _disk = null;
        MarkShown(null, DiskSide.Front);
        _sideCut = null;
        _section = null;
        _cropping = null;
        _stitched = null;
        View.LabelName = "Label";
        // When only the tool changed on this picture's retouch, the picture already shown, strokes and all,
        // is kept.
        BitmapSource? whole = !_painting && _toolChange && _held?.Key == PictureStrokesKey + row.Name
            && View.Retouch is not null
            ? View.ShownPicture
            : null;
        if (!_painting)
            LeaveRetouch();
        ShowStrip();
        _filling = true;
        DiskList.SelectedItem = null;
        _chosen = null;
        _filling = false;
        // While painting, the retouch view of the scan is shown instead of its frames.
        if (_painting)
        {
            _pickWhenShown = null;
            await ShowPictureRetouchAsync(row, shown);
            return;
        }
        if (_toolChange && View.HasPicture)
            View.Hold();
        IReadOnlyList<RetouchStroke> strokes = PictureStrokesOf(row.Name);
        string root = Root!;
        using (Working())
        using (Reading(row.Name))
        {
            try
            {
                SaidOnScreen = "Finding what is on " + row.Name + "…";
                (BitmapSource pic, Size size, double dpi) = await Task.Run(() =>
                {
                    ImageHeader header = ImageFile.Header(PathOf(row));
                    // A missing or unusable resolution of 1 or less is taken as 600 dpi.
                    double resolution = header.DpiX > 1 ? header.DpiX : 600;
                    // The size is in millimetres: 4800 pixels at 600 dpi is 8 inches, 203.2 mm.
                    return (whole ?? OnScreen(ScanMemory.Screen(PathOf(row), 1600), resolution, header.Width, strokes),
                        new Size(header.Width * 25.4 / resolution, header.Height * 25.4 / resolution), resolution);
                });
                // A scan left behind by a newer choice is handed to the background reader so its
                // frames are still worked out.
                if (shown != _shown) { Behind.Add(row.Name); return; }
                View.Show(pic, size, dpi);
            }
            catch (Exception error)
            {
                Log.Warning(error, "{Path} could not be shown", PathOf(row));
                // A failure on a scan already replaced is logged only, so it does not overwrite
                // the status of the scan now shown.
                if (shown != _shown) { return; }
                View.Show(null);
                Status = row.Name + " could not be shown: " + error.Message;
                _pickWhenShown = null;
                return;
            }
            // Frames already kept for this scan are shown as they stand, and said as set by hand.
            List<DiskFrame>? mine = _job.Scans.GetValueOrDefault(row.Name)?.Frames;
            if (mine is not null)
            {
                View.ShowFrames(mine);
                _framed = row.Name;
                MarkListed();
                PickWhenShown(row.Name);
                ShowAddBar();
                SaidOnScreen = SaidByHand(row.Name, mine);
                WorkAhead(row);
                return;
            }
            FoundFrames found;
            try
            {
                found = await Find(PathOf(row), true);
            }
            catch (Exception error)
            {
                Log.Error(error, "Finding the disks on {Path} failed", PathOf(row));
                // The pick waiting is the newer scan's once another is shown, so it is left to it.
                if (shown == _shown) { Status = "The disks on " + row.Name + " could not be found: " + error.Message; _pickWhenShown = null; }
                return;
            }
            // A different folder by now makes the result worthless.
            if (Root != root)
                return;
            _found[row.Name] = found.Frames;
            // The found frames are kept even when another scan is now shown, so the list can still
            // be refreshed with them.
            if (shown != _shown) { ListDisks(); return; }
            // Copies go to the view, so dragging a frame there never changes the frames kept in
            // _found.
            View.ShowFrames([.. found.Frames.Select(f => f.Copy())]);
            _framed = row.Name;
            PickWhenShown(row.Name);
            SaidOnScreen = Said(row.Name, found);
            ListDisks();
            ShowAddBar();
            WorkAhead(row);
        }
    }

    /// <summary>Stops reading the scans left on their own, for a piece on the screen that needs the machine to itself.</summary>
    internal void StopWorkingAhead()
    {
        _ahead?.Cancel();
        _ahead = null;
    }
}
