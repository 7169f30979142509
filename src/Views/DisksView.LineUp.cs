/*
 * Shows a disk's front or sleeve stitch either as one finished picture or as separate layers, and
 * lets those layers be moved, snapped, lined up by matching their overlaps, reset, or joined into
 * one picture. The layer view is held in _stitched: ShowPieces turns its pieces into viewer frames
 * shifted to a zero origin, and PiecesChanged, LineUpAsync and OnBackToAutomatic write positions
 * back into the pieces and then through KeepMoved into the disk's join. Each show carries the
 * _shown number it started with and drops its result if another show began while it awaited.
 * Off-thread line-up and joining work on copies of the pieces, and only apply their results if
 * _stitched is still the same object.
 */
using ArchiveTools.Shared.Processing;
using Microsoft.Win32;
using DiskScan.Disks;
using Serilog;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Threading;

namespace DiskScan.Views
{
    public partial class DisksView : UserControl
    {
        #region Showing a stitch

        /// <summary>
        /// The shown argument is the request number taken when this show began; each path below
        /// compares it with _shown after awaiting and quietly stops when a newer show has started.
        /// </summary>
        private async Task ShowStitchAsync(DiskRow row, bool sleeve, string what, int shown)
        {
            var join = JoinOf(row.Entry, sleeve);
            // The order of the checks is the order of precedence: a finished stitch (Mode set)
            // wins over saved layers, and saved layers or sections win over the layers on their own.
            if (join?.Mode != null)
                await ShowStitchedAsync(row, sleeve, what, shown);
            else if (join is { Pieces.Count: > 0 } || join?.Sections != null)
                await ShowLaidAsync(row, sleeve, what, shown);
            else
                await ShowLaidAsync(row, sleeve, what, shown, onItsOwn: true);
        }

        private async Task ShowStitchedAsync(DiskRow row, bool sleeve, string what, int shown)
        {
            Status = $"Making {what.ToLowerInvariant()}…";
            var make = StitchedMaker(row.Entry, sleeve, true, true, true);
            // The strokes are counted on the UI thread before the picture is made off it, so the
            // status line matches the join as it stood when making began.
            var strokes = StrokesOfStitch(row.Entry, sleeve).Count;
            CutOut? made = await Task.Run(make);
            if (shown != _shown)
                return;
            if (made is null)
            {
                Status = $"{what} has no pieces.";
                return;
            }

            Show(made);
            // With 0 strokes this reads "Front, stitched. Undo (Ctrl+Z) takes the stitch off.";
            // with 1 it adds ", with its 1 stroke" and with 3 ", with its 3 strokes", and Undo
            // then takes the last stroke off.
            Status = $"{what}, stitched{(strokes == 0 ? "" : $", with its {strokes} stroke{(strokes == 1 ? "" : "s")}")}. "
                + $"Undo (Ctrl+Z) takes {(strokes == 0 ? "the stitch" : "the last stroke")} off.";
        }

        private async Task ShowLaidAsync(DiskRow row, bool sleeve, string what, int shown,
            bool onItsOwn = false)
        {
            Status = $"Making {what.ToLowerInvariant()}…";
            // LayersOfAsync returns null both when the show went stale and when there are no
            // pieces, so the stale case is checked first and leaves the status alone.
            var st = await LayersOfAsync(row, sleeve, shown);
            if (shown != _shown)
                return;
            if (st is null)
            {
                // The front-label hint is only given when the layers stand on their own and the
                // front side was asked for; a sleeve, or a join with pieces or sections, gets the
                // drag-a-piece hint instead.
                Status = onItsOwn && !sleeve
                    ? $"No label on {row.Title.ToLowerInvariant()}'s front: add its frame on the Front."
                    : $"{what} has no pieces: drag a picture or a part into a section.";
                return;
            }

            _stitched = st;
            // The laid-out places are written into the join only when it holds no pieces yet (or
            // there is no join), so saved pieces are never overwritten just by showing them.
            if (!onItsOwn && JoinOf(row.Entry, sleeve) is not ({ Pieces.Count: > 0 }))
                Keep(_stitched);

            ShowPieces();
            ShowTurnBar();
            TurnLeftButton.IsEnabled = TurnRightButton.IsEnabled = true;
            Status = $"{what} in its layers. Drag a layer to move it, turn it with the arcs, ↺ ↻ or the ruler; a painting tool paints the layer taken. "
                + "Line up matches them where they overlap; Finalize stitch makes them one picture.";
        }
        #endregion

