// Stand-in for ArchiveTools.Shared (the maker's library): the list of projects opened last, written from DiskScan's calls.
using System.Text.Json;

namespace ArchiveTools.Shared.Infrastructure;

/// <summary>The project folders opened last, the latest first, kept in recent.json under <see cref="AppPaths.Root"/>.</summary>
public static class RecentProjects
{
    const int Kept = 10;

    static string ListFile => Path.Combine(AppPaths.Root, "recent.json");

    /// <summary>The folders, the latest first; none when there is no list yet.</summary>
    public static IReadOnlyList<string> Load()
        => File.Exists(ListFile) ? JsonSerializer.Deserialize<List<string>>(File.ReadAllText(ListFile), SettingsStore.Options) ?? [] : [];

    /// <summary>Puts the folder first, once, and keeps the ten latest.</summary>
    public static void Add(string folder)
    {
        var full = Path.TrimEndingDirectorySeparator(Path.GetFullPath(folder));
        List<string> list = [full, .. Load().Where(f => !string.Equals(f, full, StringComparison.OrdinalIgnoreCase)).Take(Kept - 1)];
        File.WriteAllText(ListFile, JsonSerializer.Serialize(list, SettingsStore.Options));
    }
}
