/*
 * Checks how a Project builds its picture list. When no list has been kept, the list comes from
 * the pictures already worked on. After that, names are added and removed with letter case
 * ignored, and marks and other settings survive a picture leaving the list.
 */
using DiskScan.Disks;
using DiskScan.Processing;

namespace DiskScan.Tests;

public class ProjectListTests
{
    /// <summary>An older project that kept no list: a mark, a found sheet, looks on a frame and a label, and frames the finder kept.</summary>
    static Project WorkedOn()
    {
        var project = new Project();
        project.SetMark("a.png", PictureMark.Disks);
        project.Disks.Scans["b.png"] = new() { Frames = [] };
        // The picture taken from this level key is expected to be "c#1.png", so only the trailing
        // "#0" is dropped and a '#' inside the name stays.
        project.Disks.Levels["c#1.png#0"] = new(0, 90, 1);
        // The stroke key yields "d.png": the part up to '|' and the trailing "#2" are both
        // dropped.
        project.Disks.Strokes["label|d.png#2"] = [];
        // The front "A.PNG" matches the marked "a.png" whatever its case, so only the back "e.png"
        // adds a picture.
        project.Disks.Disks = [new() { Front = new("A.PNG", 0), Back = new("e.png", 1) }];
        DiskFound.Keep(project.Disks, f => f.Frames, "f.png", "on", new FoundFrames());
        return project;
    }

    [Fact]
    public void AddedPicturesGoOnAfterThoseWorkedOnEachOnceWhateverTheirCase()
    {
        var project = WorkedOn();
        // The expected order is marks, found sheets, disk sides, strokes, levels, then frames the
        // finder kept.
        Assert.Equal(["a.png", "b.png", "e.png", "d.png", "c#1.png", "f.png"], project.ListedPictures());

        // As ChoosePictures and AddFiles do: those listed already are left out, then the rest listed.
        var added = project.NotListed(["B.png", "g.png", "h.png"]);
        // "G.PNG" duplicates "g.png" from added, so List must skip it.
        project.List([.. added, "G.PNG"]);

        Assert.Equal(["g.png", "h.png"], added);
        Assert.Equal(["a.png", "b.png", "e.png", "d.png", "c#1.png", "f.png", "g.png", "h.png"], project.Listed);
        Assert.False(project.IsEmpty);
    }

    [Fact]
    public void RemovedPicturesLeaveTheListButKeepWhatWasSetOnThem()
    {
        var project = WorkedOn();

        // Only "A.PNG" matches a listed picture, so one removal is counted.
        Assert.Equal(1, project.Unlist(["A.PNG", "not listed.png"]));

        Assert.DoesNotContain("a.png", project.ListedPictures());
        Assert.Contains("b.png", project.ListedPictures());
        // Unlisting leaves the mark set on the picture.
        Assert.Equal(PictureMark.Disks, project.MarkOf("a.png"));
        Assert.Empty(project.NotListed(["B.PNG"]));
    }

    [Fact]
    public void AMarkIsSetChangedAndClearedWhateverTheCase()
    {
        var project = new Project();
        project.SetMark("Sheet.png", PictureMark.Label);
        // Another case of the same name replaces the mark in the same entry, as the single entry
        // in Pictures shows.
        project.SetMark("SHEET.PNG", PictureMark.None);

        Assert.Equal(PictureMark.None, project.MarkOf("sheet.png"));
        Assert.Single(project.Pictures);

        // A null mark, unlike None, removes the entry, so the project is empty again.
        project.SetMark("sheet.PNG", null);
        Assert.Null(project.MarkOf("Sheet.png"));
        Assert.True(project.IsEmpty);
    }
}
