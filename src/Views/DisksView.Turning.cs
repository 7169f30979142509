/*
 * Handles turning a disk's side by quarter turns and by free angles. The stored frame, its label
 * frame and its flap outlines are kept in step through _job.Scans, _job.Labels and _job.Flaps, all
 * keyed by the frame. Labels and flaps are stored relative to the middle of the cut, while the
 * view measures from the top-left, so half the shown size in mm is added on the way out and
 * subtracted on the way in. It also builds deferred producers for sleeve and label cuts, and
 * mirrors the view's turn and ruler state into the turn bar.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using ArchiveTools.Shared.Processing;
using DiskScan.Disks;

namespace DiskScan.Views;

public partial class DisksView
    {
        /// <summary>
        /// Reads the entry's parts, levels and colours now but cuts only when the returned function
        /// runs. When StitchedMaker gives a producer, the stitched cut is used with a fold of 0;
        /// otherwise front and back are cut apart and unfolded, giving a real fold.
        /// </summary>
        Func<(CutOut Cut, int Fold, List<List<MmPoint>> Flaps)> SleeveMaker(DiskEntry entry)
        {
            var stitched = StitchedMaker(entry, true, true, true, true);
            if (stitched != null)
            {
                var flapsOf = KeptFlaps(entry.SleeveBack);
                var backOf = PartOf(entry.SleeveBack);
                return () =>
                {
                    // A stitched producer that yields null is an error here rather than an empty
                    // sleeve.
                    var cut = stitched() ?? throw new InvalidOperationException("The sleeve has no pieces.");
                    // Flaps kept by hand win; only without them are flaps found, and the back's
                    // cut is passed as a delegate, so it is made only if FoundFlaps invokes it.
                    var flaps = flapsOf ?? FoundFlaps(backOf,
                        () => DiskCutter.Cut(backOf.Path, backOf.Glass, backOf.Area, backOf.Frame, 1));
                    return (cut, 0, flaps);
                };
            }

            var front = Unlooked(PartOf(entry.SleeveFront));
            var back = Unlooked(PartOf(entry.SleeveBack));
            var kept = KeptFlaps(entry.SleeveBack);
            var levels = SharedLevels(entry, sleeve: true);
            var colours = Resolved(SharedColours(entry, sleeve: true));
            return () =>
            {
                var frontCut = CutOf(front);
                var flaps = kept ?? FoundFlaps(back,
                    () => DiskCutter.Cut(back.Path, back.Glass, back.Area, back.Frame, 1));
                var (whole, fold) = DiskSleeves.UnfoldWithFold(frontCut, CutOf(back), flaps);
                // An identity mapping with no retouch strokes, so only the shared levels and
                // colours are applied to the unfolded whole.
                return (DiskStrokes.Painted(whole, CutMapping.Itself, Array.Empty<RetouchStroke>(),
                    levels, colours), fold, flaps);
            };
        }

        void OnOutlinesChanged(object sender, IReadOnlyList<IReadOnlyList<Point>> outlines)
        {
            // Outlines are ignored unless a flap step is on screen.
            if (_flapped is not { } flap) return;
            // Converts view points to centre-relative ones. In a 120 × 80 mm view, (60, 10) is
            // stored as (0, -30). An empty list is stored too, recording that the back has no
            // flaps.
            _job.Flaps[flap.Frame.Key] = outlines
                .Select(o => o.Select(p => new MmPoint(p.X - flap.Mm.Width / 2,
                    p.Y - flap.Mm.Height / 2)).ToList())
                .ToList();
            Status = outlines.Count switch
            {
                0 => "No flaps on the sleeve's back, set by hand.",
                1 => "The sleeve's flap set by hand.",
                _ => $"The sleeve's {outlines.Count} flaps set by hand.",
            };
        }

        void OnHintChanged(object sender, string hint) => ViewHint.Text = hint;

        Size Show(CutOut cut)
        {
            // Pixels to mm at 25.4 mm per inch: 1200 px at 600 dpi gives 50.8 mm. The size is
            // returned so callers can centre frames on it.
            var mm = new Size(cut.Width * 25.4 / cut.Dpi, cut.Height * 25.4 / cut.Dpi);
            View.Show(SoftEdge.Applied(cut).AsPicture(), mm, cut.Dpi);
            return mm;
        }

        static DiskFrame ToView(DiskFrame label, Size mm) => Shifted(label, mm.Width / 2, mm.Height / 2);

        static DiskFrame Shifted(DiskFrame frame, double dx, double dy)
        {
            var shifted = frame.Copy();
            shifted.X = shifted.X + dx;
            shifted.Y = shifted.Y + dy;
            shifted.Corners = frame.Corners?.Select(p => new MmPoint(p.X + dx, p.Y + dy)).ToList();
            return shifted;
        }

        void LabelChanged(IReadOnlyList<DiskFrame> frames)
        {
            // Only the first frame from the view counts; an empty list stores null, meaning the
            // label was removed by hand.
            if (_labelled is not { } current) return;

            DiskFrame label = null;
            if (frames.Count > 0)
            {
                // The inverse of ToView, using the size the label step was shown at. Turns is
                // reset because the stored frame is taken as drawn.
                label = Shifted(frames[0], -current.Mm.Width / 2, -current.Mm.Height / 2);
                label.Turns = 0;
            }
            _job.Labels[current.Frame.Key] = label;
            Status = label == null ? "The label's frame removed." : "The label's frame set by hand.";
        }

        /// <summary>
        /// Picks the frame the same way as LabelOf, but returns the raw cut with a mapping back to
        /// the scan instead of a painted cut. A kept null frame yields null rather than falling
        /// back to a found label.
        /// </summary>
        static (CutOut Cut, CutMapping Map)? LabelCut(Part part,
            (bool Kept, DiskFrame Frame) kept, bool byText = false)
        {
            var disk = DiskCutter.AsFramed(part.Path, part.Glass, part.Area, part.Frame);
            var frame = kept.Kept ? HandLabel(kept.Frame) : FoundLabel(part, () => disk, byText);
            if (frame == null) return null;

            var cut = DiskLabels.Cut(part.Path, part.Glass, part.Area, part.Frame, frame,
                body: DiskLabels.BodyOf(disk));
            return (cut, CutMapping.Of(part.Path,
                DiskLabels.OnScan(part.Frame, frame), 0, cut));
        }

        static DiskFrame HandLabel(DiskFrame frame)
        {
            if (frame == null) return null;
            // Marks the Copy() result, not the stored frame, as set by hand.
            var hand = frame.Copy();
            hand.ByHand = true;
            return hand;
        }

        static CutOut LabelOf(Part part, (bool Kept, DiskFrame Frame) kept, bool byText = false)
        {
            var disk = DiskCutter.AsFramed(part.Path, part.Glass, part.Area, part.Frame);
            var frame = kept.Kept ? HandLabel(kept.Frame) : FoundLabel(part, () => disk, byText);
            if (frame == null) return null;

            var cut = DiskLabels.Cut(part.Path, part.Glass, part.Area, part.Frame, frame,
                body: DiskLabels.BodyOf(disk));
            return DiskStrokes.Painted(cut, part.Path, DiskLabels.OnScan(part.Frame, frame),
                0, part.OnLabel, part.Levels, part.Colours);
        }

        void TurnSide(bool clockwise)
        {
            // Order matters: a crop in progress takes the turn first, then a stitched piece on the
            // Label or Sleeve side. Otherwise the side's own frame turns. Sides with no single
            // frame of their own stop here.
            if (_cropping != null) { TurnCrop(clockwise); return; }
            // a piece on screen turns by itself
            if (_stitched != null && (_side == DiskSide.Label || _side == DiskSide.Sleeve))
            {
                TurnPiece(clockwise);
                return;
            }
            if (_disk is not { } disk
                || _side is DiskSide.Label or DiskSide.Sleeve or DiskSide.LabelFound or DiskSide.LabelBackFound
                || FrameOfSide(disk.Entry, _side) is not { } frame) return;

            // the part turns in its own scan
            TurnFrame(frame, clockwise);

            if (_sideCut != null)
            {
                // A side already cut is turned in place; without one, the side is cut again and
                // the task is not awaited.
                ShowTurned(_sideCut, clockwise, $"{disk.Title}, {Named(_side)}");
            }
            else
            {
                ShowSideAsync(false);
            }
        }

        // the side on screen turns a quarter without leaving the view: the shown cut and
        // both frames rotate in the view's coordinates, the label and the flaps with them
        void ShowTurned(CutOut cut, bool clockwise, string what)
        {
            // Label and outlines are read back in the old cut's size before the turned cut
            // replaces it, then re-centred on the new size, whose width and height have swapped.
            var flapped = _flapped;
            DiskFrame label = null;
            if (_labelled is { } labelled && View.Frame(0) is { } framed)
                label = Shifted(framed, -labelled.Mm.Width / 2, -labelled.Mm.Height / 2);
            List<List<MmPoint>> outlines = _flapped != null
                ? View.Outlines.Select(o => o.Select(p => new MmPoint(
                    p.X - flapped.Value.Mm.Width / 2, p.Y - flapped.Value.Mm.Height / 2)).ToList()).ToList()
                : null;
            _shown++;
            var turned = Quartered(cut, clockwise);
            var mm = Show(turned);
            _sideCut = turned;
            if (_disk is { } d && FrameOfSide(d.Entry, _side) is { } shownFrame)
                View.PieceTurn = DiskView.Square(-FrameOf(shownFrame).Angle);
            if (_labelled is { } on)
            {
                View.ShowFrames(label != null
                    ? new[] { ToView(Quartered(label, clockwise), mm) }
                    : Array.Empty<DiskFrame>());
                // The new size is stored so a later LabelChanged subtracts the right half-size.
                _labelled = (on.Frame, mm);
            }
            if (_flapped is { } step)
            {
                if (outlines != null)
                {
                    View.ShowOutlines(outlines.Select(o =>
                    {
                        var points = new List<Point>();
                        points.AddRange(o.Select(p => Quartered(p, clockwise))
                            .Select(p => new Point(p.X + mm.Width / 2, p.Y + mm.Height / 2)));
                        return points;
                    }).ToList());
                    // As with the label, the stored size follows the turned cut so later outline
                    // edits are converted against it.
                    _flapped = (step.Frame, mm);
                }
            }

            Status = what + " turned " + (clockwise ? "right" : "left") + ".";
        }

        // a quarter turn: the frame, its label and its flaps all go round by the same quarter
        void TurnFrame(FrameRef frame, bool clockwise)
        {
            if (!_job.Scans.TryGetValue(frame.Scan, out var scan))
                _job.Scans[frame.Scan] = scan = new PictureDisks();
            // the stored frames start as the sheet's
            scan.Frames ??= _sheets[frame.Scan].Frames.Select(f => f.Copy()).ToList();
            var one = scan.Frames[frame.Index];
            // Counterclockwise adds 3 rather than subtracting 1 to stay in 0..3: Turns 0 turned
            // left gives 3.
            one.Turns = (one.Turns + (clockwise ? 1 : 3)) % 4;

            // Label and flaps are centre-relative, so turning them about the origin keeps them on
            // the same spot of the turned frame.
            if (_job.Labels.TryGetValue(frame.Key, out var label) && label != null)
                _job.Labels[frame.Key] = Quartered(label, clockwise);

            if (_job.Flaps.TryGetValue(frame.Key, out var flaps))
                _job.Flaps[frame.Key] = flaps
                    .Select(f => f.Select(p => Quartered(p, clockwise)).ToList()).ToList();

            // The sheet gets fresh copies, so sheet and job do not share frame objects.
            _sheets[frame.Scan] = _sheets[frame.Scan] with
            {
                Frames = scan.Frames.Select(f => f.Copy()).ToList(),
            };
        }

        // a free turn: the frame, its label and its flaps turn by the same angle
        void TurnFrameBy(FrameRef frame, double degrees)
        {
            if (!_job.Scans.TryGetValue(frame.Scan, out var scan))
                _job.Scans[frame.Scan] = scan = new PictureDisks();
            scan.Frames ??= _sheets[frame.Scan].Frames.Select(f => f.Copy()).ToList();
            // The frame turns by -degrees while label and flaps turn by +degrees; these signs are
            // kept together.
            scan.Frames[frame.Index].Rotate(-degrees);

            if (_job.Labels.TryGetValue(frame.Key, out var label) && label != null)
                label.Rotate(degrees, 0, 0);

            if (_job.Flaps.TryGetValue(frame.Key, out var flaps))
            {
                // Rotation about the centre: at 90 degrees, (10, 0) goes to (0, 10).
                var radians = degrees * Math.PI / 180;
                var (sin, cos) = (Math.Sin(radians), Math.Cos(radians));
                _job.Flaps[frame.Key] = flaps.Select(f => f.Select(
                    p => new MmPoint(p.X * cos - p.Y * sin, p.X * sin + p.Y * cos)).ToList()).ToList();
            }

            _sheets[frame.Scan] = _sheets[frame.Scan] with
            {
                Frames = scan.Frames.Select(f => f.Copy()).ToList(),
            };
        }

        // the side shown turned by hand: its frame, label and flaps keep the turn, and it is cut again
        void OnSideTurned(object sender, double degrees)
        {
            // Only a side already cut with a frame of its own can be turned; it is then cut again
            // with the new angle.
            if (_sideCut is null || _disk is not { } disk || FrameOfSide(disk.Entry, _side) is not { } frame) return;
            TurnFrameBy(frame, degrees);
            _ = ShowSideAsync(true);
        }

        void ShowTurnBar()
        {
            BarTitle.Text = _measuring ? "Ruler" : _rotating ? "Arcs" : "Pointer";
            RulerGroup.Visibility = _measuring ? Visibility.Visible : Visibility.Collapsed;
            // Shown only when not measuring and a size is taken. Otherwise it is Hidden, keeping
            // its space, unless measuring or stitching, which collapse it.
            FrameSizeGroup.Visibility = _measuring || !View.TakenSize.HasValue
                ? (!_measuring && !View.Stitching ? Visibility.Hidden : Visibility.Collapsed)
                : Visibility.Visible;
            StitchGroup.Visibility = View.Stitching ? Visibility.Visible : Visibility.Collapsed;
            if (View.TurnShown is { } shown)
            {
                AngleGroup.Visibility = Visibility.Visible;
                AngleBox.Value = -shown;     // the shown angle is negative clockwise; the box counterclockwise
            }
            else
            {
                AngleGroup.Visibility = Visibility.Collapsed;
            }
            ShowRuler();
        }

        void ShowRuler()
        {
            var angle = View.RulerAngle;
            RulerAngleText.Text = angle is { } a ? $"{a:0.00}°" : "—";
            StraightenButton.IsEnabled = angle != null;
        }

        void OnTurnChanged(object sender, EventArgs e) => ShowTurnBar();
        void OnRulerChanged(object sender, EventArgs e) => ShowRuler();

        /// <summary>
        /// Same sign flip as in ShowTurnBar, so the box and the view agree.
        /// </summary>
        void OnAngleTyped(object sender, EventArgs e)
            => View.SetTurn(-AngleBox.Value);

        void OnStraighten(object sender, RoutedEventArgs e) => Straighten();
        void OnStraightenWanted(object sender, EventArgs e) => Straighten();

        void Straighten()
        {
            // Straighten returns a message only on a problem; the bar is refreshed either way, as
            // the turn may have changed.
            if (View.Straighten() is { } problem)
            {
                Status = problem;
            }
            ShowTurnBar();
        }

        // a quarter turn round the middle: clockwise (x, y) goes to (-y, x)
        static MmPoint Quartered(MmPoint p, bool clockwise) => clockwise
            ? new MmPoint(-p.Y, p.X)
            : new MmPoint(p.Y, -p.X);

        // a label with its four corners turns them; one without turns its rectangle
        static DiskFrame Quartered(DiskFrame label, bool clockwise)
        {
            // Works on a copy, so the caller's frame is left as it was.
            var turned = label.Copy();
            if (label.Corners is { Count: 4 } corners)
            {
                // Clockwise, new corner i is the turned old corner (i + 3) % 4, so the list keeps
                // its starting position after the turn; counterclockwise uses (i + 1) % 4.
                turned.SetCorners(Enumerable.Range(0, 4)
                    .Select(i => Quartered(corners[(i + (clockwise ? 3 : 1)) % 4],
                        clockwise)).ToList());
                return turned;
            }
            // Without corners, the centre is turned and the sides swap: centre (10, 5) clockwise
            // goes to (-5, 10), and 40 × 20 becomes 20 × 40.
            var point = Quartered(new MmPoint(label.X, label.Y), clockwise);
            turned.X = point.X;
            turned.Y = point.Y;
            (turned.Width, turned.Height) = (label.Height, label.Width);
            return turned;
        }
}
