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

    /// <summary>The section whose crop frame is being set on screen: its disk, side, index and
    /// source, the size of its cut in millimetres, and the label whose frame is set instead,
    /// when it is a label's frame that is drawn.</summary>
    private sealed record Cropping
        (DiskRow Row, bool Sleeve, int Index, string Source, Size Mm, FrameRef Label);

    /// <summary>
    /// One layer of a stitch, to paint on: the cut it is made from and that cut's mapping,
    /// where the layer lies over the cut, the key its strokes are kept under, the strokes
    /// under it and its own, and what is done to it after the shaping, if anything.
    /// Nothing is stored; the layer's picture is made from the cut when it is asked for.
    /// </summary>
    private sealed record LayerSource
        (CutOut Base, CutMapping BaseMap, LayerShape Shape, string? Key,
         IReadOnlyList<RetouchStroke> Under, IReadOnlyList<RetouchStroke> Own,
         Func<CutOut, CutOut>? After = null)
    {
        /// The layer's picture, unpainted: the cut laid in its shape, then After when
        /// there is one.
        public CutOut Bare() => After is null
            ? Shape.IsWhole ? Base : Shape.Apply(Base)
            : After(Shape.Apply(Base));

        /// The mapping of the layer's pixels: the cut's, through the shape.
        public CutMapping Map =>
            Shape.IsWhole ? BaseMap
                : CutMapping.Layered(BaseMap, Base.Width, Base.Height, Shape);

        /// The same layer with its shape changed.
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
         /// The sleeve only: the flaps folded out of its back, each by name, as cut and
         /// where its middle lies.
         Func<System.Collections.Generic.List<(string Name, CutOut Shot, double H, double V)>>? Flaps = null,
         /// The section as a layer to paint on; null where it cannot be one.
         Func<LayerSource>? Layer = null);

    private sealed partial record StitchLayout
         (System.Collections.Generic.List<(CutOut Cut, StitchPiece Piece)> Auto,
          System.Collections.Generic.List<(CutOut Cut, StitchPiece Piece)> Pieces,
          System.Collections.Generic.IReadOnlyDictionary<string, System.Func<LayerSource>> Layers,
          System.Collections.Generic.IReadOnlyDictionary<string, (CutOut Cut, ColourSnap Snap)> Looks,
          System.Func<string, Look> LookOf)
    {
        /// The cut shown for a source: its looked cut when it has a look, else the cut as
        /// it is.
        public CutOut Shown(string source, CutOut image) =>
            Looks.TryGetValue(source, out var shared) ? shared.Cut : image;
    }
}
