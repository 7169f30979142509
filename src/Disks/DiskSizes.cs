/*
 * Sorts a rectangle measured in millimetres into a disk kind, gives the size a finished rectangle
 * of each kind should have, and names kinds for display. Kind tries the cartridge range first,
 * then the Sizes table within Tolerance, then the spine range, and otherwise returns Other. The Is
 * methods group kinds, and Name turns a kind and size into text.
 */
namespace DiskScan.Disks;

/// <summary>Known sizes, and what to say about a rectangle found.</summary>
public static class DiskSizes
{
    public const double ThreeAndHalfWidth  = 90, ThreeAndHalfHeight = 94;
    public const double FiveAndQuarter     = 133.35;
    /// <summary>
    /// Near applies this to each side on its own, so a 3½" match accepts a shorter side of 85 to 95
    /// and a longer side of 89 to 99.
    /// </summary>
    public const double Tolerance          = 5;     // mm either way

    // A spine: a thin label.
    public const double SpineThinnest  = 2;         // mm
    public const double SpineThickest  = 6;
    /// <summary>
    /// Kind accepts a spine whose longer side is from this to 95 inclusive and whose shorter side
    /// is from SpineThinnest to SpineThickest.
    /// </summary>
    public const double SpineShortest  = 30;

    // A sleeve.
    public const double SleeveWidth       = 146;    // mm
    public const double SleeveHeight      = 120;
    public const double SleeveFrontWidth  = 142;
    /// <summary>
    /// Sizes lists this as a second Sleeve entry, so either sleeve size classifies as Sleeve.
    /// </summary>
    public const double SleeveFrontHeight = 99;

    // A 3″ disk.
    public const double ThreeInchWidth  = 80;
    public const double ThreeInchHeight = 100;

    /// <summary>
    /// Sorting the sides makes the test ignore rotation; all bounds are inclusive, so 90 × 68 is a
    /// cartridge, while a cassette case at 69 × 108 fails because 108 exceeds CartridgeLongest.
    /// </summary>
    public static bool IsCartridge(double width, double height)
    {
        var narrow = Math.Min(width, height);
        var wide   = Math.Max(width, height);
        return narrow >= CartridgeNarrowest && narrow <= CartridgeWidest
            && wide   >= CartridgeShortest  && wide   <= CartridgeLongest;
    }

    /// <summary>The size a finished rectangle of a kind should be.</summary>
    public static (double Width, double Height) Ready(DiskKind kind) => kind switch
    {
        DiskKind.ThreeAndHalf  => (ThreeAndHalfWidth, ThreeAndHalfHeight),
        DiskKind.FiveAndQuarter=> (FiveAndQuarter, FiveAndQuarter),
        DiskKind.ThreeInch     => (ThreeInchWidth, ThreeInchHeight),
        DiskKind.Sleeve
        or DiskKind.SleeveBack => (SleeveWidth, SleeveHeight),
        DiskKind.Tape          => (TapeHeight, TapeWidth),
        DiskKind.CassetteCase  => (CassetteCaseWidth, CassetteCaseHeight),
        DiskKind.Cartridge     => (CartridgeWidth, CartridgeHeight),
        _                      => (GenericSide, GenericSide),
    };

    /// <summary>What is this rectangle, by its size?   A cartridge is tried first,
    /// then the known sizes, then a spine.</summary>
    public static DiskKind Kind(double width, double height)
    {
        var shorter = Math.Min(width, height);
        var longer  = Math.Max(width, height);
        // Checked before the table because ranges overlap: 67 × 100 is also near the tape size,
        // but it returns Cartridge.
        if (IsCartridge(width, height))                                  return DiskKind.Cartridge;
        // Width is compared with the shorter side, so table entries list the shorter side first.
        // The smallest worst-side error wins. Ties keep table order because OrderBy is stable, and
        // the nullable cast makes an empty result null rather than the enum's default.
        var known = Sizes.Where(s => Near(shorter, s.Width) && Near(longer, s.Height))
                         .OrderBy(s => Math.Max(Math.Abs(shorter - s.Width), Math.Abs(longer - s.Height)))
                         .Select(s => (DiskKind?)s.Kind)
                         .FirstOrDefault();
        if (known is { } k) return k;
        // Reached only when no table size is near.
        if (shorter is >= SpineThinnest and <= SpineThickest
         && longer  >= SpineShortest  && longer <= 95) return DiskKind.Spine;
        // Name gives Other its size-text fallback.
        return DiskKind.Other;
    }

