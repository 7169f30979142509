/*
 * Pairs a sheet's name with its scanned disc frames as an immutable record.
 */
using System.Collections.Generic;

namespace DiskScan.Disks;

/// <summary>
/// Record equality compares Frames by list reference, not by contents.
/// </summary>
public sealed record class SheetOfDisks(string Name, IReadOnlyList<DiskFrame> Frames);
