using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Shapes;
using Serilog;
using ArchiveTools.Shared.Processing;
using DiskScan.Disks;
using ColourSettings = ArchiveTools.Shared.Processing.ColourSettings;
using PictureLevels = ArchiveTools.Shared.Processing.PictureLevels;
using WpfPoint = System.Windows.Point;

namespace DiskScan.Views;

public partial class DisksView : UserControl
{
    private sealed partial class Stitched
    {
        /// <summary>
        /// Required, so the list is always set, though it may be empty.
        /// </summary>
        public required System.Collections.Generic.List<Laid> Pieces { get; init; }

        /// <summary>
        /// The only member that can change after construction; the pieces, key and shared look are
        /// fixed once the stitch is made.
        /// </summary>
        public WpfPoint Origin { get; set; }

        public required string Key { get; init; }

        /// <summary>
        /// The levels and colour settings every piece is shown under; left unset, both halves keep
        /// their type's default value.
        /// </summary>
        public (PictureLevels, ColourSettings) Shared { get; init; }

        /// <summary>
        /// Defaults to a function that returns null for every piece, so a stitch built without it
        /// treats each piece as having no layer source to rebuild from.
        /// </summary>
        public Func<StitchPiece, Func<LayerSource>?> LayerOf { get; init; } = _ => null;

        public Func<string, Look> LookOf { get; init; } = _ => default!;
    }

    /// <summary>One shared cut to edit and paste across every scan.</summary>
    /// Base label plus the section left remapped to the cloned mapping, when there
    /// is one: hand-drawing a label makes its area the identity, and without this
    /// the carried cut would lose the edit.
    private sealed record Cropping
        (DiskRow Row, bool Sleeve, int Index, string Source, Size Mm, FrameRef Label);

    /// <summary>
    /// One master part as the cloning view shows it: the section's content under
    /// whatever adjustment has been made on it, and the cut that push-pull
    /// produces from that adjusted part — push-pull acts on the adjusted plane.
    /// Nothing is stored; the adjustment is a function from the content.
    /// </summary>
    private sealed record LayerSource
        (CutOut Base, CutMapping BaseMap, LayerShape Shape, string? Key,
         IReadOnlyList<RetouchStroke> Under, IReadOnlyList<RetouchStroke> Own,
         Func<CutOut, CutOut>? After = null)
    {
        /// The part as drawn on, before push-pull: everything the adjustment does
        /// beneath the shape.
        public CutOut Bare() => After is null
            ? Shape.IsWhole ? Base : Shape.Apply(Base)
            : After(Shape.Apply(Base));

        /// The adjusted plane before push-pull, in the before-lens.
        public CutMapping Map =>
            Shape.IsWhole ? BaseMap
                : CutMapping.Layered(BaseMap, Base.Width, Base.Height, Shape);

        /// The same content under one more uniform shaping of the lens.
        public LayerSource Then(Func<LayerShape, LayerShape> shape) =>
            this with { Shape = shape(Shape) };
    }

    /// <summary>
    /// One section's maker, seen from outside: the plain part for the menu and the
    /// cut that acceptance would bind.
    /// </summary>
    private sealed record SectionMaker
        (StitchSection Section, string Name, string Key,
         Func<CutOut> Plain, Func<CutOut, DiskFrame> FrameOn, Func<CutOut> Piece,
         Func<(double H, double V)>? At = null, FrameRef? Label = null,
         /// The sleeve only: a foot that moved off the label and so stands alone,
         /// by name and as it was shot.
         Func<System.Collections.Generic.List<(string Name, CutOut Shot, double H, double V)>>? Flaps = null,
         /// Only a pull that has been made already: where its shaping stands, away
         /// from the identity the maker is born into.
         Func<LayerSource>? Layer = null);

    private sealed partial record StitchLayout
         (System.Collections.Generic.List<(CutOut Cut, StitchPiece Piece)> Auto,
          System.Collections.Generic.List<(CutOut Cut, StitchPiece Piece)> Pieces,
          System.Collections.Generic.IReadOnlyDictionary<string, System.Func<LayerSource>> Layers,
          System.Collections.Generic.IReadOnlyDictionary<string, (CutOut Cut, ColourSnap Snap)> Looks,
          System.Func<string, Look> LookOf)
    {
        /// The serieswide cut on one session source: the shared look when a claim
        /// has been accepted, else the cut as it stands — a single cropping's
        /// pending edit lives in the disk's own cache, and drawing with the stitch
        /// tool must show it rather than hide it behind the last shared cut.
        public CutOut Shown(string source, CutOut image) =>
            Looks.TryGetValue(source, out var shared) ? shared.Cut : image;
    }
}
