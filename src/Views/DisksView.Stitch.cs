using System.IO;
using System.Text.Json;
using System.Windows;
using ArchiveTools.Shared.Processing;
using ArchiveTools.Shared.Processing.Imaging;
using DiskScan.Disks;
using DiskScan.Processing;
using Serilog;

namespace DiskScan.Views;

public partial class DisksView
{
    /// <summary>
    /// Shows a part cut out of its scan to retouch. The picture's strokes are painted under it and its
    /// own strokes over them. The cutting runs off the UI thread, and its result is dropped when
    /// something else has been shown meanwhile.
    /// </summary>
    /// <param name="frame">The face bearing the part.</param>
    /// <param name="what">The part's name, for the title and the status.</param>
    /// <param name="name">The name the retouch box loads the part under.</param>
    /// <param name="margin">Inches of background cut around the part when there is no cutter.</param>
    /// <param name="cutter">Where the part is cut from its source; none cuts the part's frame out of its
    /// scan with the margin.</param>
    /// <param name="shown">The showing this belongs to; the result is dropped when another has been shown since.</param>
    /// <param name="still">A further check that the result is still wanted.</param>
    /// <param name="none">The status when the cutter gives nothing.</param>
    /// <param name="labelOf">Shares the part with this entry's label rather than taking the frame's own.</param>
    /// <param name="key">The key the strokes are kept under; the frame's own when none.</param>
    private async Task ShowPartRetouchAsync(FrameRef frame, string what, string name, double margin,
        Func<Part, (CutOut Cut, CutMapping Mapping)?>? cutter, int shown, Func<bool> still,
        string? none = null, DiskEntry? labelOf = null, string? key = null)
    {
        key ??= frame.Key;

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

        // The strokes as they stand are held once for a key that is not held already.
        if (_held?.Key != key)
            _held = (key, _job.Strokes.TryGetValue(key, out var kept) ? kept.ToList() : []);

        // Off whatever was being retouched first.
        _retouch.Unload();
        ClearView();
        ShowRetouchChrome();

        // The part's own strokes, and a copy of them for the worker to paint.
        var strokes = _job.Strokes.TryGetValue(key, out var own) ? own : [];
        // The worker paints this copy rather than the kept list, so strokes added on the UI thread
        // while the cut runs do not change the list being read.
        var now = strokes.ToList();

        // The part, shared with the label's when there is one.
        var part = labelOf == null ? PartOf(frame) : Shared(PartOf(frame), labelOf, false);
        // The strokes laid on the whole picture go under the part's own.
        var onPicture = PictureStrokesOf(frame.Scan);

        // Without a cutter, the part's frame is cut out of its scan with the margin around it.
        cutter ??= new(p =>
        {
            var cut = DiskCutter.Cut(p.Path, p.Glass, p.Area, p.Frame, margin);
            return (cut, CutMapping.Of(p.Path, p.Frame, margin, cut));
        });

        Status = "Cutting out " + what.ToLowerInvariant() + "…";
        try
        {
            var crop = await Task.Run<(CutOut Cut, CutOut Strokes, ColourSnap Colours, CutMapping Mapping)?>(() =>
            {
                // Runs on a worker thread, so the cutter and everything it captures must not touch
                // the UI; a cutter that gives nothing ends the showing with the none status.
                if (cutter(part) is not var (cut, mapping)) return null;

                // The picture's strokes are painted and reduced first, and the part's own strokes
                // go on that reduced cut with its colours, so the part's strokes always sit over
                // the picture's.
                var (underPictures, colours) = DiskStrokes.Reduced(DiskStrokes.Painted(cut, mapping, onPicture,
                    part.Levels, null), null, part.Colours);
                return (
                    Cut: underPictures,
                    Strokes: DiskStrokes.PaintedOn(underPictures, mapping, DiskStrokes.Levelled(now, part.Levels), colours),
                    Colours: colours,
                    Mapping: mapping);
            });
            // Checked before the result is looked at: if another showing began while the cut ran,
            // or the caller no longer wants it, nothing is loaded and the status is left to
            // whoever showed since.
            if (shown != _shown || !still()) return;

            if (crop is not var (cut, on, colours, mapping))
            {
                // Nothing was loaded, so a view held through a tool change is cleared here unless
                // a newer showing owns it.
                LetGoOfHeld(shown);
                Status = none ?? what + " could not be made.";
                return;
            }

            _retouch.Load(key, name, cut, on, mapping, strokes, part.Levels, colours);
            Status = strokes.Count == 0
                ? what + ", cut out of " + frame.Scan + "."
                : $"{what}, cut out of {frame.Scan}, with its {strokes.Count} stroke{(strokes.Count == 1 ? "" : "s")}.";
        }
        catch (Exception exc)
        {
            Log.Error(exc, "Showing {What} to retouch failed", what);
            // The error status is only written while this is still the current showing; an older
            // failure never overwrites a newer status.
            if (shown == _shown) Status = what + " could not be made: " + exc.Message;
        }
    }