        #region The layers

        private async Task<Stitched?> LayersOfAsync(DiskRow row, bool sleeve, int shown)
        {
            // The maker is built on the UI thread and only run off it; a layout without pieces
            // becomes null.
            var make = PiecesMaker(row.Entry, sleeve);
            var layout = await Task.Run(() => make() is { Pieces.Count: > 0 } l ? l : null);
            if (shown != _shown || layout is null)
                return null;
            // Join is a delegate, so the join is looked up again each time it is written. Each
            // Laid pairs a cut with the image the layout shows for its source, and LayerOf gives
            // the default for a source with no layer.
            return new Stitched
            {
                Join = () => JoinFor(row.Entry, sleeve),
                What = Whose(row, sleeve),
                Row = row,
                Sleeve = sleeve,
                Pieces = layout.Pieces.Select(p => new Laid(p.Cut, p.Piece,
                    layout.Shown(p.Piece.Source, p.Cut))).ToList(),
                Key = StitchStrokesKey(row.Entry, sleeve),
                LayerOf = p => layout.Layers.GetValueOrDefault(p.Source),
                LookOf = layout.LookOf,
                Shared = (SharedLevels(row.Entry, sleeve), SharedColours(row.Entry, sleeve))
            };
        }

        /// <summary>The prepared sheet's shown layer.</summary>
        private static (CutOut Bare, CutOut Painted, ColourSnap Colours) LayerShown(
            LayerSource layer, Look look)
        {
            // The bare layer is painted with its map, what lies under it and the look's levels,
            // then reduced to the look's colours. The colour snap that comes back is reused below,
            // so the layer's own paint goes on in the same colours as the bare picture.
            var (bare, colours) = DiskStrokes.Reduced(
                DiskStrokes.Painted(layer.Bare(), layer.Map, layer.Under, look.Levels), null,
                look.Colours);
            return (bare, DiskStrokes.PaintedOn(bare, layer.Map,
                DiskStrokes.Levelled(layer.Own, look.Levels), colours), colours);
        }

        private void ShowPieces()
        {
            var st = _stitched;
            if (st is null)
                return;
            // The frames sit in a picture the size of their own bounds.
            var frames = st.Pieces
                .Select(p => new DiskFrame
                {
                    X = p.Piece.X, Y = p.Piece.Y,
                    Width = p.Image.Width * 25.4 / p.Image.Dpi,
                    Height = p.Image.Height * 25.4 / p.Image.Dpi,
                    Angle = p.Piece.Angle
                })
                .ToList();
            // All four corners of every frame are used, so a turned frame's bounds include its
            // rotated corners.
            var corners = frames.SelectMany(f => f.FourCorners()).ToList();
            var (left, top) = (corners.Min(c => c.X), corners.Min(c => c.Y));
            var bounds = new Size(corners.Max(c => c.X) - left, corners.Max(c => c.Y) - top);
            // The origin is kept so PiecesChanged can add it back. For corners starting at x = -5
            // mm, each frame moves 5 mm right and Origin.X is -5.
            st.Origin = new Point(left, top);
            foreach (var f in frames)
                (f.X, f.Y) = (f.X - left, f.Y - top);
            // The layer the tool is working on is carried over the rebuild,
            // so the brush does not have to be picked again.
            var taken = _layerTaken.GetValueOrDefault(st.Key);
            // The index is -1 when no layer was taken or the taken layer is no longer among the
            // pieces.
            var at = taken is null ? -1 : st.Pieces.FindIndex(p => p.Piece.Source == taken);
            // The frames go to the viewer in the pieces' own order, which PiecesChanged and the
            // snap indices rely on. The first piece's dpi is used for the whole picture;
            // LayersOfAsync only builds a Stitched from a layout that has pieces.
            View.ShowPieces(
                st.Pieces.Select((p, i) => (p.Picture, frames[i],
                    StitchSnap.PaperOf(p.Image))).ToList(),
                bounds, st.Pieces[0].Image.Dpi);
            View.ShowJoins(JoinsOf(st));
            // While painting, the viewer's taken layer is left alone; it is also only set again
            // when it differs.
            if (!_painting && at >= 0 && View.Taken != at)
                View.Take(at);
        }

