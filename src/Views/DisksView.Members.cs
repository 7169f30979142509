using System.Windows;
using System.Windows.Controls;
using ArchiveTools.Shared.Dialogs;
using ArchiveTools.Shared.Processing;
using DiskScan.Disks;

namespace DiskScan.Views;

public partial class DisksView
{
    public sealed partial record DiskRow
    {
        /// <summary>The card's key, which stays the same when the list is filled again.</summary>
        public string Key => CardKey(Entry);

        /// <summary>Not finished yet.</summary>
        public bool Warning => !Finished;
    }

    /// <summary>
    /// Lets go of a stitch in hand that is not in the list, asking first; a finalized one can be
    /// added to the list instead. False when it is kept in hand.
    /// </summary>
    public bool LetGoOfStitch()
    {
        if (_free is not { Listed: false } free) return true;
        var made = free.Join.Mode is not null;
        var answer = MessageDialog.Ask(Window.GetWindow(this), "Stitch", free.What + " is not in the list",
            made ? "Add to list keeps it; let go, it is lost." : "It is not finalized, so it cannot be added: let go, it is lost.",
            made ? "Add to list" : "Let go", made ? "Let go" : null, "Keep it");
        if (answer == Answer.Confirm && made)
        {
            AddFree();
            return free.Listed;
        }
        if (answer == Answer.Cancel) return false;
        _free = null;
        return true;
    }

    /// <summary>
    /// A side's stitched picture as it is shown, made when asked for; null when the side is not
    /// stitched. Strokes and levels are read now, as FreeMaker's are.
    /// </summary>
    private Func<CutOut>? StitchedMaker(DiskEntry entry, bool sleeve, bool strokes, bool levelled, bool coloured)
    {
        if (StitchedLooked(entry, sleeve, levelled, coloured) is not { } looked) return null;
        IReadOnlyList<RetouchStroke> painted = strokes ? StrokesOfStitch(entry, sleeve) : [];
        PictureLevels? levels = levelled ? SharedLevels(entry, sleeve) : null;
        return () =>
        {
            (CutOut cut, ColourSnap? snap) = looked() ?? throw new InvalidOperationException("There is nothing to join.");
            return DiskStrokes.PaintedOn(cut, CutMapping.Itself, DiskStrokes.Levelled(painted, levels), snap);
        };
    }

    /// <summary>Whether a label's or sleeve's stitch has begun: it has a mode, sections or pieces.</summary>
    internal static bool Stitching(StitchJoin? join) =>
        join is { } j && (j.Mode is not null || j.Sections is not null || j.Pieces.Count > 0);

    /// <summary>Whether a side's pieces are stitched into one picture.</summary>
    private bool IsStitched(DiskEntry entry, bool sleeve) => JoinOf(entry, sleeve)?.Mode is not null;

    /// <summary>Whether an item has something to export: a stitch, or a disk finished whole or in pieces.</summary>
    internal static bool IsFinished(DiskEntry entry) =>
        entry.Stitch is not null || entry.Finished || entry.FinishedPieces.Count > 0;

    /// <summary>Moves what a map keeps under one key to another.</summary>
    private static void Rename<T>(Dictionary<string, T> map, string was, string now)
    {
        if (map.Remove(was, out var kept)) map[now] = kept;
    }

    /// <summary>
    /// The slot offered first for a piece of this kind: the kind's own slot when it is free, else
    /// the first free one, else the first. With no taken slots given, those the disk holds count.
    /// </summary>
    private PieceSlot Suggested(DiskEntry target, DiskKind? kind, IReadOnlyList<PieceSlot> slots, Func<PieceSlot, bool>? taken)
    {
        taken ??= s => HeldIn(target, s) is not null;
        var free = slots.Where(s => !taken(s)).ToList();
        return kind is { } k && Piece(k) is { } own && free.Contains(own) ? own : free.Count > 0 ? free[0] : slots[0];
    }

