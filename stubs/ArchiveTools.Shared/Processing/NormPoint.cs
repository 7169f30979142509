// Stand-in for ArchiveTools.Shared (the maker's library): a point in picture fractions, written from DiskScan's calls.
namespace ArchiveTools.Shared.Processing;

/// <summary>A point in 0..1 of a picture's width and height.</summary>
public readonly record struct NormPoint(double X, double Y);
