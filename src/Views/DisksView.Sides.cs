/*
 * Decides which side of a chosen disk to show, cuts that side out of its scan off the UI thread,
 * and overlays either a label's frame or the outlines of a sleeve's flaps. ShowChosen settles the
 * row and the side, falling back through a fixed order when the current side is absent, then hands
 * over to ShowSideAsync. ShowSideAsync routes by painting mode and by side to section, stitch,
 * found-label, sleeve or plain handling. These share _disk, _side, _section and the _shown
 * counter; every path captures _shown before its awaits and drops its result if another show has
 * started since. Found labels and flaps go through DiskFound.Kept under the part's key and a
 * string from PartOn, with a factory that finds them when nothing is kept.
 */
using System.Windows;
using System.Windows.Controls;
using ArchiveTools.Shared.Processing;
using ArchiveTools.Shared.Scanning;
using DiskScan.Disks;
using DiskScan.Processing;
using Serilog;

namespace DiskScan.Views;

public partial class DisksView : UserControl
{
    private void ShowChosen(DiskRow row)
    {
        // A stitched entry opens its stitch at once and leaves _disk and _side as they were.
        if (row.Entry.Stitch is not null)
        {
            MarkShown(row, DiskSide.Front);
            OpenStitchAsync(row);
            return;
        }

        // Moving to another entry drops the chosen section, so a section picked on one entry is
        // not carried to the next; choosing the same entry again keeps it.
        if (_disk?.Entry != row.Entry)
            _section = null;

        _disk = row;
        // When the current side is absent, the first present side in this order is taken. For
        // example, an entry with only a Back frame fails Front and the three own-label sides, so
        // Back is chosen. The cast to nullable makes FirstOrDefault give null rather than Front
        // when nothing matches.
        if (!Has(row.Entry, _side))
        {
            var first = new[]
            {
                DiskSide.Front, DiskSide.LabelOwn, DiskSide.LabelSpineOwn, DiskSide.LabelBackOwn, DiskSide.Back,
                DiskSide.Spine, DiskSide.SleeveFront, DiskSide.SleeveBack
            }.Cast<DiskSide?>().FirstOrDefault(side => Has(row.Entry, side!.Value));
            if (first is null)
            {
                // Raising _shown makes any side still loading find itself stale and discard its
                // result.
                _shown++;
                MarkShown(null, DiskSide.Front);
                ClearView();
                View.Show(null, default, 0);
                ViewTitle.Text = row.Title;
                Status = "Nothing in " + row.Title + " yet.";
                return;
            }

            _side = first.Value;
        }

        MarkShown(row, _side);
        _ = ShowSideAsync();
    }

    /// <summary>
    /// Spine counts only when there is no front or the front is ThreeAndHalf. Label counts when the
    /// join is stitching or the front is not a one-face kind. Front and any side not listed fall to
    /// the default arm.
    /// </summary>
    private bool Has(DiskEntry entry, DiskSide side) => side switch
    {
        DiskSide.Back => entry.Back is not null,
        DiskSide.Spine => entry.Spine is not null &&
                          (!entry.HasFront || FrameOf(entry.Front).Kind == DiskKind.ThreeAndHalf),
        DiskSide.Label => Stitching(JoinOf(entry)) || entry.HasFront && !OneFace(FrameOf(entry.Front).Kind),
        DiskSide.SleeveFront => entry.SleeveFront is not null,
        DiskSide.SleeveBack => entry.SleeveBack is not null,
        DiskSide.Sleeve => entry.SleeveFront is not null && entry.SleeveBack is not null,
        DiskSide.LabelOwn => entry.Label is not null,
        DiskSide.LabelSpineOwn => entry.LabelSpine is not null,
        DiskSide.LabelBackOwn => entry.LabelBack is not null,
        DiskSide.LabelFound => entry.HasFront && !OneFace(FrameOf(entry.Front).Kind),
        DiskSide.LabelBackFound => entry.Back is not null,
        _ => entry.HasFront
    };