    /// <summary>Shows a picture to retouch whole, for as long as painting goes on with no disk shown.</summary>
    private Task ShowPictureRetouchAsync(PictureItem row, int shown) =>
        ShowPictureRetouchAsync(row.Name, PathOf(row), row.Name, shown, () => _painting && _disk == null);

    /// <summary>
    /// The whole of a picture shown to retouch. It is read off its file, joined with a mask that leaves
    /// every pixel in, and its own strokes are painted on.
    /// </summary>
    private async Task ShowPictureRetouchAsync(string name, string path, string what, int shown,
        Func<bool> still)
    {
        // Picture strokes are kept under a prefixed key so they cannot meet a frame's key in the
        // same held slot.
        var key = PictureStrokesKey + name;

        ViewTitle.Text = what + " — retouch";
        View.Framing = false;
        View.Labelling = false;
        View.Outlining = false;
        ViewHint.Visibility = Visibility.Collapsed;
        _cropping = null;
        TurnLeftButton.IsEnabled = TurnRightButton.IsEnabled = false;

        if (_held?.Key != key)
            _held = (key, _job.PictureStrokes.TryGetValue(name, out var kept) ? kept.ToList() : []);

        _retouch.Unload();
        ClearView();
        ShowRetouchChrome();

        var strokes = _job.PictureStrokes.TryGetValue(name, out var own) ? own : [];
        var now = strokes.ToList();

        Status = "Reading " + name + "…";
        try
        {
            var (cut, on) = await Task.Run(() =>
            {
                // Each pixel of the mask is set to 0xff so the whole picture counts as inside; a
                // raster of Width by Height takes Width times Height mask bytes, one per pixel.
                var raster = ScanMemory.Full(path);
                var alpha = new byte[raster.Width * raster.Height];
                Array.Fill(alpha, (byte)0xff);
                var whole = DiskCutter.Join(raster.Pixels, alpha, raster.Width, raster.Height, raster.Dpi);
                // The picture is its own cut, so the identity mapping places strokes at picture
                // pixels with no levels or colours applied.
                return (whole, DiskStrokes.Painted(whole, CutMapping.Itself, now, null, null));
            });
            if (shown != _shown || !still()) return;

            _retouch.Load(key, name, cut, on, CutMapping.Itself, strokes, null, null);
            Status = strokes.Count == 0
                ? what + ": the strokes go on every part cut from it, never into the picture."
                : $"{what}, with its {strokes.Count} stroke{(strokes.Count == 1 ? "" : "s")}: they go on every part cut from it, never into the picture.";
        }
        catch (Exception exc)
        {
            Log.Error(exc, "Showing {Path} to retouch failed", path);
            if (shown == _shown) Status = name + " could not be read: " + exc.Message;
        }
    }

    /// <summary>Clears the view it was holding, unless something has been shown since.</summary>
    private void LetGoOfHeld(int shown)
    {
        // Leaves the view alone when it is not holding or when a later showing has taken it.
        if (!View.Holding || shown != _shown) return;
        View.Show(null, default, 0);
    }

    /// <summary>Loads the job's retouch settings into the chrome where it holds others, and fits the view beside it.</summary>
    private void ShowRetouchChrome()
    {
        if (!ReferenceEquals(RetouchChrome.Settings, _job.Retouch)) RetouchChrome.Load(_job.Retouch);
        // The layout is updated before fitting so the chrome's inset is measured at its new size,
        // and again after so the view takes its new margin at once.
        UpdateLayout();
        FitViewToChrome();
        UpdateLayout();
    }

    /// <summary>Lets the view go of whatever is being retouched, for when what is showing leaves it.</summary>
    private void LeaveRetouch()
    {
        _retouch?.Unload();
        _held = null;
    }

