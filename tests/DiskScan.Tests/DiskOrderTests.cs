/*
 * Checks DiskOrder's list edits on a made-up sheet: which picked frames join the list and in what
 * order, and the 1-based numbers handed back by removing and marking. It also checks which entries
 * survive when the sheets change, and where a stitch goes.
 */
using DiskScan.Disks;

namespace DiskScan.Tests;

public class DiskOrderTests
{
    /// <summary>A sheet of four disks in two rows; read left to right they are 1, 0, then 2, 3.</summary>
    static readonly SheetOfDisks Sheet = new("s.png", [Frame(100, 10), Frame(10, 12), Frame(10, 100), Frame(100, 102)]);

    /// <summary>
    /// Frames are 50 mm squares; frames 0 and 1 lie 2 mm apart in height yet read as one row, left
    /// to right.
    /// </summary>
    static DiskFrame Frame(double x, double y) => new() { X = x, Y = y, Width = 50, Height = 50 };

    static DiskEntry On(int front, FrameRef? back = null) => new() { Front = new("s.png", front), Back = back };

    static StitchJoin Join(params string[] frames) => new()
    {
        Mode = StitchMode.Overlap, Levels = new(0, 90, 1), Pieces = [.. frames.Select(f => new StitchPiece { Source = "part:" + f })],
    };

    [Fact]
    public void FramesPickedOnASheetJoinTheListInReadingOrderLeavingOutThoseListedAlready()
    {
        // Frame 0 is already a front and frame 2 a back, so both count as listed.
        List<DiskEntry> disks = [On(0, back: new("s.png", 2))];

        // Of the picks 3, 0, 1, 2 only 1 and 3 are new. They come back in reading order, and the
        // two already listed are counted as skipped.
        var (add, skipped) = DiskOrder.ToAdd(disks, Sheet, [3, 0, 1, 2]);

        Assert.Equal([new("s.png", 1), new("s.png", 3)], add);
        Assert.Equal(2, skipped);
    }

    [Fact]
    public void RemovedEntriesGiveBackTheirNumbersInOrder()
    {
        List<DiskEntry> disks = [On(0), On(1), On(2)];
        var (first, second, third) = (disks[0], disks[1], disks[2]);

        // Entries are numbered from 1 in the list, and the numbers come back sorted whatever order
        // the entries are given in.
        Assert.Equal([1, 3], DiskOrder.Remove(disks, [third, first]));
        Assert.Equal([second], disks);
    }

    [Fact]
    public void MarkingFinishedChangesOnlyItemsThatAreNotStitchesAndNotSoAlready()
    {
        var stitch = new DiskEntry { Front = new("s.png", 2), Stitch = Join("s.png#2", "s.png#3") };
        List<DiskEntry> disks = [On(0), new() { Front = new("s.png", 1), Finished = true }, stitch];

        // Only the first item changes: the second is finished already and the stitch is not
        // marked. A second call changes nothing.
        Assert.Equal([1], DiskOrder.MarkFinished(disks, disks, true));
        Assert.True(disks[0].Finished);
        Assert.False(stitch.Finished);
        Assert.Empty(DiskOrder.MarkFinished(disks, disks, true));
        Assert.Equal([2], DiskOrder.MarkFinished(disks, [disks[1]], false));
    }

    [Fact]
    public void TheListKeepsWhatIsStillOnTheSheetsAndWhatIsOnPicturesNotReadYet()
    {
        var join = Join("s.png#0", "gone.png#0");
        var unread = new DiskEntry { Front = new("t.png", 0) };
        List<DiskEntry> job =
        [
            On(1, back: new("s.png", 9)), On(7), new() { Front = new("s.png", 8), Id = "new" }, unread,
            new() { Front = new("s.png", 0), Stitch = join }, new() { Front = new("gone.png", 0) },
        ];

        // Frame 9 is not on the sheet, so the first item loses its back, and frame 7 goes with its
        // item. The item with an id stays without its front, and t.png is not read yet, so its
        // item stays. The item wholly on gone.png goes.
        var kept = DiskOrder.Kept(job, [Sheet], name => name == "t.png");

        Assert.Equal(4, kept.Count);
        Assert.Equal((new FrameRef("s.png", 1), null), (kept[0].Front, kept[0].Back));
        Assert.Equal(("new", false), (kept[1].Id, kept[1].HasFront));
        Assert.Equal(unread.Front, kept[2].Front);
        // The stitch that lost a piece loses the looks made for the whole; the job's own is left as it was.
        Assert.Equal(["part:s.png#0"], kept[3].Stitch.Pieces.Select(p => p.Source));
        Assert.Equal((null, null), (kept[3].Stitch.Mode, kept[3].Stitch.Levels));
        // Kept works on a copy of the stitch.
        Assert.Equal((2, StitchMode.Overlap), (join.Pieces.Count, join.Mode));
    }

    [Fact]
    public void AStitchTakesThePlaceOfTheEntriesItJoinsUnlessAnotherItemHoldsAPiece()
    {
        List<DiskEntry> disks = [On(2), On(0), On(1)];
        var join = Join("s.png#0", "s.png#1");

        // The stitch takes the place of the first entry it joins, number 2, and the numbers of the
        // entries it replaced, 2 and 3, come back.
        var (entry, number, taken) = DiskOrder.AddStitch(disks, join)!.Value;

        Assert.Equal((2, new FrameRef("s.png", 0)), (number, entry.Front));
        Assert.Equal([2, 3], taken);
        Assert.Equal([On(2).Front, entry.Front], disks.Select(d => d.Front));
        // No stitch is made when another item holds one of its pieces, here as its back.
        Assert.Null(DiskOrder.AddStitch([On(3, back: new("s.png", 0))], Join("s.png#0")));
    }
}