        #endregion

        #region Moving the layers

        /// <summary>
        /// The tops of the level strips below the first, in millimetres off
        /// the arrangement's top: where the strips join. None when there are
        /// no two level strips.
        /// </summary>
        private List<double> JoinsOf(Stitched st)
        {
            // Only the strips of a disk without sections are joined here;
            // the flaps are not strips.
            var join = st.Row is { } pair ? JoinOf(pair.Entry, st.Sleeve) : null;
            // No joins for a free stitch or for a disk laid out in sections.
            if (st.Row is null || join?.Sections is not null)
                return new();
            var strips = st.Pieces
                .Where(p => !p.Piece.Source.StartsWith(DiskStitch.FlapPrefix, StringComparison.Ordinal))
                .ToList();
            if (strips.Count < 2)
                return new();
            // Joins are only drawn when every strip is unturned, within 1e-6 of a degree.
            if (!strips.All(p => IsStrip(p.Piece) && Math.Abs(p.Piece.Angle) < 1e-6))
                return new();
            // Piece.Y is treated as the frame's centre, so the top is the centre minus half the
            // height in millimetres, measured from the arrangement's origin.
            var tops = strips.Select(p => p.Piece.Y - (p.Image.Height * 25.4 / p.Image.Dpi) / 2 - st.Origin.Y)
                .Order().ToList();
            // Tops within .01 mm of the first are dropped, and exact repeats removed: tops 10,
            // 10.005, 50 and 50 give a single join at 50.
            return tops.Skip(1).Where(t => t - tops[0] > .01).Distinct().ToList();
        }

        /// <summary>The layers were moved: the joins come along.</summary>
        private void KeepMoved(Stitched st)
        {
            // This is read before Keep, which writes the pieces into the join and may change what
            // Stitching reports. The disk list is then refreshed only if the disk did not count
            // as joined before the move.
            var newlyJoined = st.Row is { } r && !Stitching(JoinOf(r.Entry, st.Sleeve));
            Keep(st);
            View.ShowJoins(JoinsOf(st));
            if (newlyJoined)
                ShowDisks(); // the list's mark of a joined disk
        }

        /// <summary>
        /// The switch and the viewer both take the saved setting.
        /// </summary>
        private void ShowSnap() => (SnapSwitch.IsChecked, View.SnapOn) =
            (App.Settings.StitchSnap, App.Settings.StitchSnap);

        private void OnSnapSwitched(object sender, RoutedEventArgs e)
        {
            var on = SnapSwitch.IsChecked == true;
            View.SnapOn = on;
            // Nothing is written when the setting already agrees, as it does when the switch was
            // just set from the settings.
            if (App.Settings.StitchSnap == on)
                return;
            App.Settings.StitchSnap = on;
            // The settings are only saved once the app has started.
            if (App.Started)
                App.SaveSettings();
        }

        /// <summary>Two layers snapped together: say which two.</summary>
        private void OnPieceSnapped(object sender, (int, int) e)
        {
            var st = _stitched;
            // Indices outside the current pieces are ignored.
            if (st is not null && e.Item1 < st.Pieces.Count && e.Item2 < st.Pieces.Count)
                Status = $"{PieceName(st.Pieces[e.Item1].Piece.Source)} snapped to "
                    + $"{PieceName(st.Pieces[e.Item2].Piece.Source)}.";
        }

        private string PieceName(string source)
        {
            switch (source)
            {
                case DiskStitch.Front: return "Front";
                case DiskStitch.Spine: return "Top";
                case DiskStitch.Back: return "Back";
                case DiskStitch.SleeveFront: return "Sleeve front";
                case DiskStitch.SleeveBack: return "Sleeve back";
            }
            if (source.StartsWith(DiskStitch.FlapPrefix, StringComparison.Ordinal))
                return FlapName(source);
            // A part source that fails to parse falls through to the picture check and then to
            // "The piece".
            if (source.StartsWith(DiskStitch.PartPrefix, StringComparison.Ordinal)
                && Disks.DisksJob.Parse(source[DiskStitch.PartPrefix.Length..]) is { } part)
                return Said(part);
            return source.StartsWith(DiskStitch.PicturePrefix, StringComparison.Ordinal)
                ? Path.GetFileName(source[DiskStitch.PicturePrefix.Length..]) : "The piece";
        }

