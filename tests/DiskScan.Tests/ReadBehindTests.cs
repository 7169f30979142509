/*
 * Checks that ReadBehind reads added pictures one at a time in the order added. A name already
 * waiting is skipped whatever its case, and nothing is queued once the root getter gives null.
 */
using DiskScan.Processing;

namespace DiskScan.Tests;

public class ReadBehindTests
{
    [Fact]
    public async Task ReadsEachPictureOnceInTheOrderAddedAndOnlyForTheOpenProject()
    {
        string? root = "C:/scans";
        var read = new List<string>();
        var gate = new TaskCompletionSource();
        var behind = new ReadBehind(async (r, n) =>
        {
            // Holding a.tif's read open keeps b.tif waiting, so the skipped duplicate "B.TIF" can
            // be seen.
            if (n == "a.tif") await gate.Task;
            read.Add(n);
        }, () => root);

        var first = behind.Add("a.tif");
        await behind.Add("b.tif");
        await behind.Add("B.TIF");
        Assert.True(behind.IsWaiting("b.tif"));
        await behind.Add("c.tif");
        gate.SetResult();
        await first;
        Assert.Equal(["a.tif", "b.tif", "c.tif"], read);

        // With no root, d.tif is neither waiting nor read.
        root = null;
        await behind.Add("d.tif");
        Assert.Equal(0, behind.Waiting);
        Assert.Equal(3, read.Count);
    }
}
