using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using DiskScan.Disks;
using Serilog;

namespace DiskScan.Views;

/// <summary>The Disks screen: the pictures down the left, the viewer with its tools and Levels
/// beside it, and on the right the objects built from the scanned pieces.</summary>
public partial class DisksView : System.Windows.Controls.UserControl
{
    /// <summary>What one piece's Status says for a part that was never worked (a back on a disk
    /// with no back scan) - it is mentioned, not listed as something to do.</summary>
    internal const string NotNeeded = "Not scanned — not needed";

    /// <summary>How many spare pictures the app holds RAM-ready: one per 4 GB of installed memory,
    /// and never fewer than one nor more than four.</summary>
    private static readonly int PicturesAtOnce =
        Math.Clamp((int)(GC.GetGCMemoryInfo().TotalAvailableMemoryBytes / (4L * 1024 * 1024 * 1024)), 1, 4);

    /// <summary>
    /// Starts out false.
    /// </summary>
    public static readonly DependencyProperty FinishedOpenProperty =
        DependencyProperty.Register(nameof(FinishedOpen), typeof(bool), typeof(DisksView), new PropertyMetadata(false));

    private static readonly ConcurrentDictionary<string, int> UprightLabels = new();

    // ── Removing pictures ─────────────────────────────────────────────

    /// <summary>The picked pictures go back to the shell to be removed, all at once.</summary>
    private void RemovePickedPictures()
    {
        var names = PictureList.SelectedItems.Cast<PictureItem>().Select(c => c.Name).ToList();
        // With nothing picked, the shell is not called at all. The names are copied into a list
        // first, so they are fixed before the removal starts.
        if (names.Count > 0)
            Shell?.RemovePictures(names);
    }

    /// <summary>Whether a stored frame key points at the scan with this name.</summary>
    internal static bool KeyOnScan(string? key, string name)
    {
        var frame = DisksJob.Parse(key);
        // A key that does not parse never matches. The scan name is compared ignoring case, so
        // "Disk1" and "disk1" count as the same scan.
        return frame is not null && string.Equals(frame.Scan, name, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>A spine, a generic piece or any label.</summary>
    internal static bool ObjectKind(DiskKind kind) =>
        kind is DiskKind.Spine or DiskKind.Generic || DiskSizes.IsLabel(kind);

    /// <summary>A piece row standing in for a part with no frame: its source says it is not needed.</summary>
    internal static PieceRow MissingPiece(string name, DiskSide side = DiskSide.Front) =>
        new() { Name = name, Side = side, Source = NotNeeded, Slot = PieceSlot.Front };

    /// <summary>A piece that belongs to the sleeve.</summary>
    internal static bool SleevePiece(PieceRow piece) =>
        piece.OfSleeve || piece.Side == DiskSide.Sleeve;

    /// <summary>The centre of a cut-out laid at a pixel offset, in millimetres.</summary>
    internal static (double X, double Y) CentreMm((CutOut Cut, int X, int Y) laid)
    {
        // Pixels per millimetre, since an inch is 25.4 mm. At 300 dpi that is about 11.81, so a
        // cut 600 px wide laid at X = 0 has its centre at 300 px, which is 25.4 mm.
        var perMm = laid.Cut.Dpi / 25.4;
        return ((laid.X + laid.Cut.Width / 2d) / perMm, (laid.Y + laid.Cut.Height / 2d) / perMm);
    }

    /// <summary>A stitched piece that still sits exactly where it was joined.</summary>
    internal static bool AtJoin(StitchPiece piece) =>
        Math.Abs(piece.X - piece.JoinedX) < 1e-6
        && Math.Abs(piece.Y - piece.JoinedY) < 1e-6
        && Math.Abs(piece.Angle - piece.JoinedAngle) < 1e-6;

    /// <summary>
    /// The same kinds as Types, but without the label kinds, Spine and Other.
    /// </summary>
    internal static readonly DiskKind[] ReadyTypes =
    [
        DiskKind.ThreeAndHalf, DiskKind.FiveAndQuarter, DiskKind.ThreeInch, DiskKind.Sleeve, DiskKind.SleeveBack,
        DiskKind.Tape, DiskKind.CassetteCase, DiskKind.Cartridge, DiskKind.Generic,
    ];
    /// <summary>
    /// Every kind, with each label listed next to the kind it belongs to.
    /// </summary>
    internal static readonly DiskKind[] Types =
    [
        DiskKind.ThreeAndHalf, DiskKind.FiveAndQuarter, DiskKind.ThreeInch,
        DiskKind.LabelFront, DiskKind.Spine, DiskKind.LabelBack, DiskKind.Sleeve, DiskKind.SleeveBack,
        DiskKind.Tape, DiskKind.CassetteCase, DiskKind.Cartridge, DiskKind.CartridgeLabel,
        DiskKind.Generic, DiskKind.Other,
    ];

    /// <summary>The kinds an object can be built from.</summary>
    internal static readonly DiskKind[] ObjectTypes =
    [
        DiskKind.ThreeAndHalf, DiskKind.FiveAndQuarter, DiskKind.ThreeInch,
        DiskKind.Tape, DiskKind.CassetteCase, DiskKind.Cartridge, DiskKind.Generic,
    ];

    private sealed class Ending : IDisposable
    {
        private Action? _end;
        public Ending(Action end) => _end = end;
        /// <summary>
        /// Runs the end action at most once; clearing it first means a second Dispose does nothing.
        /// </summary>
        public void Dispose() { _end?.Invoke(); _end = null; }
    }

    /// <summary>
    /// Pairs a part's display name with how to read and write it on a DiskEntry, so one code path
    /// can handle the back, spine and both sleeve sides.
    /// </summary>
    private readonly record struct PairedPart(string Name, Func<DiskEntry, FrameRef?> Get, Action<DiskEntry, FrameRef?> Set);

    private static readonly PairedPart Back = new("Back", d => d.Back, (d, r) => d.Back = r);
    private static readonly PairedPart Spine = new("Spine", d => d.Spine, (d, r) => d.Spine = r);
    private static readonly PairedPart SleeveFront = new("Sleeve front", d => d.SleeveFront, (d, r) => d.SleeveFront = r);
    private static readonly PairedPart SleeveBack = new("Sleeve back", d => d.SleeveBack, (d, r) => d.SleeveBack = r);

    /// <summary>Frames dragged off a picture onto the list: the picture's name and the frames'
    /// indexes.</summary>
    private sealed record DraggedFrames(string Picture, IReadOnlyList<int> Frames);

    /// <summary>One object in the list on the right, with its pieces.</summary>
    public sealed partial record DiskRow(DiskEntry Entry, int Number, string Title, string Size, bool Finished = false, string? Note = null)
    {
        /// <summary>
        /// Falls back to the front scan's name when no note is given.
        /// </summary>
        public string Where => Note ?? Entry.Front.Scan;

        public bool Typed { get; init; }

        /// <summary>
        /// A typed size gets a drop-down marker after it.
        /// </summary>
        public string SizeShown => Typed ? Size + "  ▾" : Size;

        public CardState Card { get; init; } = new();

        public IReadOnlyList<PieceRow> LabelPieces { get; init; } = [];

        public IReadOnlyList<PieceRow> SidePieces { get; init; } = [];

        public string SideCaption { get; init; } = "The disk";

        public string SideHeading => SideCaption.ToUpperInvariant();

        /// <summary>
        /// Empty until set.
        /// </summary>
        public string Exports { get; init; } = "";
    }
}
