namespace DiskScan.Processing;

/// <summary>What a picture was marked as holding.</summary>
public enum PictureMark { None, Disks, Label, Sleeve }
