/*
 * Manages the sections of a disk side's stitch: storing which sections a side uses, showing one
 * section's piece with its crop or label frame, and taking frames drawn by hand back into the
 * section or the job's labels. ShowSectionAsync sets _cropping, and CropChanged and TurnCrop do
 * nothing until it is set. The rest builds a side's stitch. PiecesMaker gathers the made cuts,
 * lays them out with AutoLayout or the join's saved pieces, and reduces each to its look with
 * LooksMade. StitchedLooked then passes that layout to JoinedLooked, which returns the joined
 * picture and its palette.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Controls;
using ArchiveTools.Shared.Processing;
using DiskScan.Disks;

namespace DiskScan.Views;

public partial class DisksView : UserControl
{
    /// <summary>
    /// Stores a side's sections on its join and, when show is true, shows the side again if that
    /// side is the one on screen.
    /// </summary>
    void SetSections(DiskEntry entry, bool sleeve, List<StitchSection> sections, bool show = true)
    {
        var defaults = DefaultSections(entry, sleeve);
        var join = JoinFor(entry, sleeve);
        // Sections that match the defaults are stored as null: same count, same sources in the
        // same order, no crop and level 0. For example, defaults [front, back] and sections
        // [front, back] with no crops give null.
        join.Sections = sections.Count == defaults.Count
            && sections.Zip(defaults).All(p => p.First.Source == p.Second.Source && p.First.Crop is null && p.First.Level == 0)
            ? null : sections;

        Tidy(entry, sleeve);

        // A picked section on this side whose index is now past the end is cleared; for example,
        // index 2 once the side has only two sections.
        if (_section is (bool onSleeve, var at) && onSleeve == sleeve && at >= sections.Count)
        {
            _section = null;
        }

        var side = sleeve ? DiskSide.Sleeve : DiskSide.Label;
        // Because && binds tighter than ||, the side is shown again when the picked section is on
        // this side, or when nothing is picked and this side is the one shown.
        if (show && (_section is (var picked, _) && picked == sleeve || _section is null && _side == side))
        {
            ShowSideAsync(false);
        }
    }

    /// <summary>
    /// The shown argument is a token. After the background work, a mismatch with _shown means a
    /// later show has started, so this result is dropped.
    /// </summary>
    async Task ShowSectionAsync(DiskRow row, (bool Sleeve, int Index) at, int shown)
    {
        var makers = MakersOf(row.Entry, at.Sleeve);
        // The index can outrun the makers once sections have been removed, so the selection is
        // cleared instead.
        if (at.Index >= makers.Count)
        {
            _section = null;
            return;
        }
        var maker = makers[at.Index];
        var what = $"{row.Title}, {(at.Sleeve ? "sleeve" : "label")} piece {at.Index + 1}: {maker.Name}";
        var stitched = IsStitched(row.Entry, at.Sleeve);

        ViewTitle.Text = what;
        Status = "Making " + what + "…";
        // The piece and its frame are made off the UI thread. With no piece, the frame is null
        // too.
        var (full, frame) = await Task.Run(() =>
        {
            var piece = maker.Plain();
            return piece is null ? ((CutOut?)null, null) : (piece, maker.FrameOn(piece));
        });
        if (shown != _shown)
        {
            return;
        }
        if (full is null)
        {
            // The message depends on whether this maker is for a label or for a plain crop.
            Status = maker.Label is null ? what + ": there is nothing to show." : what + ": no label on it.";
            return;
        }
        var mm = Show(full);
        // A stitched side shows the cropped piece only. It returns before _cropping is set, so
        // frame edits are ignored.
        if (stitched)
        {
            Status = what + ", as it is cropped. The pieces are stitched: "
                + "Undo (Ctrl+Z) on " + (at.Sleeve ? "the sleeve" : "the label") + " takes the stitch off.";
            return;
        }

        View.Framing = true;
        View.Labelling = true;
        View.LabelName = maker.Label is null ? "Crop" : "Label";
        View.ShowFrames(frame is null ? [] : [ToView(frame, mm)]);
        if (frame is not null)
        {
            View.Take(0);
            // QuartersOf gives 0 to 3 clockwise turns, so the view matches the frame's angle.
            for (var quarter = QuartersOf(frame.Angle); quarter > 0; quarter--)
            {
                View.TurnView(true);
            }
        }
        // The section's source is kept so CropChanged can check that the same section is still at
        // this index.
        _cropping = new Cropping(row, at.Sleeve, at.Index, maker.Section.Source, mm, maker.Label);
        TurnLeftButton.IsEnabled = TurnRightButton.IsEnabled = true;
        Status = frame is null
            ? what + ": no label found. Draw its frame with Frame (Shift+C)."
            : what + ", with its " + (maker.Label is null ? "crop" : "label's") + " frame. What lies outside it is not used.";
    }

    /// <summary>
    /// Maps an angle to clockwise quarter turns in 0 to 3. For -90, -(-90)/90 = 1 gives 1. For 90,
    /// -1 % 4 = -1, then (-1 + 4) % 4 = 3.
    /// </summary>
    static int QuartersOf(double angle) => ((int)Math.Round(-angle / 90) % 4 + 4) % 4;

    /// <summary>
    /// Only the first frame from the view is used. No frames means the crop or label frame is
    /// removed.
    /// </summary>
    void CropChanged(IReadOnlyList<DiskFrame> frames)
    {
        var cropping = _cropping;
        if (cropping is null)
        {
            return;
        }

        DiskFrame? frame = null;
        if (frames.Count > 0)
        {
            // The view puts the picture's centre at half its width and height (see the
            // whole-picture frame below), so the frame is stored relative to the centre. Its turns
            // are reset.
            frame = Shifted(frames[0], -cropping.Mm.Width / 2, -cropping.Mm.Height / 2);
            frame.Turns = 0;
        }
        // For a label piece the frame goes into the job's labels under the label's key, and null
        // means no label. The section is not changed.
        if (cropping.Label is { } label)
        {
            _job.Labels[label.Key] = frame;
            Status = frame is null
                ? "The label's frame removed: the piece has no label."
                : "The label's frame set by hand.";
            return;
        }
        var sections = SectionsOf(cropping.Row.Entry, cropping.Sleeve);
        // If the sections changed after the piece was shown, the edit is dropped so that it cannot
        // land on another section.
        if (cropping.Index >= sections.Count || sections[cropping.Index].Source != cropping.Source)
        {
            return;
        }
        // A frame covering the whole picture is stored as no crop, so SetSections can still find
        // the sections equal to the defaults.
        if (frame is not null && DiskStitch.IsWhole(frame, cropping.Mm.Width, cropping.Mm.Height))
        {
            frame = null;
        }
        sections[cropping.Index].Crop = frame;
        SetSections(cropping.Row.Entry, cropping.Sleeve, sections, false);
        // With every frame removed, a frame over the whole picture is drawn again, which matches
        // the stored null crop.
        if (frames.Count == 0)
        {
            View.ShowFrames([new DiskFrame { X = cropping.Mm.Width / 2, Y = cropping.Mm.Height / 2, Width = cropping.Mm.Width, Height = cropping.Mm.Height }]);
        }
        Status = frame is null
            ? "The crop frame is the whole picture."
            : "The piece cropped to its frame.";
    }

    /// <summary>
    /// Turns the drawn frame a quarter and turns the view the same way, then stores the result
    /// through CropChanged as if the frame had been edited.
    /// </summary>
    void TurnCrop(bool clockwise)
    {
        if (_cropping is null)
        {
            return;
        }
        if (View.Frame(0) is not { } frame)
        {
            Status = "Draw the frame with Frame (Shift+C) first.";
            return;
        }
        frame.Quarter(clockwise);
        View.ShowFrames([frame]);
        View.Take(0);
        View.TurnView(clockwise);
        CropChanged([frame]);
        Status = "The piece turned " + (clockwise ? "right" : "left") + ".";
    }

    /// <summary>The look of each source: its piece's own levels and colours, the shared ones where it has none.</summary>
    Func<string, Look> LooksOf(Look shared, IEnumerable<StitchPiece> pieces, bool levelled = true, bool coloured = true)
    {
        var own = new Dictionary<string, Look>();
        foreach (var piece in pieces)
        {
            // TryAdd keeps the first piece's look for each source.
            own.TryAdd(piece.Source, new Look(piece.Levels, Resolved(piece.Colours)));
        }
        return source =>
        {
            // Flap sources take the sleeve back's look.
            var face = source.StartsWith(DiskStitch.FlapPrefix, StringComparison.Ordinal) ? DiskStitch.SleeveBack : source;
            // Each part falls back separately: a piece with its own colours but no levels gets the
            // shared levels.
            var mine = own.TryGetValue(face, out var kept) ? new Look(kept.Levels ?? shared.Levels, kept.Colours ?? shared.Colours) : shared;
            // With levelled or coloured false, that part is left out even when the piece or shared
            // look has it.
            return new Look(levelled ? mine.Levels : null, coloured ? mine.Colours : null);
        };
    }

    /// <summary>Each piece's looked cut and colours: from its layer where that matches the piece's size, else made from the cut itself.</summary>
    static Dictionary<string, (CutOut Cut, ColourSnap? Colours)> LooksMade(
        IEnumerable<(CutOut Cut, StitchPiece Piece)> pieces,
        Func<string, Look> lookOf,
        Func<string, Func<LayerSource>?> layerOf)
    {
        var made = new Dictionary<string, (CutOut, ColourSnap?)>();
        foreach (var (cut, piece) in pieces)
        {
            var look = lookOf(piece.Source);
            // Sources without a look get no entry and are joined plain. Repeated sources keep the
            // first result.
            if (look.IsNone || made.ContainsKey(piece.Source))
            {
                continue;
            }
            if (layerOf(piece.Source)?.Invoke() is { } layer)
            {
                var (_, reduced, colours) = LayerShown(layer, look);
                // The layer is used only when its reduced size equals the cut exactly. Otherwise
                // the cut itself is reduced.
                if (reduced.Width == cut.Width && reduced.Height == cut.Height)
                {
                    made[piece.Source] = (reduced, colours);
                    continue;
                }
            }
            made[piece.Source] = Looked(cut, look);
        }
        return made;
    }

    /// <summary>
    /// Stitches pieces that carry their chosen colours: each piece with a look
    /// is joined as its looked cut, and the palette is joined from the pieces'
    /// colours.
    /// </summary>
    static (CutOut Joined, ColourSnap? Palette) JoinedLooked(
        IReadOnlyList<(CutOut Cut, StitchPiece Piece)> pieces,
        StitchMode mode,
        IReadOnlyDictionary<string, (CutOut Cut, ColourSnap? Colours)> looks)
    {
        // When no piece has a look, it is a plain join with no palette.
        if (!pieces.Any(p => looks.ContainsKey(p.Piece.Source)))
        {
            return (DiskStitch.Join(pieces, mode).Join, null);
        }
        // Matched as the view stitches them; the looked pieces are then laid
        // where that match put them.
        var source = pieces;
        if (mode == StitchMode.Matched)
        {
            // The places from the plain match line up with pieces by index and are written onto
            // copies, so the saved pieces are not moved.
            var places = DiskStitch.Join(pieces, mode).Placed;
            var matched = new List<(CutOut Cut, StitchPiece Piece)>();
            matched.AddRange(pieces.Select((p, i) =>
            {
                var piece = p.Piece.Copy();
                (piece.X, piece.Y, piece.Angle) = places[i];
                return (p.Cut, piece);
            }));
            source = matched;
        }
        var laid = source.Select(p => (
            Cut: looks.TryGetValue(p.Piece.Source, out var look) ? look.Cut : p.Cut,
            p.Piece)).ToList();
        // Pieces without a look add null to the palette join.
        var palette = ColourSnap.Joined(source.Select(p => looks.TryGetValue(p.Piece.Source, out var look) ? look.Colours : null));
        // Layered joins as Overlap. Every other mode joins as Abut, because the pieces already
        // carry their places, including the Matched ones.
        return (DiskStitch.Join(laid, mode == StitchMode.Layered ? StitchMode.Overlap : StitchMode.Abut).Join, palette);
    }

    /// <summary>A piece reduced to its look's levels and colours, or as it is when it has none.</summary>
    static (CutOut Cut, ColourSnap? Colours) Looked(CutOut piece, Look look) =>
        look.IsNone ? (piece, null) : DiskStrokes.Reduced(piece, look.Levels, look.Colours);

    /// <summary>A side's pieces as the stitch lays them out.</summary>
    Func<StitchLayout?> PiecesMaker(DiskEntry entry, bool sleeve, bool levelled = true, bool coloured = true)
    {
        // The setup runs once. The returned function makes the cuts anew each time it is called,
        // and returns null when none are made.
        var makers = MakersOf(entry, sleeve);

        // Works on copies of the join's saved pieces. The list is empty when there is no join.
        var laid = JoinOf(entry, sleeve)?.Pieces.Select(p => p.Copy()).ToList() ?? [];
        var lookOf = LooksOf(new Look(SharedLevels(entry, sleeve), Resolved(SharedColours(entry, sleeve))), laid, levelled, coloured);
        // Label roles are used only for the label. The sleeve gets no roles.
        var roles = sleeve ? new Dictionary<string, int>() : LabelRoles(entry);
        var layers = new Dictionary<string, Func<LayerSource>>();
        foreach (var maker in makers)
        {
            if (maker.Layer is { } layer)
            {
                // The first layer for each source is kept.
                layers.TryAdd(maker.Section.Source, layer);
            }
        }
        return () =>
        {
            var made = new List<(SectionMaker Maker, CutOut Cut)>();
            foreach (var maker in makers)
            {
                if (maker.Plain() is { } cut)
                {
                    made.Add((maker, cut));
                }
            }
            if (made.Count == 0)
            {
                return null;
            }

            var auto = AutoLayout(made, sleeve, roles);

            // With no saved layout, the automatic layout serves as both the automatic and the
            // displayed pieces.
            if (laid.Count == 0)
            {
                return new StitchLayout(auto, auto, layers, LooksMade(auto, lookOf, source => layers.GetValueOrDefault(source)), lookOf);
            }
            // Every laid-out piece that was made, with its cut as the automatic layout cut it (the
            // back turned, the flaps folded out).
            var all = new List<(CutOut Cut, StitchPiece Piece)>();
            foreach (var piece in laid)
            {
                var found = auto.FirstOrDefault(a => a.Piece.Source == piece.Source);
                // A saved piece whose section made no cut is left out.
                if (found.Cut is not null)
                {
                    all.Add((found.Cut, piece));
                }
            }
            // The Auto pieces that pair with a laid-out piece are not kept: the
            // laid-out piece is used instead.
            var ditched = laid.Select(p => p.Source).ToHashSet();
            // The saved pieces come first, then the automatic pieces for sources with no saved
            // piece.
            List<(CutOut Cut, StitchPiece Piece)> displayed = [.. all, .. auto.Where(a => !ditched.Contains(a.Piece.Source))];
            return new StitchLayout(auto, displayed, layers, LooksMade(displayed, lookOf, source => layers.GetValueOrDefault(source)), lookOf);
        };
    }

    /// <summary>The pieces as laid out without a join: the label's faces or the sleeve's with its flaps, and the rest below them.</summary>
    static List<(CutOut Cut, StitchPiece Piece)> AutoLayout(List<(SectionMaker Maker, CutOut Cut)> made, bool sleeve, IReadOnlyDictionary<string, int> roles, Dictionary<string, int>? turned = null)
    {
        var auto = new List<(CutOut Cut, StitchPiece Piece)>();

        if (!sleeve)
        {
            // Wrapping needs the face, spine and back, each within 1% of the face's resolution.
            // Otherwise only the face is laid out.
            if (One(0) is (var face, var faceCut) && One(1) is (var angled, var angledCut) && One(2) is (var upside, var upsideCut) && SameResolution(faceCut, angledCut, upsideCut))
            {
                var pieces = DiskLabels.WrappedPieces(faceCut, angledCut, upsideCut);
                // The sources are matched to WrappedPieces' results by position in the order back,
                // spine, face. When turned is given, the back is recorded with 2.
                string[] sources = [upside, angled, face];
                auto.AddRange(pieces.Select((p, k) => (p.cut, DiskStitch.Laid(sources[k], p.cut, p.offset, p.top))));
                turned?.TryAdd(upside, 2);
            }
            else if (One(0) is (var alone, var cut))
            {
                auto.Add((cut, DiskStitch.Laid(alone, cut, 0, 0)));
            }
        }
        else
        {
            // Only the sleeve's front and back with an At position are laid out. Their crop frame
            // adds its X and Y to that position and gives the angle.
            foreach (var (maker, cut) in made.Where(m => m.Maker.Section.Source is DiskStitch.SleeveFront or DiskStitch.SleeveBack && m.Maker.At is not null))
            {
                var (x, y) = maker.At!();
                var frame = maker.Section.Crop;
                var source = maker.Section.Source;
                var (px, py, angle) = (x + (frame?.X ?? 0), y + (frame?.Y ?? 0), frame?.Angle ?? 0);
                auto.Add((cut, new StitchPiece { Source = source, X = px, Y = py, Angle = angle, JoinedX = px, JoinedY = py, JoinedAngle = angle }));
                foreach (var (flap, flapCut, fx, fy) in maker.Flaps?.Invoke() ?? [])
                {
                    // Each flap is placed at its own returned position, with no angle.
                    auto.Add((flapCut, new StitchPiece { Source = flap, X = fx, Y = fy, JoinedX = fx, JoinedY = fy }));
                }
            }
        }

        // The rest go below all of them, along the middle.
        double left = 0, bottom = 0;
        if (auto.Count > 0)
        {
            // Sizes are turned from pixels to millimetres. For example, 600 px at 300 dpi gives
            // 600 × 25.4 / 300 = 50.8 mm.
            var corners = auto.SelectMany(a => new DiskFrame
            {
                X = a.Piece.X,
                Y = a.Piece.Y,
                Width = a.Cut.Width * 25.4 / a.Cut.Dpi,
                Height = a.Cut.Height * 25.4 / a.Cut.Dpi,
                Angle = a.Piece.Angle,
            }.FourCorners()).ToList();
            // left is the middle of the corners' horizontal span, and bottom is their greatest Y.
            left = (corners.Min(c => c.X) + corners.Max(c => c.X)) / 2;
            bottom = corners.Max(c => c.Y);
        }
        // Pieces laid out above are passed over; the rest stack downwards, each centred at half
        // its height.
        foreach (var (maker, cut) in made.Where(m => !auto.Any(a => a.Piece.Source == m.Maker.Section.Source)).ToList())
        {
            // Each remaining piece is centred half its height below the current bottom. For
            // example, with bottom 100 and heights 20 and 30, the centres are 110 and 140 and the
            // bottom ends at 150.
            var height = cut.Height * 25.4 / cut.Dpi;
            var y = bottom + height / 2;
            // The section's Level is used as the piece's angle.
            var angle = maker.Section.Level;
            auto.Add((cut, new StitchPiece { Source = maker.Section.Source, X = left, Y = y, Angle = angle, JoinedX = left, JoinedY = y, JoinedAngle = angle }));
            bottom += height;
        }
        return auto;

        // The piece made for a label role, 0 the face, 1 the spine and 2 the back, if one was made.
        (string Source, CutOut Cut)? One(int role) =>
            made.FirstOrDefault(m => roles.GetValueOrDefault(m.Maker.Section.Source, -1) == role) is { Maker: not null } m
                ? (m.Maker.Section.Source, m.Cut) : null;
    }

    /// <summary>
    /// Every resolution must be within 1% of the first. With 300 dpi first, 303 passes and 304
    /// fails.
    /// </summary>
    static bool SameResolution(params CutOut[] pieces) => pieces.All(p => Math.Abs(p.Dpi - pieces[0].Dpi) <= pieces[0].Dpi / 100);

    /// <summary>The joined look of a side's stitch when it is laid out from its sections, or null if it is not.</summary>
    Func<(CutOut, ColourSnap?)?>? StitchedLooked(DiskEntry entry, bool sleeve, bool levelled = true, bool coloured = true)
    {
        var join = JoinOf(entry, sleeve);
        // A join with neither a mode nor sections is not laid out from its sections.
        if (join is null || (join.Mode is null && join.Sections is null))
        {
            return null;
        }

        var make = PiecesMaker(entry, sleeve, levelled, coloured);
        var mode = join.Mode;
        return () =>
        {
            var laid = make();
            // Without a mode, the automatic layout is joined as Layered. With a mode, the
            // displayed pieces are joined in that mode.
            List<(CutOut Cut, StitchPiece Piece)>? chosen = laid is null ? null : mode is null ? laid.Auto : laid.Pieces;
            // No made pieces, or an empty layout, give null.
            return chosen?.Count > 0 ? JoinedLooked(chosen, mode ?? StitchMode.Layered, laid!.Looks) : null;
        };
    }

    /// <summary>The key a side's stitched strokes are kept under.</summary>
    static string StitchStrokesKey(DiskEntry entry, bool sleeve) => StitchStrokes + DiskStitch.Key(sleeve, entry);

    /// <summary>A side's stitched strokes, with those just held standing in for the stored.</summary>
    IReadOnlyList<RetouchStroke> StrokesOfStitch(DiskEntry entry, bool sleeve) =>
        DiskExport.CurrentStrokes(StitchStrokesKey(entry, sleeve), JoinOf(entry, sleeve)?.Strokes.ToList() ?? [], _held, _writing);
}