        /// <summary>Which flap a piece is — Left or Right, as it meets the sleeve's back.</summary>
        private string FlapName(string source)
        {
            var pieces = _stitched?.Pieces.Select(p => p.Piece).ToList() ?? new();
            if (pieces.FirstOrDefault(p => p.Source == source) is not { } flap
                || pieces.FirstOrDefault(p => p.Source == DiskStitch.SleeveBack) is not { } back)
                return "Flap";
            // The side comes from the automatic join's places: a flap at JoinedX 10 beside a back
            // at 60 is the left flap.
            return flap.JoinedX < back.JoinedX ? "Left flap" : "Right flap";
        }

        /// <summary>The viewer moved the frames: the pieces follow.</summary>
        private void PiecesChanged(IReadOnlyList<DiskFrame> frames)
        {
            var st = _stitched;
            // Frames are matched to pieces by index, so a list of another length is ignored.
            if (st is null || frames.Count != st.Pieces.Count)
                return;
            for (var i = 0; i < frames.Count; i++)
            {
                // Adding the origin back undoes ShowPieces' shift: a frame at x = 5 with Origin.X
                // = -5 puts the piece at 0.
                var p = st.Pieces[i].Piece;
                (p.X, p.Y, p.Angle) = (frames[i].X + st.Origin.X, frames[i].Y + st.Origin.Y,
                    frames[i].Angle);
            }
            KeepMoved(st);
            Status = $"{st.What}: the pieces as they lie. Stitch or Use as placed joins them.";
        }

        /// <summary>
        /// The join gets copies, so later moves of the shown pieces only reach it through another
        /// Keep.
        /// </summary>
        private static void Keep(Stitched st) =>
            st.Join().Pieces = st.Pieces.Select(p => p.Piece.Copy()).ToList();

        #endregion

        #region Line up

        /// <summary>
        /// LineUpAsync catches its own failures, so this async void handler lets nothing escape.
        /// </summary>
        private async void OnLineUp(object sender, RoutedEventArgs e) => await LineUpAsync();

        private async void OnFinalize(object sender, RoutedEventArgs e) => await FinalizeAsync();

        /// <summary>
        /// Lay the layers where their overlaps match.
        /// </summary>
        private async Task LineUpAsync()
        {
            if (_stitched is not { } st)
                return;
            if (st.Pieces.Count < 2)
            {
                Status = "Line up matches two layers or more: drag another piece into a section.";
                return;
            }
            // The matching runs off-thread over the pieces' own values, so
            // it is given copies.
            var pieces = st.Pieces.Select(p => (p.Image, p.Piece.Copy())).ToList();
            Status = "Lining up the layers…";
            // The three buttons stay off while the work runs off-thread, so no second line-up or
            // join can start on the same pieces.
            LineUpButton.IsEnabled = FinalizeButton.IsEnabled = LayersFinalizeButton.IsEnabled = false;
            try
            {
                // Progress posts back to the UI thread, and only updates the status while the same
                // stitch is still shown.
                var progress = new Progress<(string, double)>(p =>
                {
                    if (ReferenceEquals(_stitched, st))
                        Status = $"{p.Item1}…";
                });
                // The result holds a (x, y, angle) for each piece, in the order of the copies
                // passed in.
                var result = await Task.Run(() => DiskStitch.LinedUp(pieces, progress));
                // If another stitch was shown meanwhile, the result is dropped without touching
                // it.
                if (!ReferenceEquals(_stitched, st))
                    return;
                var moved = 0;
                for (var i = 0; i < result.Count; i++)
                {
                    var p = st.Pieces[i].Piece;
                    var (x, y, angle) = result[i];
                    // A piece only counts as moved when one of its values changed by more than
                    // 1e-6, which picks between the two messages below.
                    if (Math.Abs(p.X - x) > 1e-6 || Math.Abs(p.Y - y) > 1e-6 || Math.Abs(p.Angle - angle) > 1e-6)
                        moved++;
                    (p.X, p.Y, p.Angle) = (x, y, angle);
                }
                KeepMoved(st);
                // The frames are rebuilt because the new places can change the bounds and so the
                // origin.
                ShowPieces();
                Status = moved == 0
                    ? $"{st.What}: the layers lie where their overlaps match already, or overlap too little to be matched."
                    : $"{st.What}: the layers lined up where their overlaps match. "
                        + "Move or turn any of them still; Finalize stitch makes them one picture.";
            }
            catch (Exception exception)
            {
                Log.Error(exception, "Lining up {What} failed", st.What);
                if (ReferenceEquals(_stitched, st))
                    Status = $"{st.What} could not be lined up: {exception.Message}";
            }
            finally
            {
                LineUpButton.IsEnabled = FinalizeButton.IsEnabled = LayersFinalizeButton.IsEnabled = true;
            }
        }