    /// <summary>Whether a kind is a disk or one of its faces.</summary>
    public static bool IsDisk(DiskKind kind) =>
        kind is DiskKind.ThreeAndHalf or DiskKind.FiveAndQuarter or DiskKind.Cartridge
             || IsFace(kind);

    /// <summary>Whether a kind is a sleeve's front or back.</summary>
    public static bool IsSleeve(DiskKind kind) =>
        kind is DiskKind.Sleeve or DiskKind.SleeveBack;

    /// <summary>
    /// IsDisk also counts these faces as disks.
    /// </summary>
    public static bool IsFace(DiskKind kind) =>
        kind is DiskKind.ThreeInch or DiskKind.CartridgeLabel or DiskKind.CassetteCase;

    public static bool IsLabel(DiskKind kind) =>
        kind is DiskKind.LabelFront or DiskKind.LabelBack or DiskKind.CartridgeLabel;

    /// <summary>
    /// A difference of exactly Tolerance still counts as near.
    /// </summary>
    private static bool Near(double side, double disk) =>
        Math.Abs(side - disk) <= Tolerance;

    /// <summary>
    /// Entry order settles ties in Kind. CassetteCaseSpine with the case height maps a case seen
    /// edge-on to CassetteCase.
    /// </summary>
    private static readonly (DiskKind Kind, double Width, double Height)[] Sizes =
    [
        (DiskKind.ThreeAndHalf,   ThreeAndHalfWidth, ThreeAndHalfHeight),
        (DiskKind.FiveAndQuarter, FiveAndQuarter,    FiveAndQuarter),
        (DiskKind.Sleeve,         SleeveHeight,      SleeveWidth),
        (DiskKind.Sleeve,         SleeveFrontHeight, SleeveFrontWidth),
        (DiskKind.ThreeInch,      ThreeInchWidth,    ThreeInchHeight),
        (DiskKind.Tape,           TapeWidth,         TapeHeight),
        (DiskKind.CassetteCase,   CassetteCaseWidth,  CassetteCaseHeight),
        (DiskKind.CassetteCase,   CassetteCaseSpine, CassetteCaseHeight),
    ];

    // A cartridge.
    public const double CartridgeNarrowest  = 65.5;
    public const double CartridgeWidest    = 69;
    public const double CartridgeShortest   = 75;
    public const double CartridgeLongest    = 105;

    // A cassette case, and its spine.
    public const double CassetteCaseWidth  = 69;    // mm
    public const double CassetteCaseHeight = 108;
    public const double CassetteCaseSpine  = 17;
    /// <summary>
    /// Forwards the disk's own kind and measured size.
    /// </summary>
    public static string Name(FoundDisk disk) => Name(disk.Kind, disk.Width, disk.Height);

    public const double CartridgeWidth  = 69;
    public const double CartridgeHeight = 90;

    /// <summary>
    /// Ready gives a tape as 100 wide by 64 high, while Sizes lists it shorter side first.
    /// </summary>
    public const double TapeHeight = 100, TapeWidth = 64;
    /// <summary>
    /// Ready uses this square for any kind it does not list, such as Spine, Other or the labels.
    /// </summary>
    public const double GenericSide = 100;

    /// <summary>
    /// Kinds not listed here, such as Other, get the size text rounded to whole millimetres, so
    /// 50.4 × 12.6 becomes "Not a disk's size: 50 × 13 mm".
    /// </summary>
    public static string Name(DiskKind kind, double width, double height) => kind switch
    {
        DiskKind.ThreeAndHalf  => "3½\" disk",
        DiskKind.FiveAndQuarter=> "5¼\" disk",
        DiskKind.Spine         => "Label spine",
        DiskKind.Sleeve        => "Sleeve front",
        DiskKind.SleeveBack    => "Sleeve back",
        DiskKind.CassetteCase  => "Cassette case",
        DiskKind.CartridgeLabel=> "Cartridge label",
        DiskKind.ThreeInch     => "3\" disk",
        DiskKind.Tape          => "Cassette tape",
        DiskKind.Cartridge     => "Cartridge",
        DiskKind.LabelFront    => "Label front",
        DiskKind.LabelBack     => "Label back",
        DiskKind.Generic       => "Generic",
        _                      => $"Not a disk's size: {width:0} × {height:0} mm",
    };
}