    private Part PartOf(FrameRef frame)
    {
        var part = FrameOf(frame);
        var (glass, area) = GlassOf(frame.Scan, part);
        var picture = RootPictures.Full(Root, frame.Scan);
        // The frame is copied so that setting ByHand and Holds leaves the frame FrameOf returned
        // untouched.
        var copy = part.Copy();
        copy.ByHand = SetByHand(frame.Scan, part);
        if (copy.ByHand)
            copy.Holds = FoundIn(frame.Scan, copy);
        // When the frame is shared on a sheet, the part is wrapped by Shared and the plain part is
        // not returned.
        var under = new Part(picture, glass, area, copy, StrokesOf(frame),
            _job.Levels.GetValueOrDefault(frame.Key), frame, _job, ColoursOf(frame), LabelStrokesOf(frame));
        if (SharedBy(frame) is var (sheet, first))
            return Shared(under, sheet, first);
        return under;
    }

    private bool SetByHand(string scan, DiskFrame frame)
    {
        // A frame counts as set by hand only when the job has marked frames for the scan, a found
        // list exists for it, and no found frame matches it corner for corner. With no found list
        // for the scan it is not hand-set.
        var marked = _job.Scans.GetValueOrDefault(scan)?.Frames is not null;
        var found = marked ? _found.GetValueOrDefault(scan) : null;
        return marked && found is not null && !found.Any(f => SameFrame(f, frame));
    }

    // The part a hand-set one wears, the one it would be told by, if it is one of
    // those found around it. Otherwise there is nothing to say.
    private DiskFrame? FoundIn(string scan, DiskFrame frame)
    {
        // Kinds with none found, and scans with nothing found, give no counterpart. Otherwise the
        // found frame of the same kind and sheet whose mapping lies nearest this one is returned,
        // copied so it can be changed freely.
        if (!_found.TryGetValue(scan, out var found))
            return null;

        // Squared distance is enough for ordering, so no root is taken. A frame at (10,10) with
        // found frames at (13,14) and (10,16) scores 25 and 36, so the first wins. With no found
        // frame of that kind, MinBy gives null and so does the result.
        return found.Where(f => f.Kind == frame.Kind)
            .MinBy(f => Math.Pow(f.X - frame.X, 2) + Math.Pow(f.Y - frame.Y, 2))?.Copy();
    }

    /// <summary>
    /// Corners are paired in the order FourCorners yields them, and all four must lie within 0.01
    /// in both X and Y.
    /// </summary>
    internal static bool SameFrame(DiskFrame a, DiskFrame b) => a.FourCorners().Zip(b.FourCorners(), (p, q) =>
        Math.Abs(p.X - q.X) < 0.01 && Math.Abs(p.Y - q.Y) < 0.01).All(same => same);

    /// <summary>
    /// Builds the string handed to DiskFound with the part's key, from its path, glass, area, frame
    /// and the given version.
    /// </summary>
    private static string PartOn(Part part, int version) =>
        DiskFound.PartOn(part.Path, part.Glass, part.Area, part.Frame, version);

    // The label's frame on a part, found once and kept with the job under the
    // part's own key.
    private static DiskFrame? FoundLabel(Part part, Func<CutOut> plain, bool byText = false)
    {
        // Has no value when the part has no At.
        var at = part.At?.Key;
        var kept = DiskFound.Kept(part.Job, found => found.Labels, at, PartOn(part, DiskLabels.FindVersion),
            () => new FoundLabel { Frame = DiskLabels.Find(plain()) });
        // With no frame found, or when the text's turn is not wanted, the frame is returned as
        // kept, unturned.
        if (kept.Frame is null || !byText)
            return kept.Frame;

        // The turn of the text on the label, kept with its frame so it need not be
        // found again. It is read off the label as found, not off one framed by hand.
        var turned = kept.TextTurns;
        if (turned is null)
        {
            var label = LabelOf(part, (false, null), false);
            // A label that cannot be cut out, or text whose upright turn cannot be told, counts as
            // zero turns.
            turned = label is null ? 0 : DiskText.Upright(label) ?? 0;
            // A copy of the frame is stored together with the turn count, so later calls read the
            // turn and do not read the label again.
            DiskFound.Keep(part.Job, found => found.Labels, at, PartOn(part, DiskLabels.FindVersion), new FoundLabel
            {
                Frame = kept.Frame.Copy(), TextTurns = turned
            });
        }

        // Each turn is one quarter turn, so a count of 3 calls Quarter(true) three times; zero
        // leaves the frame as it is.
        for (var i = turned.Value; i > 0; i--)
            kept.Frame.Quarter(true);
        return kept.Frame;
    }

