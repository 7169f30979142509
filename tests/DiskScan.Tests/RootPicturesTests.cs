using DiskScan.Processing;

namespace DiskScan.Tests;

/// <summary>Finding a folder's pictures and choosing those to add, on a project folder made for each test.</summary>
public sealed class RootPicturesTests : IDisposable
{
    const string Made = "0123456789abcdef0123456789abcdef";
    readonly string _root = Directory.CreateTempSubdirectory("Box 7 ").FullName;

    public void Dispose() => Directory.Delete(_root, true);

    string Put(string relative)
    {
        var path = RootPictures.Full(_root, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, [1, 2, 3]);
        return path;
    }

    [Fact]
    public void OpeningFindsTheListedPicturesAndAddingSkipsExportTempAndWhatTheTempStoreMade()
    {
        foreach (var name in new[] { "scan 10.png", "scan 2.png", "notes.txt", "sub/b.tif", "sub/export/c.jpg",
            "export/scan 1.png", "temp/kept.png", "sub/" + Made + ".png", "sub/" + Made + ".json" }) Put(name);

        // As OpenRoot lists what the project holds: each once, still there, in natural order.
        Assert.Equal(["scan 2.png", "scan 10.png", "sub/b.tif"],
            RootPictures.There(_root, ["sub/b.tif", "scan 10.png", "gone.png", "scan 2.png", "scan 10.png"]));
        // As the add dialog looks through the root: the export folder only where it sits at the root.
        Assert.Equal(["scan 2.png", "scan 10.png", "sub/b.tif", "sub/export/c.jpg"],
            RootPictures.Under(_root, _root, "temp").Select(p => RootPictures.Relative(_root, p)));
        // A temp name that leaves the root is no folder of the project's, and skips nothing.
        Assert.Contains(Path.Combine(_root, "temp", "kept.png"), RootPictures.Under(_root, _root, "../temp"));
    }

    [Fact]
    public void TheDialogOffersWhatTheProjectLacksAndARemovedPictureGoesBackToItsPlace()
    {
        var outside = Directory.CreateTempSubdirectory("Elsewhere ").FullName;
        try
        {
            foreach (var name in new[] { "a.png", "b.png", "c.png", "sub/d.png" }) Put(name);
            File.WriteAllBytes(Path.Combine(outside, "x.png"), [1]);
            File.WriteAllBytes(Path.Combine(outside, "y.png"), [1]);
            // a.png is listed, x.png was imported before, and c.png was dropped on the window.
            var pick = new PicturePick(_root, ["A.PNG", "imported/x.png"], ["c.png"]);

            pick.Show(_root, RootPictures.Under(_root, _root, "temp"));
            Assert.Equal(["b.png", "d.png"], pick.InFolder.Select(r => r.Name));
            Assert.Equal([Path.GetFileName(_root), "sub"], pick.InFolder.Select(r => r.Folder));

            pick.Add([pick.InFolder[1]]);
            pick.Remove([pick.ToAdd.Single(r => r.Name == "c.png")]);
            Assert.Equal(["b.png", "c.png"], pick.InFolder.Select(r => r.Name));

            pick.Show(outside, RootPictures.Under(outside, _root, "temp"));
            Assert.Equal(["y.png"], pick.InFolder.Select(r => r.Name));
            Assert.Equal(outside, pick.InFolder[0].Folder);
            pick.AddAll();
            // A picture of a folder no longer shown leaves the list to add without coming back.
            pick.Remove([pick.ToAdd.Single(r => r.Name == "d.png")]);
            Assert.Empty(pick.InFolder);
            Assert.Equal([Path.Combine(outside, "y.png")], pick.Chosen);
        }
        finally { Directory.Delete(outside, true); }
    }
}
