// Stand-in for ArchiveTools.Shared (the maker's library): the list of projects opened last, written from DiskScan's calls.
using System.Text.Json;

namespace ArchiveTools.Shared.Infrastructure;

/// <summary>The project folders opened last, the latest first, kept in recent.json under <see cref="AppPaths.Root"/>.</summary>
public static class RecentProjects
{
    const int Kept = 10;

    static string File => Path.Combine(AppPaths.Root, "recent.json");

    /// <summary>The folders, the latest first; none when the list is missing or cannot be read.</summary>
    public static IReadOnlyList<string> Load()
    {
        if (!System.IO.File.Exists(File)) return [];
        try { return JsonSerializer.Deserialize<List<string>>(System.IO.File.ReadAllText(File), SettingsStore.Options) ?? []; }
        catch (JsonException) { return []; }
    }

    /// <summary>Puts the folder first, once, and keeps the ten latest.</summary>
    public static void Add(string folder)
    {
        var full = Path.TrimEndingDirectorySeparator(Path.GetFullPath(folder));
        List<string> list = [full, .. Load().Where(f => !string.Equals(f, full, StringComparison.OrdinalIgnoreCase)).Take(Kept - 1)];
        System.IO.File.WriteAllText(File, JsonSerializer.Serialize(list, SettingsStore.Options));
    }
}