    // The outlines of the flaps found around a sleeve's back, a part apiece. Found
    // on whole pieces, and so worth keeping once a copy has calculated them.
    private static List<List<MmPoint>> FoundFlaps(Part part, Func<CutOut> plain) =>
        DiskFound.Kept(part.Job, found => found.Flaps, part.At?.Key, PartOn(part, DiskSleeves.FlapsVersion),
                      () => DiskSleeves.FindFlaps(plain())) ?? [];

    // Whether a label frame was set by hand for a frame, and a copy of it
    private (bool Kept, DiskFrame? Frame) KeptLabel(FrameRef frame) =>
        _job.Labels.TryGetValue(frame.Key, out var kept) ? (true, kept?.Copy()) : (false, null);

    /// <summary>
    /// Label and LabelOwn both read "label". Front and any unlisted side read "front".
    /// </summary>
    private static string Named(DiskSide side) => side switch
    {
        DiskSide.Back => "back", DiskSide.Spine => "spine", DiskSide.Label => "label",
        DiskSide.SleeveFront => "sleeve front", DiskSide.SleeveBack => "sleeve back", DiskSide.Sleeve => "sleeve",
        DiskSide.LabelOwn => "label",
        DiskSide.LabelSpineOwn => "label spine",
        DiskSide.LabelBackOwn => "label back",
        DiskSide.LabelBackFound => "label back",
        DiskSide.LabelFound => "label front",
        _ => "front"
    };

    /// <summary>
    /// LabelBackFound reads the Back frame. Label, LabelFound and Front fall to the front. The
    /// null-forgiving operators rely on the side's frame being set, as Has checks.
    /// </summary>
    private FrameRef FrameOfSide(DiskEntry entry, DiskSide side) => side switch
    {
        DiskSide.Back => entry.Back!,
        DiskSide.Spine => entry.Spine!,
        DiskSide.SleeveFront => entry.SleeveFront!,
        DiskSide.SleeveBack => entry.SleeveBack!,
        DiskSide.LabelOwn => entry.Label!,
        DiskSide.LabelSpineOwn => entry.LabelSpine!,
        DiskSide.LabelBackOwn => entry.LabelBack!,
        DiskSide.LabelBackFound => entry.Back!,
        _ => entry.Front
    };

