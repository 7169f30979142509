// Stand-in for ArchiveTools.Shared (the maker's library): named palettes and how they are shown, written from DiskScan's calls.
using ArchiveTools.Shared.Processing.Imaging;

namespace ArchiveTools.Shared.Processing;

/// <summary>One colour of a palette, locked when a remake must keep it.</summary>
public sealed record PaletteColour(Bgr Colour, bool Locked = false)
{
    public static PaletteColour Of(Bgr colour) => new(colour);
}

/// <summary>A palette the user made and named, kept in the job.</summary>
public sealed class NamedPalette
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = "";
    public List<PaletteColour> Colours { get; set; } = [];

    /// <summary>The locked colours, which a remake keeps.</summary>
    public IReadOnlyList<Bgr> LockedMatches() => [.. Colours.Where(c => c.Locked).Select(c => c.Colour)];

    /// <summary>The colours replaced by <paramref name="colours"/>; those locked before stay locked.</summary>
    public void Remake(IReadOnlyList<Bgr> colours)
    {
        var locked = LockedMatches();
        Colours = [.. colours.Select(c => new PaletteColour(c, locked.Contains(c)))];
    }

    /// <summary>Locks or unlocks one colour; true when it is now locked.</summary>
    public bool ToggleLock(int index)
    {
        var colour = Colours[index];
        Colours[index] = colour with { Locked = !colour.Locked };
        return !colour.Locked;
    }
}

/// <summary>One swatch of a shown palette.</summary>
public sealed record PaletteBlock
{
    public PaletteBlock(Bgr colour, bool locked) => (Colour, Locked) = (colour, locked);
    public Bgr Colour { get; }
    public bool Locked { get; }
}

/// <summary>A palette or swatch bar as the retouch tools show it; the key stays the same while it shows the same thing.</summary>
public sealed record PaletteShown(object Key, string Name, IReadOnlyList<PaletteBlock> Blocks, bool Editable = false, bool Islands = false)
{
    public static PaletteShown? Of(NamedPalette? palette)
        => palette is null ? null : new(palette.Id, palette.Name, [.. palette.Colours.Select(c => new PaletteBlock(c.Colour, c.Locked))], Editable: true);
}
