namespace DiskScan.Disks;

/// <summary>What a disk's label is made of: its front only, front, spine and back in one
/// piece, or in three.</summary>
public enum LabelPieces { FrontOnly, OnePiece, ThreePieces }