    private async Task ShowSideAsync(bool keep = false)
    {
        if (_disk is not { } row)
            return;

        _free = null;
        _stitched = null;
        ShowStrip();
        var shown = ++_shown;
        var side = _side;
        ShowLevels();
        // While painting, a chosen section takes precedence over the side. A stitched label or
        // sleeve is routed apart from an unstitched one.
        if (_painting)
        {
            if (_section is { } painted)
                await ShowSectionRetouchAsync(row, painted, shown);
            else if (side is DiskSide.LabelFound or DiskSide.LabelBackFound)
                await ShowFoundLabelRetouchAsync(row, shown);
            else if (side is DiskSide.Label or DiskSide.Sleeve && IsStitched(row.Entry, side == DiskSide.Sleeve))
                await ShowStitchedRetouchAsync(row, side == DiskSide.Sleeve, shown);
            else if (side is DiskSide.Label or DiskSide.Sleeve)
                await ShowUnstitchedRetouchAsync(row, side == DiskSide.Sleeve, shown);
            else
                await ShowRetouchAsync(row, shown);
            return;
        }

        LeaveRetouch();
        var what = row.Title + ", " + Named(side);
        ViewTitle.Text = what;
        View.Framing = false;
        View.Labelling = false;
        View.Outlining = false;
        ViewHint.Visibility = Visibility.Collapsed;
        // With keep set, the previous picture stays up until the new cut replaces it.
        if (!keep)
            ClearView();
        ShowTurnBar();
        _labelled = null;
        _flapped = null;
        _sideCut = null;
        _cropping = null;
        View.LabelName = "Label";
        // Turning is only allowed on plain sides, and only when no section is chosen.
        TurnLeftButton.IsEnabled = TurnRightButton.IsEnabled =
            _section is null &&
            side is not (DiskSide.Label or DiskSide.Sleeve or DiskSide.LabelFound or DiskSide.LabelBackFound);
        try
        {
            if (_section is { } section)
            {
                await ShowSectionAsync(row, section, shown);
                return;
            }
            if (side is DiskSide.Label or DiskSide.Sleeve)
            {
                await ShowStitchAsync(row, side == DiskSide.Sleeve, what, shown);
                return;
            }
            // The label a front or a back was found to wear.
            if (side is DiskSide.LabelFound or DiskSide.LabelBackFound)
            {
                await ShowFoundLabelAsync(row, side, what, shown);
                return;
            }
            // Either side of a sleeve, or a front framed as a sleeve's back.
            if (side is DiskSide.SleeveFront or DiskSide.SleeveBack ||
                (side == DiskSide.Front && FrameOf(row.Entry.Front).Kind == DiskKind.SleeveBack))
            {
                await ShowSleeveSideAsync(row, side, what, shown);
                return;
            }

            var frame = FrameOfSide(row.Entry, side);
            var part = PartOf(frame);
            var kept = KeptLabel(frame);
            var spine = side == DiskSide.Spine;
            // Face kinds other than Tape, label kinds, a one-face front and the own-label sides
            // all stop after the cut, with no label looked for.
            var face = DiskSizes.IsFace(part.Frame.Kind) && part.Frame.Kind != DiskKind.Tape ||
                       DiskSizes.IsLabel(part.Frame.Kind) ||
                       side == DiskSide.Front && OneFace(part.Frame.Kind) ||
                       side is DiskSide.LabelOwn or DiskSide.LabelSpineOwn or DiskSide.LabelBackOwn;
            Status = "Cutting out " + what.ToLowerInvariant() + "…";
            // The text's turn is wanted only for a front that is not a face, has no label framed
            // by hand, and for which LabelAlone holds.
            var byText = side == DiskSide.Front && !face && !kept.Kept && LabelAlone(row.Entry);
            ScanMemory.OnScreen = part.Path;
            // The cut runs off the UI thread, so staleness is checked again once it returns.
            var cut = await Task.Run(() => CutOf(part));
            if (shown != _shown)
                return;

            var mm = Show(cut);
            _sideCut = cut;
            View.PieceTurn = DiskView.Square(-part.Frame.Angle);
            if (spine || face)
            {
                Status = what + ", cut out of " + frame.Scan + ".";
                return;
            }

            // Unless a label frame was set by hand, the label is looked for.
            DiskFrame? labelFrame = null;
            if (!kept.Kept)
            {
                Status = what + ": finding its label…";
                labelFrame = await Task.Run(() => FoundLabel(part, () =>
                    DiskCutter.AsFramed(part.Path, part.Glass, part.Area, part.Frame), byText));
                if (shown != _shown)
                    return;
            }

            // A hand-set frame wins even when it is null, which shows the side as having no label.
            var labelAt = kept.Kept ? kept.Frame : labelFrame;
            View.Framing = true;
            View.Labelling = true;
            View.CarriesLabel = true;
            View.ShowFrames(labelAt is null ? [] : [ToView(labelAt, mm)]);
            _labelled = (frame, mm);
            Status = labelAt is null
                ? what + ": no label" + (kept.Kept ? "" : " found") + ". Draw its frame with Frame (Shift+C)."
                : what + ", with its label's frame" + (kept.Kept ? ", set by hand" : " as found") + ".";
        }
        catch (Exception ex)
        {
            // Failures are always logged, but the status is only changed if this show is still the
            // current one.
            Log.Error(ex, "Showing {What} failed", what);
            if (shown == _shown)
                Status = what + " could not be made: " + ex.Message;
        }
    }

