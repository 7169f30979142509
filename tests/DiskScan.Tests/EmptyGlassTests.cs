/*
 * Checks how glass profiles are kept for one scanner: starting over with two lid scans, and adding
 * named profiles. It also checks that a scanner whose id only starts the same way is left alone,
 * and that removing takes only the glass folder's own files.
 */
using ArchiveTools.Shared.Scanning;
using DiskScan.Disks;

namespace DiskScan.Tests;

/// <summary>The empty-glass profiles the glass wizard keeps, under AppPaths.Root/glass, for a test scanner whose profiles each test starts and ends without.</summary>
public sealed class EmptyGlassTests : IDisposable
{
    readonly ScannerInfo _scanner = new("DiskScan test scanner", "Test scanner");

    /// <summary>
    /// Clearing in the constructor too means a test starts without profiles left by one that
    /// stopped halfway.
    /// </summary>
    public EmptyGlassTests() => Dispose();

    static ScannedPicture Picture(string extension) => new([1, 2, 3], extension);

    public void Dispose()
    {
        foreach (var profile in EmptyGlass.Profiles(_scanner.Id)) EmptyGlass.Remove(profile);
    }

    [Fact]
    public void StartingOverKeepsBothLidsInPlaceOfEveryOtherProfile()
    {
        EmptyGlass.SaveProfile(_scanner, "Cutting mat", Picture(".png"));
        // A profile saved under another name does not, alone, make the scanner count as having
        // profiles.
        Assert.False(EmptyGlass.HasProfiles(_scanner.Id));

        EmptyGlass.StartOver(_scanner, Picture(".png"), Picture(".tif"));
        // The second start over replaces the first, so the closed lid's profile ends up as .png,
        // not .tif, and the cutting mat is gone.
        EmptyGlass.StartOver(_scanner, Picture(".png"), Picture(".png"));

        Assert.True(EmptyGlass.HasProfiles(_scanner.Id));
        Assert.Equal(["Lid open", "Lid closed"], EmptyGlass.List(_scanner.Id).Select(p => p.Name));
        Assert.EndsWith(" lid closed.png", EmptyGlass.Profile(_scanner.Id, Lid.Closed));
    }

    [Fact]
    public void AddingRefusesANameTakenInAnyCaseAndSuggestsAFreeOne()
    {
        EmptyGlass.StartOver(_scanner, Picture(".png"), Picture(".png"));
        var suggested = EmptyGlass.SuggestedName(_scanner.Id);
        EmptyGlass.SaveProfile(_scanner, suggested, Picture(".png"));

        // With two profiles kept, the suggestion is Background 3; once that is saved, it is
        // Background 4.
        Assert.Equal("Background 3", suggested);
        // Names are refused whatever their case and with spaces round them; "Mat." is refused
        // while "Mat" is free.
        Assert.NotNull(EmptyGlass.NameRefused(_scanner.Id, "lid OPEN"));
        Assert.NotNull(EmptyGlass.NameRefused(_scanner.Id, " background 3 "));
        Assert.NotNull(EmptyGlass.NameRefused(_scanner.Id, "Mat."));
        Assert.Null(EmptyGlass.NameRefused(_scanner.Id, "Mat"));
        Assert.Equal("Background 4", EmptyGlass.SuggestedName(_scanner.Id));
        Assert.Equal(["Lid open", "Lid closed", "Background 3"], EmptyGlass.List(_scanner.Id).Select(p => p.Name));
    }

    [Fact]
    public void StartingOverLeavesTheProfilesOfAScannerWhoseNameStartsWithThisOnes()
    {
        // An id that starts with this scanner's id; starting over for the shorter one must not
        // take its profiles.
        var longer = new ScannerInfo(_scanner.Id + " V2", "Test scanner V2");
        try
        {
            EmptyGlass.StartOver(longer, Picture(".png"), Picture(".png"));
            EmptyGlass.StartOver(_scanner, Picture(".png"), Picture(".png"));

            Assert.True(EmptyGlass.HasProfiles(longer.Id));
            Assert.Equal(["Lid open", "Lid closed"], EmptyGlass.List(_scanner.Id).Select(p => p.Name));
        }
        finally
        {
            // Dispose clears only the test scanner's own profiles, so this one is cleared here.
            foreach (var profile in EmptyGlass.Profiles(longer.Id)) EmptyGlass.Remove(profile);
        }
    }

    [Fact]
    public void RemoveTakesOnlyTheGlassFoldersOwnFiles()
    {
        // A file named as a profile would be, but in the temp folder rather than the glass folder.
        var outside = Path.Combine(Path.GetTempPath(), _scanner.Id + " lid open.png");
        File.WriteAllBytes(outside, [1]);
        try
        {
            EmptyGlass.Remove(outside);
            Assert.True(File.Exists(outside));
        }
        finally { File.Delete(outside); }
    }
}
