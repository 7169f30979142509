/*
 * Saves and reads project files through ProjectStore in a fresh temp folder. A project worked on
 * the Disks page must read back whole and count as saved until changed. A missing, broken or
 * set-aside file gives a new project, and a renamed folder finds its only project file. An older
 * file has its frames' strokes copied to their labels.
 */
using ArchiveTools.Shared.Processing;
using ArchiveTools.Shared.Processing.Imaging;
using ArchiveTools.Shared.Scanning;
using DiskScan.Disks;
using DiskScan.Processing;

namespace DiskScan.Tests;

public sealed class ProjectFileTests : IDisposable
{
    /// <summary>
    /// The folder's own name, Box 7 with a random ending, is what the project file is named after.
    /// </summary>
    readonly string _root = Directory.CreateTempSubdirectory("Box 7 ").FullName;

    public void Dispose() => Directory.Delete(_root, true);

    static RetouchStroke Stroke(byte shade) => new(RetouchTool.Brush, [new(0.1, 0.2), new(0.3, 0.4)], 12, 0.5, 1, new Bgr(shade, 0, 0), 600, null, null, false, true);

    /// <summary>A project as the Disks page leaves it: marks, a list, found and hand-drawn frames, items, strokes, looks and a stitch.</summary>
    static Project Worked()
    {
        var project = new Project { Export = ExportFormat.Tiff, ScanFrames = [new ScanArea(5, 5, 100, 200)] };
        project.List(["Sheet 1.png", "sub/Sheet 2.png"]);
        project.SetMark("Sheet 1.png", PictureMark.Disks);
        // A found 3½" disk with one turn and a frame drawn by hand, so both kinds of frame go
        // through the file.
        var found = DiskFrame.Of(new FoundDisk(60, 60, 90, 94, 3, DiskKind.ThreeAndHalf) { Turns = 1 });
        var drawn = new DiskFrame { X = 200, Y = 60, Width = 80, Height = 80, ByHand = true };
        var job = project.Disks;
        job.Scans["Sheet 1.png"] = new() { ScannerId = "epson", Glass = new(0, 0, 216, 297), Frames = [found, drawn] };
        // The first item has its back on a picture in a subfolder; the second is a stitch whose
        // pieces come from both pictures.
        job.Disks = [new() { Front = new("Sheet 1.png", 0), Back = new("sub/Sheet 2.png", 0), Finished = true, FinishedPieces = ["front"], LabelIs = LabelPieces.OnePiece },
            new() { Front = new("Sheet 1.png", 1), Stitch = new() { Mode = StitchMode.Overlap, Pieces = [new() { Source = "part:Sheet 1.png#1", X = 3 }, new() { Source = "part:sub/Sheet 2.png#0" }] } }];
        job.Strokes["Sheet 1.png#0"] = [Stroke(9)];
        job.LabelStrokesOwn = true; // as painting sets it
        job.PictureStrokes["sub/Sheet 2.png"] = [Stroke(7)];
        job.Levels["Sheet 1.png#0"] = new(5, 95, 1.2);
        job.Colours["Sheet 1.png#1"] = new() { Mode = ColourMode.Grey, ReduceColours = true, Colours = 8 };
        job.OneLevels["label|Sheet 1.png#0"] = new(0, 90, 1);
        job.Palettes.Add(new() { Name = "Blues", Colours = [new(new Bgr(200, 0, 0), true)] });
        job.Stitches["label|Sheet 1.png#0"] = new() { Sections = [new() { Source = "part:Sheet 1.png#0", Level = 2 }] };
        job.Labels["Sheet 1.png#0"] = new() { X = 40, Y = 40, Width = 50, Height = 20 };
        job.LooksShared = true;
        // Found frames kept under a stamp, looked up again after reading with the name in another
        // case.
        DiskFound.Keep(job, f => f.Frames, "Sheet 1.png", "11|stamp", new FoundFrames { Frames = [found], AgainstGlass = true });
        return project;
    }

