/*
 * Builds one job keyed the way the Disks page keys it: frames as "picture#n", label work under
 * "label|", and stitch pieces as "part:" or "picture:" sources. Then it checks what happens to
 * each kind of key when a picture is deleted and when one of its frames is removed.
 */
using ArchiveTools.Shared.Processing;
using DiskScan.Disks;
using DiskScan.Processing;

namespace DiskScan.Tests;

public class DisksJobTests
{
    static readonly PictureLevels Levels = new(5, 95, 1);

    /// <summary>
    /// A stitch with a mode and a stroke, so that losing a piece can be seen to clear both.
    /// </summary>
    static StitchJoin Join(params string[] sources) => new()
    {
        Mode = StitchMode.Abut, Strokes = [new(RetouchTool.Brush, [], 1, 1, 1, default, 300, null, null, false, true)],
        Pieces = [.. sources.Select(s => new StitchPiece { Source = s })],
    };

    /// <summary>Two sheets, a and b, with labels, strokes, looks, stitches and items on both.</summary>
    static DisksJob Job()
    {
        // The scans are keyed without regard to case, so a name in another case finds the same
        // scan.
        var job = new DisksJob
        {
            Scans = new(StringComparer.OrdinalIgnoreCase) { ["a.png"] = new() { Frames = [] }, ["b.png"] = new() { Frames = [] } },
            Labels = { ["a.png#0"] = new(), ["a.png#2"] = new(), ["b.png#2"] = new() },
            Strokes = { ["a.png#1"] = [], ["label|a.png#2"] = [], ["b.png#0"] = [] },
            Levels = { ["a.png#2"] = Levels, ["b.png#1"] = Levels },
            PictureStrokes = { ["a.png"] = [] },
            OneLevels = { ["label|a.png#2"] = Levels, ["label|new:x"] = Levels },
            Stitches =
            {
                ["label|a.png#2"] = Join("part:a.png#2"),
                ["label|b.png#0"] = Join("part:b.png#0", "part:a.png#1", "picture:a.png"),
            },
        };
        job.Disks =
        [
            new() { Front = new("a.png", 0) }, new() { Front = new("b.png", 0), Back = new("a.png", 2) },
            new() { Front = new("a.png", 2), Id = "kept" },
            new() { Front = new("b.png", 1), Stitch = Join("part:b.png#1", "part:a.png#1") },
        ];
        return job;
    }

    [Fact]
    public void ADeletedPictureTakesEverythingSetOnItOutOfTheProject()
    {
        var project = new Project { Disks = Job() };
        project.SetMark("a.png", PictureMark.Disks);

        // As MainWindow.DeletePictures does, the name in any case.
        project.SetMark("A.png", null);
        // Deleting a.png takes every key on it: frames, labels and stitches named after its
        // frames, and stitch pieces drawn from it. "label|new:x" names no picture and stays.
        project.Disks.ScanRemoved("A.png");
        var job = project.Disks;

        Assert.Equal(["b.png"], job.Scans.Keys);
        Assert.Equal(["b.png#2"], job.Labels.Keys);
        Assert.Equal(["b.png#0"], job.Strokes.Keys);
        Assert.Equal(["b.png#1"], job.Levels.Keys);
        Assert.Empty(job.PictureStrokes);
        Assert.Equal(["label|new:x"], job.OneLevels.Keys);
        // The stitch on a.png#2 goes with its key; the one on b.png#0 keeps only its piece from
        // b.png.
        Assert.Equal(["part:b.png#0"], job.Stitches.Single(s => s.Key == "label|b.png#0").Value.Pieces.Select(p => p.Source));
        Assert.Null(project.MarkOf("a.png"));

        // The item on a gone, the back taken off the item on b, the item with an id kept without its front, and the
        // stitched item losing its piece on a, with the mode and strokes made for both.
        Assert.Equal(3, job.Disks.Count);
        // The back on a.png goes and the front on b.png stays.
        Assert.Equal((new FrameRef("b.png", 0), null), (job.Disks[0].Front, job.Disks[0].Back));
        Assert.Equal(("kept", false), (job.Disks[1].Id, job.Disks[1].HasFront));
        // Once the stitch loses a piece, what was made for the whole is dropped: no mode and no
        // strokes.
        Assert.Equal((new FrameRef("b.png", 1), null, 0), (job.Disks[2].Front, job.Disks[2].Stitch.Mode, job.Disks[2].Stitch.Strokes.Count));
    }

    [Fact]
    public void ARemovedFrameTakesWhatWasSetOnItAndTheLaterFramesOfItsPictureMoveDown()
    {
        var job = Job();

        // Removing frame 1 of a.png drops what was keyed on it. a.png#2 becomes a.png#1 wherever
        // it appears: in keys, stitch sources, fronts and backs. b.png's frames keep their
        // numbers.
        job.FrameRemoved("a.png", 1);

        Assert.Equal(["a.png#0", "a.png#1", "b.png#2"], job.Labels.Keys);
        Assert.Equal(["label|a.png#1", "b.png#0"], job.Strokes.Keys);
        Assert.Equal(["a.png#1", "b.png#1"], job.Levels.Keys);
        Assert.Equal(["label|a.png#1", "label|new:x"], job.OneLevels.Keys);
        Assert.Equal(["part:a.png#1"], job.Stitches["label|a.png#1"].Pieces.Select(p => p.Source));
        // picture:a.png names the whole picture, not a frame, so it stays.
        Assert.Equal(["part:b.png#0", "picture:a.png"], job.Stitches["label|b.png#0"].Pieces.Select(p => p.Source));
        // The fourth item, a stitch fronted by b.png#1, keeps its place and front.
        Assert.Equal([new FrameRef("a.png", 0), new("b.png", 0), new("a.png", 1), new("b.png", 1)], job.Disks.Select(d => d.Front));
        Assert.Equal(new FrameRef("a.png", 1), job.Disks[1].Back);
    }
}