    /// <summary>Fits the view into what the chrome's inset leaves.</summary>
    private void FitViewToChrome()
    {
        var inset = RetouchChrome.Inset;
        if (View.Margin != inset) View.SetIn(inset);
    }

    /// <summary>Clears the view, or holds its picture while a tool changes.</summary>
    private void ClearView()
    {
        // During a tool change the old picture stays up until the new one loads, instead of
        // flashing empty.
        if (_toolChange && View.HasPicture)
        {
            // Repainting for a changed tool: the picture stays held.
            View.Hold();
            return;
        }

        View.Show(null, default, 0);
    }

    /// <summary>Once the showing is done, clears the view it was holding, unless something has been shown since.</summary>
    private async Task LetGoOfHeldAsync(Task showing, int shown)
    {
        // Awaits the showing first, so the held picture is only let go after that showing has had
        // its chance to replace it.
        await showing;
        if (!View.Holding || shown != _shown) return;
        View.Show(null, default, 0);
    }

    /// <summary>The stitch of a disk's label or sleeve, or none.</summary>
    private StitchJoin? JoinOf(DiskEntry entry, bool sleeve = false) =>
        _job.Stitches.TryGetValue(DiskStitch.Key(sleeve, entry), out var stitch) ? stitch : null;

    /// <summary>The stitch of a disk's label or sleeve, made if there is none.</summary>
    private StitchJoin JoinFor(DiskEntry entry, bool sleeve)
    {
        var key = DiskStitch.Key(sleeve, entry);
        // A missing stitch is made and stored under the same key, so later calls find this one
        // instead of making another.
        return _job.Stitches.TryGetValue(key, out var stitch) ? stitch : _job.Stitches[key] = new();
    }

    /// <summary>Drops a stitch's record once it is empty.</summary>
    private void Tidy(DiskEntry entry, bool sleeve)
    {
        var stitch = JoinOf(entry, sleeve);
        // An empty stitch is removed so its key falls back to the default sections.
        if (stitch is { IsEmpty: true }) _job.Stitches.Remove(DiskStitch.Key(sleeve, entry));
    }

    /// <summary>A disk's label or sleeve, named by the disk's title.</summary>
    private static string Whose(DiskRow row, bool sleeve) => row.Title + (sleeve ? "'s sleeve" : "'s label");

    /// <summary>
    /// Sections are copied, so changes to the returned list never reach the stored stitch until it
    /// is written back.
    /// </summary>
    private List<StitchSection> SectionsOf(DiskEntry entry, bool sleeve) =>
        JoinOf(entry, sleeve)?.Sections?.Select(s => s.Copy()).ToList() ?? DefaultSections(entry, sleeve);

    /// <summary>The start a stitch takes until its section list is made: the label's pieces in print
    /// order, or a sleeve's two sides.</summary>
    private List<StitchSection> DefaultSections(DiskEntry entry, bool sleeve)
    {
        if (sleeve)
        {
            // A sleeve with only one side gives no sections.
            if (entry.SleeveFront == null || entry.SleeveBack == null) return [];

            return
            [
                new() { Source = DiskStitch.SleeveFront },
                new() { Source = DiskStitch.SleeveBack },
            ];
        }

        // A front whose kind is one face gives no stitch.
        if (!entry.HasFront || OneFace(FrameOf(entry.Front).Kind)) return [];

        if (!IsWrapped(entry)) return [new() { Source = DiskStitch.Front }];

        return
        [
            new() { Source = DiskStitch.Front },
            new() { Source = DiskStitch.Spine },
            new() { Source = DiskStitch.Back },
        ];
    }

    /// <summary>Whether the label is wrapped over a spine: its front is a label with a spine and a back.</summary>
    private bool IsWrapped(DiskEntry entry) => entry.HasFront
        && FrameOf(entry.Front).Kind == DiskKind.ThreeAndHalf && entry.Spine != null && entry.Back != null;

