namespace DiskScan.Disks;

/// <summary>The file format finished items are exported in.</summary>
public enum ExportFormat { Png, Tiff, Jpg, Pdf }
