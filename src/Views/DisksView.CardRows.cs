/*
 * Nested types for the disk view: per-card open state with a list of picked pieces for stitching,
 * bindable piece rows, the card record that groups them, payloads for dragged labels and pieces,
 * and laid pieces that build their picture lazily. Change notification on CardState and PieceRow
 * keeps bound controls in step with their flags, pick counts and thumbnails.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using ArchiveTools.Shared.Processing;
using DiskScan.Disks;

namespace DiskScan.Views;

public partial class DisksView : UserControl
{
    /// <summary>
    /// Pairs a picture's levels and colour settings with callbacks that store new values, plus
    /// functions that return a plain and an uncoloured cut-out.
    /// </summary>
    private sealed record LevelledItem(
        string Picture,
        PictureLevels Levels,
        Action<PictureLevels> Set,
        Func<CutOut> Plain,
        bool InList,
        ColourSettings Colours,
        Action<ColourSettings> SetColours,
        Func<CutOut> Uncoloured);

    /// <summary>
    /// Holds per-card UI flags; Picks is a plain list, so it raises nothing when it changes, and
    /// PicksChanged must be called afterwards to refresh its derived properties.
    /// </summary>
    public sealed class CardState : INotifyPropertyChanged
    {
        private bool _open;
        private bool _exports;

        public bool IsOpen
        {
            get => _open;
            set
            {
                // The equality guard keeps setting the same value from raising PropertyChanged.
                if (_open == value) return;
                _open = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsOpen)));
            }
        }

        public bool ExportsOpen
        {
            get => _exports;
            set
            {
                if (_exports == value) return;
                _exports = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ExportsOpen)));
            }
        }

        public bool PicksSleeve { get; set; }
        public string PickedFrom { get; set; }
        public int PickedCount => Picks.Count;
        /// <summary>
        /// Stitching needs at least two picks: one pick gives false, two give true.
        /// </summary>
        public bool CanStitchPicked => Picks.Count >= 2;
        /// <summary>
        /// PicksSleeve decides the stitch kind: with three picks and PicksSleeve true,
        /// CanStitchSleeve is true and CanStitchLabel is false.
        /// </summary>
        public bool CanStitchLabel => CanStitchPicked && !PicksSleeve;
        public bool CanStitchSleeve => CanStitchPicked && PicksSleeve;
        public string PickedText => $"{Picks.Count} pieces picked";
        public string StitchText => $"Stitch {Picks.Count} pieces";

        /// <summary>
        /// PicksSleeve has no notifying setter, so its effect on CanStitchLabel and CanStitchSleeve
        /// reaches bindings only when this method runs.
        /// </summary>
        public void PicksChanged()
        {
            foreach (var name in new[] { nameof(PickedCount), nameof(CanStitchPicked), nameof(CanStitchLabel), nameof(CanStitchSleeve), nameof(PickedText), nameof(StitchText) })
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public List<string> Picks { get; } = new List<string>();
    }

    public sealed class PieceRow : INotifyPropertyChanged
    {
        private bool _picked;
        private ImageSource _thumb;
        private bool _shown;

        public required string Name { get; init; }
        public required string Source { get; init; }
        public bool Present { get; init; }
        public bool Needed { get; init; }
        internal DiskSide Side { get; init; }
        internal FrameRef Frame { get; init; }
        internal PieceSlot? Slot { get; init; }
        internal bool Own { get; init; }
        internal string StitchSource { get; init; }
        internal bool OfSleeve { get; init; }
        /// <summary>
        /// Every input here is init-only, so whether a row can be picked is fixed once the row is
        /// built: it needs a stitch source and a present piece, and must be neither inside a stitch
        /// nor a stitch itself.
        /// </summary>
        public bool Pickable => StitchSource != null && Present && !InStitch && !IsStitch;
        public bool InStitch { get; init; }
        public bool Counts { get; set; }
        public bool IsFinished { get; set; }
        public bool IsStitch { get; init; }

        public bool IsPicked
        {
            get => _picked;
            set
            {
                if (_picked == value) return;
                _picked = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsPicked)));
            }
        }

        public ImageSource Thumb
        {
            get => _thumb;
            set
            {
                // This compares references, not content, so assigning a new image object with
                // identical pixels still raises PropertyChanged.
                if (ReferenceEquals(_thumb, value)) return;
                _thumb = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Thumb)));
            }
        }

        public bool IsShown
        {
            get => _shown;
            set
            {
                if (_shown == value) return;
                _shown = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsShown)));
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
    }

    internal sealed record ObjectCard(
        string Title,
        IReadOnlyList<PieceRow> Label,
        IReadOnlyList<PieceRow> Sides,
        string SideCaption,
        bool HasLabel,
        string Exports,
        IReadOnlyList<(string Name, PieceRow Piece)> Files)
    {
        /// <summary>
        /// Yields label rows before side rows, and only rows that have a slot.
        /// </summary>
        public IEnumerable<PieceRow> Slots => Label.Concat(Sides).Where(row => row.Slot.HasValue);
    }

    /// <summary>A label or side held on the pointer.</summary>
    private sealed record DraggedLabel(FrameRef Side, DiskFrame Frame);
    /// <summary>A cut card held on the pointer.</summary>
    private sealed record DraggedPiece(string Card, PieceSlot Slot);

    /// <summary>
    /// Pairs a cut-out with its stitch piece; an optional shown cut-out replaces Image for display
    /// only.
    /// </summary>
    private sealed class Laid
    {
        private CutOut _shown;
        private BitmapSource _picture;
        public Laid(CutOut image, StitchPiece piece, CutOut shown = null) { _shown = shown; Image = image; Piece = piece; }
        public CutOut Image { get; }
        public StitchPiece Piece { get; }
        /// <summary>
        /// The bitmap is built on first read, from the shown cut-out if one was given and otherwise
        /// from Image, and then reused.
        /// </summary>
        public BitmapSource Picture => _picture ??= (_shown ?? Image).AsPicture();
    }

    private sealed partial class Stitched
    {
        /// <summary>
        /// Join is a function, so the join is produced each time it is called rather than stored.
        /// </summary>
        public required Func<StitchJoin> Join { get; init; }
        public required string What { get; init; }
        public DiskRow Row { get; init; }
        public bool Sleeve { get; init; }
    }
}