    // The label found on a front or a back, cut out of its side, and thumbnails
    // made for its pieces that lack one.
    private async Task ShowFoundLabelAsync(DiskRow row, DiskSide side, string what, int shown)
    {
        var frame = FrameOfSide(row.Entry, side);
        // The part is wrapped with the entry as not a sleeve before the label is cut.
        var part = Shared(PartOf(frame), row.Entry, sleeve: false);
        var kept = KeptLabel(frame);
        var on = side == DiskSide.LabelBackFound ? "back" : "front";
        Status = "Cutting out " + what.ToLowerInvariant() + "…";
        ScanMemory.OnScreen = part.Path;
        var label = await Task.Run(() => LabelOf(part, kept, true));
        if (shown != _shown)
            return;

        // With no label, the status sends the user to the Front or Back side to add its frame.
        if (label is null)
        {
            Status = $"No label on {row.Title.ToLowerInvariant()}'s {on}: " +
                     "add its frame on the " + (on == "back" ? "Back" : "Front") + ".";
            return;
        }

        Show(label);
        Status = what + ", cut out of " + frame.Scan + ".";
        // Thumbnails are made one after another, only for this side's pieces that lack one, and
        // only when Root is set.
        if (Root is { } root)
            foreach (var piece in row.Pieces.Where(p => p.Side == side && p.Thumb is null))
                await ThumbAsync(piece, root);
    }

    // A sleeve's side. On its back the flaps are found, or the ones kept are shown,
    // and outlined.
    private async Task ShowSleeveSideAsync(DiskRow row, DiskSide side, string what, int shown)
    {
        var frame = FrameOfSide(row.Entry, side);
        var part = PartOf(frame);
        // A front whose frame kind is SleeveBack is handled as a back.
        var back = side == DiskSide.SleeveBack || part.Frame.Kind == DiskKind.SleeveBack;
        var kept = KeptFlaps(frame);
        Status = "Cutting out " + what.ToLowerInvariant() + "…";
        // Flaps are only found for a back with none kept, and they are found in the same task as
        // the cut.
        var (cut, found) = await Task.Run(() =>
            (CutOf(part), back && kept is null
                ? FoundFlaps(part, () => DiskCutter.Cut(part.Path, part.Glass, part.Area, part.Frame))
                : null));
        if (shown != _shown)
            return;

        if (back)
        {
            // The hint is made visible and the layout updated before the cut is shown, so the view
            // is laid out with the hint in place.
            ViewHint.Visibility = Visibility.Visible;
            UpdateLayout();
        }
        var mm = Show(cut);
        _sideCut = cut;
        View.PieceTurn = DiskView.Square(-part.Frame.Angle);
        if (!back)
        {
            Status = what + ", cut out of " + frame.Scan + ".";
            return;
        }

        // Kept flaps win. When none are kept on a back, found was computed, so it is not null
        // here.
        var flaps = kept ?? found!;
        View.Outlining = true;
        // Flap points are measured from the cut's centre and shifted by half its size. With a 100
        // by 60 cut, the point (-10,5) is drawn at (40,35).
        View.ShowOutlines(flaps.Select<List<MmPoint>, IReadOnlyList<Point>>(flap =>
            [.. flap.Select(p => new Point(p.X + mm.Width / 2, p.Y + mm.Height / 2))]));
        _flapped = (frame, mm);
        Status = flaps.Count == 0
            ? what + ": no flaps" + (kept is null ? " found" : "") + ". Click round a flap to outline it."
            : $"{what}, with {Flaps(flaps)}{(kept is null ? " as found" : ", set by hand")}.";
    }

    private static string Flaps(IReadOnlyCollection<List<MmPoint>> flaps) => flaps.Count switch
    {
        0 => "no flaps",
        1 => "its flap",
        _ => $"its {flaps.Count} flaps"
    };

    /// <summary>
    /// Each kept flap is copied into a new list, so editing the outlines does not touch the lists
    /// held by the job.
    /// </summary>
    private List<List<MmPoint>>? KeptFlaps(FrameRef frame) => _job.Flaps.TryGetValue(frame.Key, out var flaps)
        ? [.. flaps.Select(flap => flap.ToList())]
        : null;

}
