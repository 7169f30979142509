namespace DiskScan.Views;

/// <summary>What is being done on a picture in the list: nothing, reading it, or waiting to.</summary>
public enum PictureWork { None, Reading, Waiting }
