using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;
using ArchiveTools.Shared.Processing;

namespace DiskScan.Disks;

/// <summary>
/// One stitched section of a track: the source scan it was cut from, the in-scan crop to use,
/// and a view brightness level.
/// </summary>
public sealed class StitchSection
{
    public string Source { get; set; } = "";
    public double Level { get; set; }
    public DiskFrame? Crop { get; set; }

    public StitchSection Copy() => new() { Source = Source, Crop = Crop?.Copy(), Level = Level };
}

/// <summary>
/// One scanned piece in stitch mode: the source it was cut from, where it was placed, and how
/// far it was moved or rotated since it was placed (Joined*, the placement last committed).
/// Levels and Colours (null = no wash) grade just this piece.
/// </summary>
public sealed class StitchPiece
{
    public string Source { get; set; } = "";
    public double X { get; set; }
    public double Y { get; set; }
    public double Angle { get; set; }
    public double JoinedX { get; set; }
    public double JoinedY { get; set; }
    public double JoinedAngle { get; set; }
    public PictureLevels? Levels { get; set; }
    public ColourSettings? Colours { get; set; }

    public StitchPiece Copy()
    {
        // MemberwiseClone copies every value field at once; Colours then gets its own copy, so
        // grading the copy leaves the original's wash alone.
        StitchPiece p = (StitchPiece)MemberwiseClone();
        p.Colours = Colours?.Copy();
        return p;
    }

    /// <summary>
    /// Each of X, Y and Angle may differ from its joined value by less than 1e-6 and still count as
    /// at the join, so rounding left after a move and its undo does not read as a change.
    /// </summary>
    public bool AtJoined =>
        Math.Abs(X - JoinedX) < 1e-6 && Math.Abs(Y - JoinedY) < 1e-6 && Math.Abs(Angle - JoinedAngle) < 1e-6;
}

/// <summary>
/// A join: the sections cut out of scans and stitched together to make one track, or the pieces
/// placed in stitch mode, together with the retouch strokes painted over the result.
/// </summary>
public sealed class StitchJoin
{
    /// <summary>
    /// Null means no sections have been cut. An empty list is not null, so IsEmpty reads it as
    /// something done.
    /// </summary>
    public List<StitchSection>? Sections { get; set; }
    public List<StitchPiece> Pieces { get; set; } = new();
    public List<RetouchStroke> Strokes { get; set; } = new();
    public StitchMode? Mode { get; set; }

    /// <summary>
    /// The stitched picture's overall grading, on top of each piece's own.
    /// </summary>
    public PictureLevels? Levels { get; set; }
    public ColourSettings? Colours { get; set; }

    /// <summary>
    /// True when nothing has been done yet: no sections, no pieces, no mode, no strokes and no
    /// grading.
    /// </summary>
    [JsonIgnore]
    public bool IsEmpty => Sections == null && Pieces.Count == 0 && !Mode.HasValue
        && Strokes.Count == 0 && Levels is null && Colours is null;

    /// <summary>
    /// Sections and Pieces are copied item by item, so editing a copy does not change this join.
    /// </summary>
    public StitchJoin Copy() => new()
    {
        Sections = Sections?.Select(s => s.Copy()).ToList(),
        Pieces = Pieces.Select(p => p.Copy()).ToList(),
        Mode = Mode,
        Strokes = Strokes.ToList(),
        Levels = Levels,
        Colours = Colours?.Copy()
    };
}