    [Fact]
    public void ASavedProjectReadsBackWholeAndCountsAsSavedUntilItChanges()
    {
        // With no project file in the folder yet, PathFor gives the name made from the folder's.
        var file = ProjectStore.PathFor(_root);
        var project = Worked();

        ProjectStore.Save(file, project);
        var (read, state) = ProjectStore.Load(file);

        Assert.Equal(Path.Combine(_root, Path.GetFileName(_root) + ".DiskScan"), file);
        // Saving leaves just the project file in the folder.
        Assert.Equal([file], Directory.GetFiles(_root));
        Assert.Equal(ProjectFileState.Read, state);
        // Serializing both and comparing the text checks everything at once, not just the fields
        // asserted below.
        Assert.Equal(ProjectStore.Serialize(project), ProjectStore.Serialize(read));
        Assert.True(ProjectStore.IsSaved(file, read, state));
        // Read back, the pictures are still matched whatever their case.
        Assert.Equal(PictureMark.Disks, read.MarkOf("SHEET 1.PNG"));
        Assert.Equal(2, read.Disks.Scans["sheet 1.png"].Frames.Count);
        Assert.True(DiskFound.TryKept(read.Disks, f => f.Frames, "SHEET 1.png", "11|stamp", out var kept) && kept.AgainstGlass);
        Assert.True(read.Disks.LooksShared);
        Assert.Equal(StitchMode.Overlap, read.Disks.Disks[1].Stitch.Mode);

        read.SetMark("sub/Sheet 2.png", PictureMark.Label);
        // One changed mark is enough for the project to count as unsaved.
        Assert.False(ProjectStore.IsSaved(file, read, state));
    }

    [Fact]
    public void AFileThatIsMissingOrDoesNotReadGivesANewProjectThatOnlyEmptyCountsAsSaved()
    {
        var file = ProjectStore.NamedFor(_root);
        Assert.Equal(ProjectFileState.Missing, ProjectStore.Load(file).State);
        // With no file, a project with nothing in it counts as saved.
        Assert.True(ProjectStore.IsSaved(file, new Project(), ProjectFileState.Missing));

        // Text that is not JSON and JSON that is just null both read as Unreadable, and each gives
        // an empty project.
        foreach (var text in new[] { "{ not json", "null" })
        {
            File.WriteAllText(file, text);
            var (project, state) = ProjectStore.Load(file);
            Assert.Equal(ProjectFileState.Unreadable, state);
            Assert.True(project.IsEmpty);
        }

        // A file set aside by a new project is not what the new project holds, so only an empty one counts as saved.
        ProjectStore.Save(file, Worked());
        var started = new Project();
        // Though the file holds a worked project, an empty new one counts as saved over it;
        // listing one picture ends that.
        Assert.True(ProjectStore.IsSaved(file, started, ProjectFileState.SetAside));
        started.List(["Sheet 3.png"]);
        Assert.False(ProjectStore.IsSaved(file, started, ProjectFileState.SetAside));
    }

    [Fact]
    public void ARenamedFolderOpensItsOnlyProjectFileButNeverGuessesAmongSeveral()
    {
        var other = Path.Combine(_root, "Old name.DiskScan");
        File.WriteAllText(other, "{}");
        // A single other .DiskScan file in the folder is opened whatever its name.
        Assert.Equal(other, ProjectStore.PathFor(_root));

        File.WriteAllText(Path.Combine(_root, "Older name.DiskScan"), "{}");
        // With two, PathFor falls back to the name made from the folder's rather than pick one.
        Assert.Equal(ProjectStore.NamedFor(_root), ProjectStore.PathFor(_root));
    }

    [Fact]
    public void AnOlderFileHasItsFramesStrokesCopiedForTheirLabelsOnce()
    {
        var file = ProjectStore.NamedFor(_root);
        var project = new Project();
        project.Disks.Disks = [new() { Front = new("a.png", 0), Back = new("a.png", 1) }];
        project.Disks.Strokes["a.png#0"] = [Stroke(1)];
        project.Disks.Strokes["a.png#1"] = [];
        // LabelStrokesOwn is not set here, so the file reads as an older one.
        ProjectStore.Save(file, project);

        var read = ProjectStore.Load(file).Project.Disks;

        // The front's strokes are copied to its label as an equal list but a separate one, so
        // painting one leaves the other. The back's empty list gets no label copy.
        Assert.Equal(read.Strokes["a.png#0"], read.Strokes["label|a.png#0"]);
        Assert.NotSame(read.Strokes["a.png#0"], read.Strokes["label|a.png#0"]);
        Assert.False(read.Strokes.ContainsKey("label|a.png#1"));
        // The flag is set on reading, so the copy is not made again.
        Assert.True(read.LabelStrokesOwn);
    }
}
