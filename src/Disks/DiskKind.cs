namespace DiskScan.Disks;

/// <summary>What a found rectangle is: a disk, a face or label of one, or a sleeve.</summary>
public enum DiskKind
{
    Generic, Other, ThreeAndHalf, FiveAndQuarter, ThreeInch, Cartridge, CartridgeLabel,
    Tape, CassetteCase, Sleeve, SleeveBack, Spine, LabelFront, LabelBack,
}