    /// <summary>
    /// An entry's row in the list: its card, each piece told whether it is one of the card's files
    /// and finished, and the card's finished mark following its pieces.
    /// </summary>
    private DiskRow RowFor(DiskEntry d, int number, ExportFormat format, ref bool followed)
    {
        var card = CardFor(d, number, format);
        followed |= FollowPieces(d, card);
        var files = card.Files.Select(f => f.Piece).ToHashSet();
        foreach (var piece in card.Label.Concat(card.Sides))
        {
            piece.Counts = files.Contains(piece);
            piece.IsFinished = piece.Counts && PieceFinished(d, piece);
        }
        var kind = d.Kind ?? (d.HasFront && _sheets.ContainsKey(d.Front.Scan) ? (DiskKind?)FrameOf(d.Front).Kind : null);
        var stitch = d.Stitch is not null;
        return new DiskRow(d, number, card.Title, stitch ? card.SideCaption : kind is { } k ? TypeName(k) : "not read yet", stitch || d.Finished)
        {
            Typed = !stitch && kind is not null,
            Card = CardStateOf(d),
            LabelPieces = card.Label,
            SidePieces = card.Sides,
            SideCaption = card.SideCaption,
            Exports = card.Exports,
            HasLabelSwitch = !stitch && kind == DiskKind.ThreeAndHalf,
        };
    }

    /// <summary>
    /// The layer taken while a stitch's layers are shown, with its own levels and colours, which
    /// the stitch keeps; null when no layer is taken.
    /// </summary>
    private LevelledItem? LayerWithLevels()
    {
        if (_stitched is not { } st || !View.Stitching) return null;
        var taken = View.PaintedLayer >= 0 ? View.PaintedLayer : View.Taken;
        if (taken < 0 || taken >= st.Pieces.Count) return null;
        var laid = st.Pieces[taken];
        var piece = laid.Piece;
        return new(st.Key + "|" + piece.Source, piece.Levels, levels => { piece.Levels = levels; Keep(st); },
            () => laid.Image, false, piece.Colours, colours => { piece.Colours = colours; Keep(st); },
            () => Looked(laid.Image, new Look(piece.Levels, null)).Cut);
    }

    /// <summary>A section whose part is not there: nothing to make of it.</summary>
    private static SectionMaker Missing(StitchSection section, string what) =>
        new(section, what, "missing|" + section.Source, () => null!, _ => null!, () => null!);

    /// <summary>A section made of one part as it is, with the section's crop as its frame.</summary>
    private static SectionMaker Layer(StitchSection section, string what, string key, Func<CutOut> plain,
        Func<LayerSource> layer, Func<(double H, double V)>? at) =>
        new(section, what, key, plain,
            cut => section.Crop?.Copy() ?? new DiskFrame { Width = cut.Width * 25.4 / cut.Dpi, Height = cut.Height * 25.4 / cut.Dpi },
            () => DiskStitch.Cropped(plain(), section.Crop), at, null, null, layer);

    /// <summary>The flaps folded out of the sleeve's back, each with where its middle lies, in millimetres.</summary>
    private static List<(string Name, CutOut Shot, double H, double V)> SleeveFlapsOf(Lazy<List<(CutOut Cut, int Left, int Top)>> unfolded) =>
        [.. unfolded.Value.Skip(2).Select((p, i) =>
        {
            var (x, y) = CentreMm(p);
            return (DiskStitch.FlapPrefix + (i + 1), p.Cut, x, y);
        })];

    /// <summary>A strip of a label laid out from its own sections: its front, spine or back.</summary>
    private static bool IsStrip(StitchPiece piece) => piece.Source is DiskStitch.Front or DiskStitch.Spine or DiskStitch.Back;

    /// <summary>The files a piece of a card is written to.</summary>
    private static class ExportNames
    {
        /// <summary>A stitched sleeve is written as a printable PDF beside its picture, any other piece as its picture.</summary>
        public static string[] For(DiskSide side, string stem, string extension) =>
            side != DiskSide.Sleeve ? [stem + extension] : extension == ".pdf" ? [stem + ".pdf"] : [stem + ".pdf", stem + extension];
    }
}

/// <summary>Picking in the page's lists.</summary>
internal static class ListPicking
{
    /// <summary>Makes <paramref name="item"/> the list's only pick, whatever was picked before.</summary>
    public static void PickOnly(this ListBox list, object item)
    {
        list.SelectedItems.Clear();
        list.SelectedItem = item;
    }
}
