// Stand-in for ArchiveTools.Shared (the maker's library): a piece's colour settings, written from DiskScan's calls.
using System.Text.Json;
using System.Text.Json.Serialization;
using ArchiveTools.Shared.Infrastructure;
using ArchiveTools.Shared.Processing.Imaging;

namespace ArchiveTools.Shared.Processing;

/// <summary>How a piece's colours are shown.</summary>
public enum ColourMode { Colour, Grey, BlackWhite }

/// <summary>What the colours are reduced to: a named palette (Colours is the same as ThisPalette), or a count of greys or colours.</summary>
public enum ReduceTarget { ThisPalette, Colours = ThisPalette, CountGrey, CountColours }

/// <summary>The groups of colour settings that can be given to other pieces.</summary>
public enum ColourGroup { Mode, Levels, Colours, Despeckle }

/// <summary>One reduced colour shown as another.</summary>
public sealed record ColourEdit(Bgr From, Bgr To);

/// <summary>The count and dither the locked colours were locked at.</summary>
public sealed record LockedAt(int Colours, bool Dither);

/// <summary>A piece's colour "look": its mode, the reduction of its colours (to a count or a palette), dither, locked colours and edits, and despeckling.</summary>
public sealed class ColourSettings
{
    public ColourMode Mode { get; set; }
    public bool ReduceColours { get; set; }
    public ReduceTarget ReduceTo { get; set; } = ReduceTarget.CountColours;
    /// <summary>How many colours to reduce to (see <see cref="PowerOfTwo"/>).</summary>
    public int Colours { get; set; } = 16;
    public bool Dither { get; set; }
    /// <summary>The Id of the palette reduced to.</summary>
    public string? Palette { get; set; }
    /// <summary>The colours of <see cref="Palette"/>, written out when the settings are resolved.</summary>
    public List<PaletteColour>? PaletteColours { get; set; }
    /// <summary>Only the palette's colours are used, none of the piece's own.</summary>
    public bool PaletteOnly { get; set; }
    public List<ColourEdit>? Edits { get; set; }
    public List<Bgr>? Locked { get; set; }
    public LockedAt? LockedAt { get; set; }
    /// <summary>Specks up to this size in pixels are taken out; 0 for none.</summary>
    public int Despeckle { get; set; }

    /// <summary>Asks for nothing: full colour, no reduction and no despeckling.</summary>
    [JsonIgnore] public bool IsNone => Mode == ColourMode.Colour && !ReduceColours && Despeckle == 0;

    public ColourSettings Copy()
    {
        var copy = (ColourSettings)MemberwiseClone();
        copy.PaletteColours = PaletteColours?.ToList();
        copy.Edits = Edits?.ToList();
        copy.Locked = Locked?.ToList();
        return copy;
    }

    /// <summary>A copy of these settings with one group's settings taken from <paramref name="from"/>.</summary>
    public ColourSettings WithGroup(ColourGroup group, ColourSettings from)
    {
        var made = Copy();
        var source = from.Copy();
        switch (group)
        {
            case ColourGroup.Mode:
                made.Mode = source.Mode;
                break;
            case ColourGroup.Colours:
                (made.ReduceColours, made.ReduceTo, made.Colours, made.Dither) = (source.ReduceColours, source.ReduceTo, source.Colours, source.Dither);
                (made.Palette, made.PaletteColours, made.PaletteOnly) = (source.Palette, source.PaletteColours, source.PaletteOnly);
                (made.Edits, made.Locked, made.LockedAt) = (source.Edits, source.Locked, source.LockedAt);
                break;
            case ColourGroup.Despeckle:
                made.Despeckle = source.Despeckle;
                break;
        }
        return made;
    }

    /// <summary>The settings as a string that changes whenever they do, or empty for none.</summary>
    public static string KeyOf(ColourSettings? colours)
        => colours is null || colours.IsNone ? "" : JsonSerializer.Serialize(colours, Compact);

    /// <summary>A count of colours made a power of two, the next at or above it, from 2 to 256.</summary>
    public static int PowerOfTwo(int count)
    {
        int power = 2;
        while (power < count && power < 256) power *= 2;
        return power;
    }

    static readonly JsonSerializerOptions Compact = new(SettingsStore.Options) { WriteIndented = false };
}

/// <summary>Locking colours of a reduction, so a new reduction keeps them.</summary>
public static class ColourLocks
{
    /// <summary>Locks <paramref name="colour"/>, or unlocks it when locked, recording the count and dither it was locked at; no locks left gives nulls.</summary>
    public static (List<Bgr>? Locked, LockedAt? LockedAt, bool Held) Toggle(IReadOnlyList<Bgr>? locked, LockedAt? lockedAt, Bgr colour, int colours, bool dither)
    {
        var list = locked?.ToList() ?? [];
        bool held = !list.Remove(colour);
        if (held) list.Add(colour);
        return list.Count == 0 ? (null, null, held) : (list, new LockedAt(colours, dither), held);
    }
}