    /// <summary>Each label piece's place in print order - front, spine and back - by name or by part.</summary>
    private static Dictionary<string, int> LabelRoles(DiskEntry entry)
    {
        var roles = new Dictionary<string, int>(StringComparer.Ordinal);
        if (entry.HasFront) roles[DiskStitch.Front] = 0;
        if (entry.Spine != null) roles[DiskStitch.Spine] = 1;
        if (entry.Back != null) roles[DiskStitch.Back] = 2;

        // A part key maps to the same place as its named piece, so part sources count as front,
        // spine or back too.
        if (entry.Label is { } label) roles[DiskStitch.PartPrefix + label.Key] = 0;
        if (entry.LabelSpine is { } lspine) roles[DiskStitch.PartPrefix + lspine.Key] = 1;
        if (entry.LabelBack is { } lback) roles[DiskStitch.PartPrefix + lback.Key] = 2;

        return roles;
    }

    /// <summary>Whether the label's stitch lacks either the spine or the back.</summary>
    private bool LabelAlone(DiskEntry entry)
    {
        var roles = LabelRoles(entry);
        // Sources with no place take -1 and so count as neither spine nor back.
        var onDisk = SectionsOf(entry, false).Select(s => roles.GetValueOrDefault(s.Source, -1)).ToHashSet();
        return !onDisk.Contains(1) || !onDisk.Contains(2);
    }

    /// <summary>A part as a layer source, cut whole without margin when it is asked for.</summary>
    private Func<LayerSource> PartLayer(Part part, FrameRef frame)
    {
        var onPicture = PictureStrokesOf(frame.Scan);
        var own = OwnStrokesOf(frame);

        return () =>
        {
            // Cut with a margin of zero, so the mapping and the whole-cut shape cover the part
            // exactly.
            var cut = DiskCutter.Cut(part.Path, part.Glass, part.Area, part.Frame, 0);
            return new LayerSource(cut, CutMapping.Of(part.Path, part.Frame, 0, cut),
                LayerShape.Whole(cut.Width, cut.Height), frame.Key, onPicture, own, null);
        };
    }

    private List<SectionMaker> MakersOf(DiskEntry entry, bool sleeve)
    {
        var sections = SectionsOf(entry, sleeve);
        var alone = !sleeve && LabelAlone(entry);

        // A sleeve's two sides are unfolded once, when a section asks for them, as the front, the
        // back and each flap with where it lies; the key reads both sides and the back's flaps.
        Lazy<List<(CutOut Cut, int Left, int Top)>>? unfolded = null;
        // Stays empty when the sleeve is not unfolded; sleeve sections then come back missing,
        // since unfolded is null.
        var sleeveKey = "";
        if (entry.SleeveFront != null && entry.SleeveBack != null &&
            sections.Any(s => s.Source is DiskStitch.SleeveFront or DiskStitch.SleeveBack))
        {
            var front = Unlooked(PartOf(entry.SleeveFront));
            var back = Unlooked(PartOf(entry.SleeveBack));
            var flaps = KeptFlaps(entry.SleeveBack);
            // The key joins both sides and the kept flaps, so any change to one of them makes a
            // new key for the sleeve sections.
            sleeveKey = $"{KeyOf(front)}|{KeyOf(back)}|{KeyOf(flaps)}";
            unfolded = new(() => DiskSleeves.LaidPieces(CutOf(front), CutOf(back),
                flaps ?? FoundFlaps(back, () => DiskCutter.Cut(back.Path, back.Glass, back.Area, back.Frame, 1))));
        }

        return sections.Select(section => MakerOf(entry, section, alone, unfolded, sleeveKey)).ToList();
    }

    /// <summary>A part without its levels and colours.</summary>
    private static Part Unlooked(Part part) => part with { Levels = null, Colours = null };

