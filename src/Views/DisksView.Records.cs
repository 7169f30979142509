/*
 * Declares nested types of DisksView: DiskRow adds derived properties over its label and side
 * pieces, Part bundles one frame's path, area, strokes and optional settings, FreeStitch holds a
 * stitch assembled from picked entries, and LayerRow pairs a picture with a name and index. Minis
 * lists side pieces before label pieces, drops absent pieces and stitches, keeps one per frame key
 * (null frames share one key), and stops at four.
 */
using ArchiveTools.Shared.Processing;
using ArchiveTools.Shared.Scanning;
using DiskScan.Disks;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Media.Imaging;

namespace DiskScan.Views;

public partial class DisksView : UserControl
{
    public sealed partial record DiskRow
    {
        public string Meta { get; init; }
        public bool NoLabel { get; init; }

        /// <summary>The label pieces, then the side pieces.</summary>
        public IEnumerable<PieceRow> Pieces => LabelPieces.Concat(SidePieces);

        /// <summary>Up to four present pieces, one per frame, stitches left out.</summary>
        public IReadOnlyList<PieceRow> Minis =>
            [.. SidePieces.Concat(LabelPieces)
                .Where(p => p.Present && !p.IsStitch)
                .DistinctBy(p => p.Frame?.Key)
                .Take(4)];

        public bool HasLabelPieces => LabelPieces.Count > 0;
        /// <summary>
        /// Only two values: "Finished" when Finished is true, otherwise an empty string.
        /// </summary>
        public string Group => Finished ? "Finished" : "";
        /// <summary>
        /// True only while the entry has no stitch set.
        /// </summary>
        public bool CanFinish => Entry.Stitch == null;
        public bool HasLabelSwitch { get; init; }
        public LabelPieces LabelIs => Entry.LabelIs;
    }

    /// <summary>
    /// OnLabel falls back to Strokes only when LabelStrokes is null, so an empty LabelStrokes list
    /// still overrides the frame's strokes.
    /// </summary>
    private sealed record Part(string Path, string Glass, ScanArea Area,
        DiskFrame Frame, IReadOnlyList<RetouchStroke> Strokes,
        PictureLevels Levels = null, FrameRef At = null, DisksJob Job = null,
        ColourSettings Colours = null, IReadOnlyList<RetouchStroke> LabelStrokes = null)
    {
        /// <summary>The strokes for the label; the frame's own where there are none.</summary>
        public IReadOnlyList<RetouchStroke> OnLabel => LabelStrokes ?? Strokes;
    }

    /// <summary>A stitch put together from picked entries.</summary>
    private sealed class FreeStitch
    {
        /// <summary>
        /// A new GUID in "N" format is drawn once per instance, so each FreeStitch gets its own key
        /// under the "stitch|free|" prefix.
        /// </summary>
        public string Key { get; } = $"stitch|free|{Guid.NewGuid().ToString("N")}";
        public required string What { get; set; }
        public bool Listed { get; set; }
        /// <summary>
        /// ImageOf returns the earliest image whose Source matches, and First throws when none
        /// does.
        /// </summary>
        public required List<(CutOut Image, string Source)> Images { get; init; }

        /// <summary>The image <paramref name="piece"/> names.</summary>
        public CutOut ImageOf(StitchPiece piece) => Images.First(i => i.Source == piece.Source).Image;
        /// <summary>
        /// Each instance starts with its own empty list.
        /// </summary>
        public List<DiskEntry> Picked { get; init; } = [ ];
        public StitchJoin Join { get; init; } = new();
    }

    private sealed partial record LayerRow(BitmapSource Picture, string Name, int Index);
}
