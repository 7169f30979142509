using DiskScan.Disks;

namespace DiskScan.Tests;

public sealed class DiskFoundTests : IDisposable
{
    readonly string _folder = Directory.CreateTempSubdirectory("found ").FullName;

    public void Dispose() => Directory.Delete(_folder, true);

    /// <summary>The stamp the Disks page keeps a picture's frames under (FramesOn): the picture's file and its glass.</summary>
    static string FramesOn(string path) => $"11|{DiskFound.Stamp(path)}||";

    [Fact]
    public void FramesFoundOnAPictureAreTakenAgainUntilThePictureChangesOrIsFoundAgain()
    {
        var path = Path.Combine(_folder, "Sheet.png");
        var job = new DisksJob();
        var before = FramesOn(path);
        File.WriteAllBytes(path, [1, 2, 3]);
        var on = FramesOn(path);
        var found = new FoundFrames { Frames = [new() { X = 50, Y = 60, Width = 90, Height = 94 }], AgainstGlass = true };

        Assert.NotEqual(before, on);
        Assert.False(DiskFound.TryKept(job, f => f.Frames, "Sheet.png", on, out _));
        DiskFound.Keep(job, f => f.Frames, "Sheet.png", on, found);
        found.Frames[0].X = 0;

        // Taken again under any case, as it was kept, and as a copy of its own.
        Assert.True(DiskFound.TryKept(job, f => f.Frames, "SHEET.png", on, out var kept));
        Assert.Equal(50, kept.Frames[0].X);
        kept.Frames.Clear();
        Assert.True(DiskFound.TryKept(job, f => f.Frames, "Sheet.png", on, out kept) && kept.Frames.Count == 1);

        File.WriteAllBytes(path, [1, 2, 3, 4]);
        Assert.False(DiskFound.TryKept(job, f => f.Frames, "Sheet.png", FramesOn(path), out _));

        // Find again forgets them, and a job with nothing found is as one that never found anything.
        DiskFound.Forget(job, "sheet.PNG");
        Assert.Null(job.Found);
        Assert.True(job.IsEmpty);
    }

    [Fact]
    public void ALabelIsReadOnlyOnceForTheSamePartAndAgainWhenThePartChanges()
    {
        var job = new DisksJob();
        var frame = new DiskFrame { X = 10, Y = 10, Width = 90, Height = 94 };
        var reads = 0;
        FoundLabel Read() => new() { Frame = new() { Width = 60 + ++reads }, TextTurns = 1 };
        string On(DiskFrame f) => DiskFound.PartOn(null, null, new(0, 0, 216, 297), f, 5);

        var first = DiskFound.Kept(job, f => f.Labels, "Sheet.png#0", On(frame), Read);
        var again = DiskFound.Kept(job, f => f.Labels, "Sheet.png#0", On(frame), Read);
        frame.Angle = 90;
        var turned = DiskFound.Kept(job, f => f.Labels, "Sheet.png#0", On(frame), Read);

        Assert.Equal((61, 61, 62), (first.Frame.Width, again.Frame.Width, turned.Frame.Width));
        Assert.Equal(2, reads);
    }
}
