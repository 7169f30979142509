namespace DiskScan.Disks;

public sealed partial record LayerShape
{
    /// <summary>The layer's picture: the base cut laid on the clear canvas where the shape puts it.</summary>
    public CutOut Apply(CutOut cut)
    {
        var pixels = new byte[Width * Height * 4];
        int from = Math.Max(0, -Left), to = Math.Min(cut.Width, Width - Left);
        for (var y = Math.Max(0, -Top); y < Math.Min(cut.Height, Height - Top) && to > from; y++)
            Array.Copy(cut.Pixels, (y * cut.Width + from) * 4, pixels, ((y + Top) * Width + from + Left) * 4, (to - from) * 4);
        return new CutOut(pixels, Width, Height, cut.Dpi);
    }
}