    private SectionMaker MakerOf(DiskEntry entry, StitchSection section, bool alone,
        Lazy<List<(CutOut Cut, int Left, int Top)>>? unfolded, string sleeveKey)
    {
        switch (section.Source)
        {
            case DiskStitch.Front or DiskStitch.Back:
            {
                var front = section.Source == DiskStitch.Front;
                var what = front ? "Front" : "Back";
                if ((front ? entry.HasFront ? entry.Front : null : entry.Back) is not { } frame)
                    return Missing(section, what);

                var part = Unlooked(PartOf(frame));
                var kept = KeptLabel(frame);
                // The label is placed by its text only when it is the front, the stitch lacks a
                // spine or back, and no label has been kept.
                var byText = front && alone && !kept.Kept;
                var under = PictureStrokesOf(frame.Scan);
                var own = LabelOwnStrokesOf(frame);
                var labelKey = LabelStrokesKey(frame);

                // The key carries the part, the kept label, the text choice and the label's
                // strokes, so a change to any of them gives a different key.
                return new(section, what,
                    $"label|{KeyOf(part)}|{KeyOf(kept)}|{byText}|{DiskStrokes.KeyOf(part.OnLabel)}",
                    () => CutOf(part with { Strokes = [.. part.Strokes, .. own] }),
                    cut => kept.Kept ? kept.Frame : FoundLabel(part, () => cut, byText),
                    () => ScanMemory.Open(part.Path),
                    null, frame, null,
                    () =>
                    {
                        var cut = CutOf(part);
                        return new LayerSource(cut, CutMapping.Of(part.Path, part.Frame, 0, cut),
                            LayerShape.Whole(cut.Width, cut.Height), labelKey, under, own, null);
                    });
            }
            case DiskStitch.Spine:
            {
                if (entry.Spine is not { } frame) return Missing(section, "Top");
                var part = Unlooked(PartOf(frame));
                return Layer(section, "Top", "spine|" + KeyOf(part), () => CutOf(part), PartLayer(part, frame), null);
            }
            case DiskStitch.SleeveFront or DiskStitch.SleeveBack:
            {
                var index = section.Source == DiskStitch.SleeveFront ? 0 : 1;
                var what = index == 0 ? "Sleeve front" : "Sleeve back";
                if (unfolded == null) return Missing(section, what);

                var source = index == 0 ? entry.SleeveFront! : entry.SleeveBack!;
                var sideLayer = PartLayer(Unlooked(PartOf(source)), source);

                // The side's own cut out of the unfolded sleeve, taken when it is asked for.
                CutOut Side() => unfolded.Value[index].Cut;

                var maker = Layer(section, what, $"sleeve|{index}|{sleeveKey}",
                    Side, () => sideLayer(),
                    // Where the side's middle lies on the unfolded sleeve, in millimetres.
                    () => CentreMm(unfolded.Value[index]));
                // Only the back side carries flaps, since the flaps were read off the sleeve back.
                return index == 0 ? maker : maker with { Flaps = () => SleeveFlapsOf(unfolded) };
            }
            default:
            {
                if (section.Source.StartsWith(DiskStitch.PartPrefix, StringComparison.Ordinal))
                {
                    // A part source that does not parse or whose frame can no longer be found is
                    // shown as missing rather than failing the stitch.
                    if (DisksJob.Parse(section.Source[DiskStitch.PartPrefix.Length..]) is not { } frame || !FrameExists(frame))
                        return Missing(section, "—");

                    var part = Unlooked(PartOf(frame));
                    return Layer(section, this.Said(frame), "part|" + KeyOf(part), () => CutOf(part), PartLayer(part, frame), null);
                }

                // Picture sources need a root; with none they fall through to missing.
                if (section.Source.StartsWith(DiskStitch.PicturePrefix, StringComparison.Ordinal) && Root is { } root)
                {
                    var name = section.Source[DiskStitch.PicturePrefix.Length..];
                    var path = RootPictures.Full(root, name);
                    if (!File.Exists(path)) return Missing(section, Path.GetFileName(name));

                    var own = PictureStrokesOf(name);
                    return Layer(section, Path.GetFileName(name),
                        $"picture|{path}|{File.GetLastWriteTimeUtc(path):O}|{DiskStrokes.KeyOf(own)}",
                        () =>
                        {
                            var cut = DiskStitch.Picture(path);
                            // Unpainted when the picture has no strokes, so the cut is used as it
                            // is.
                            return own.Count > 0 ? DiskStrokes.Painted(cut, CutMapping.Itself, own, null, null) : cut;
                        },
                        () =>
                        {
                            var raster = ScanMemory.Full(path);
                            var alpha = new byte[raster.Width * raster.Height];
                            Array.Fill(alpha, (byte)0xff);
                            var cut = DiskCutter.Join(raster.Pixels, alpha, raster.Width, raster.Height, raster.Dpi);
                            return new LayerSource(cut, CutMapping.Itself, LayerShape.Whole(cut.Width, cut.Height),
                                name, [], own, null);
                        },
                        null);
                }

                return Missing(section, section.Source);
            }
        }
    }

    /// <summary>Whether a frame the stitch names can still be found.</summary>
    private bool FrameExists(FrameRef frame)
    {
        // Any exception from looking up the frame counts as the frame being gone.
        try
        {
            FrameOf(frame);
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }
}
