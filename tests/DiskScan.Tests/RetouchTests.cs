/*
 * Round-trips a StitchJoin holding brush, clone and fill strokes through JSON with
 * SettingsStore.Options, and checks that nothing is lost and that a copy has its own stroke list.
 */
using System.Text.Json;
using ArchiveTools.Shared.Infrastructure;
using ArchiveTools.Shared.Processing;
using ArchiveTools.Shared.Processing.Imaging;
using DiskScan.Disks;

namespace DiskScan.Tests;

public class RetouchTests
{
    [Fact]
    public void AJoinsStrokesComeBackFromTheProjectFileAndItsCopyKeepsItsOwnList()
    {
        // One shape adds a triangle and the other subtracts a smaller one inside it; the brush and
        // fill strokes both use this selection as their region.
        List<SelectionShape> selection =
        [
            new([[new(0.1, 0.1), new(0.9, 0.1), new(0.5, 0.8)]], SelectionOp.Add, true, 4),
            new([[new(0.4, 0.3), new(0.6, 0.3), new(0.5, 0.5)]], SelectionOp.Subtract, false, 0),
        ];
        var join = new StitchJoin
        {
            Mode = StitchMode.Overlap,
            Strokes =
            {
                new(RetouchTool.Brush, [new(0.2, 0.2), new(0.3, 0.25)], 12, 0.5, 0.8, new Bgr(10, 20, 30), 600, null, selection, false, true),
                new(RetouchTool.Clone, [new(0.5, 0.5)], 30, 1, 1, Bgr.Black, 600, new NormPoint(0.1, 0.7), null, false, true),
                new(RetouchTool.Fill, [], 0, 1, 1, new Bgr(255, 255, 255), 300, null, selection, true, false),
            },
        };

        var text = JsonSerializer.Serialize(join, SettingsStore.Options);
        var read = JsonSerializer.Deserialize<StitchJoin>(text, SettingsStore.Options)!;

        // The quoted "Subtract" shows that enum values are written by name.
        Assert.Contains("\"Subtract\"", text);
        // Writing the read join again must give identical text, so every field survives the round
        // trip.
        Assert.Equal(text, JsonSerializer.Serialize(read, SettingsStore.Options));
        Assert.Equal(new NormPoint(0.1, 0.7), read.Strokes[1].Source);
        Assert.Equal(selection[0].Rings[0], read.Strokes[2].Region![0].Rings[0]);
        Assert.False(read.IsEmpty);

        var copy = read.Copy();
        // Removing a stroke from the copy must leave the original with all three, so Copy cannot
        // share the list.
        copy.Strokes.RemoveAt(2);
        Assert.Equal(3, read.Strokes.Count);
    }
}
