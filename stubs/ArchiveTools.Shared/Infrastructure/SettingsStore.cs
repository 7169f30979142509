// Stand-in for ArchiveTools.Shared (the maker's library): the JSON options settings and projects are written with, written from DiskScan's calls.
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ArchiveTools.Shared.Infrastructure;

public static class SettingsStore
{
    /// <summary>Indented, property names as declared, enums by name (numbers still read), not-a-number allowed.</summary>
    public static JsonSerializerOptions Options { get; } = Made();

    static JsonSerializerOptions Made()
    {
        var options = new JsonSerializerOptions
        {
            WriteIndented = true,
            NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals,
            Converters = { new JsonStringEnumConverter() },
        };
        options.MakeReadOnly(populateMissingResolver: true);
        return options;
    }
}