        #endregion

        #region Finalize

        private async Task FinalizeAsync()
        {
            if (_stitched is not { } st)
                return;
            // What was being painted onto a layer is kept on it before the
            // layers are read.
            if (_painting)
                LeaveRetouch();
            var mode = StitchMode.Layered;
            var pieces = st.Pieces.Select(p => (p.Image, p.Piece.Copy())).ToList();
            Status = "Joining the layers where they lie…";
            LineUpButton.IsEnabled = FinalizeButton.IsEnabled = LayersFinalizeButton.IsEnabled = false;
            try
            {
                var progress = new Progress<(string, double)>(p =>
                {
                    if (ReferenceEquals(_stitched, st))
                        Status = $"{p.Item1}…";
                });
                // The join runs on copies made before the await, so moves made meanwhile do not
                // reach it.
                var (made, positions) = await Task.Run(() => DiskStitch.Join(pieces, mode, progress));
                if (!ReferenceEquals(_stitched, st))
                    return;
                // With Mode set, the next show takes the stitched path; the strokes, levels and
                // colours are cleared so the new picture starts without earlier paint.
                var join = st.Join();
                join.Pieces = st.Pieces.Select(p => p.Piece.Copy()).ToList();
                join.Mode = mode;
                join.Strokes.Clear();
                join.Levels = null; join.Colours = null;
                // Once cleared, the layers are no longer shown, and the catch below no longer
                // reports failures to the status line.
                _stitched = null;
                if (st.Row is null)
                {
                    await ShowFreeAsync();
                    // When the free view now shows another join, this result no longer belongs
                    // there, so nothing more is said.
                    if (!ReferenceEquals(_free?.Join, join))
                        return;
                    if (_free.Listed)
                        ShowDisks();
                }
                else
                {
                    // The list is refreshed for its joined mark, then the side is shown again, now
                    // as one picture.
                    ShowDisks();
                    await ShowSideAsync(false);
                }
                Status = $"{st.What}: the layers stitched into one picture where they lie. "
                    + "Touch it up with the tools; Undo (Ctrl+Z) takes it back to its layers."
                    + (_free is { Listed: false } ? NotListed : "");
            }
            catch (Exception exception)
            {
                Log.Error(exception, "Joining {What} failed", st.What);
                if (ReferenceEquals(_stitched, st))
                    Status = $"{st.What} could not be stitched: {exception.Message}";
            }
            finally
            {
                LineUpButton.IsEnabled = FinalizeButton.IsEnabled = LayersFinalizeButton.IsEnabled = true;
            }
        }

        #endregion

        #region Back to automatic

        /// <summary>A piece put back where the automatic join puts it.</summary>
        private void OnBackToAutomatic(object sender, int index)
        {
            // An index outside the current pieces is ignored.
            if (_stitched is not { } st || index < 0 || index >= st.Pieces.Count)
                return;
            var piece = st.Pieces[index].Piece;
            (piece.X, piece.Y, piece.Angle) = (piece.JoinedX, piece.JoinedY, piece.JoinedAngle);
            KeepMoved(st);
            ShowPieces();
            Status = $"{st.What}: the piece put back where the automatic join puts it.";
        }

        #endregion
    }
}
