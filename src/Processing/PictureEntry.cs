namespace DiskScan.Processing;

/// <summary>What the project keeps for a picture: its mark.</summary>
public sealed class PictureEntry
{
    /// <summary>The picture's mark; a picture with no mark has no entry at all.</summary>
    public PictureMark? Mark { get; set; }
}
