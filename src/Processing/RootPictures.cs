using ArchiveTools.Shared.Processing;
using DiskScan.Disks;
namespace DiskScan.Processing;

/// <summary>Finding pictures beneath a project's root and naming them by their path beneath it.</summary>
public static class RootPictures
{
    /// <summary>The folder at the root that worked pictures are written to.</summary>
    public const string ExportFolder = "export";

    /// <summary>The folder a picture from outside the root is kept under in the project.</summary>
    public const string ImportedFolder = "imported";

    /// <summary>The extensions taken for pictures.</summary>
    public static readonly string[] Extensions = [".tif", ".tiff", ".png", ".jpg", ".jpeg"];

    /// <summary>A picture, by its extension.</summary>
    public static bool IsPicture(string path) => Extensions.Contains(Path.GetExtension(path), StringComparer.OrdinalIgnoreCase);

    /// <summary>Every picture under a folder as full paths, sorted by name, leaving out the root's export folder and the temp folder; a folder that is not there gives none.</summary>
    public static IReadOnlyList<string> Under(string folder, string root, string? temp = null, CancellationToken stop = default)
    {
        if (!Directory.Exists(folder)) return [];
        root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root));
        // The export folder is skipped only where it sits at the root; the temp folder is skipped
        // only when it lies under the root.
        var skipped = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { Path.Combine(root, ExportFolder) };
        if (temp is not null && TempStore.FolderOf(root, temp) is { } held) skipped.Add(held);

        var found = new List<string>();
        var options = new EnumerationOptions { RecurseSubdirectories = false, IgnoreInaccessible = true, AttributesToSkip = FileAttributes.Hidden | FileAttributes.System };
        var pending = new Stack<string>();
        // Folders are walked from a stack, depth first, so the order found is not the order kept;
        // the sort at the end settles it.
        pending.Push(Path.TrimEndingDirectorySeparator(Path.GetFullPath(folder)));

        // Cancelling stops the walk but still returns, sorted, what was found so far.
        while (pending.Count > 0 && !stop.IsCancellationRequested)
        {
            var directory = pending.Pop();
            try
            {
                foreach (var file in Directory.EnumerateFiles(directory, "*", options))
                    if (IsPicture(file) && !TempStore.IsMade(file)) found.Add(file);

                foreach (var sub in Directory.EnumerateDirectories(directory, "*", options))
                    if (!skipped.Contains(Path.TrimEndingDirectorySeparator(sub))) pending.Push(sub);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        }

        found.Sort(NaturalComparer.Instance);
        return found;
    }

    /// <summary>Every picture beneath the root, wherever it is filed, as root-relative paths as the project keeps them, in the order the folder sorts them.</summary>
    public static IReadOnlyList<string> Enumerate(string root, string? temp = null)
    {
        // Unlike Under, a folder that cannot be read here ends the whole walk with its exception.
        var skip = temp is null ? null : TempStore.FolderOf(root, temp);
        if (!Directory.Exists(root)) return [];
        var found = new List<string>();
        var options = new EnumerationOptions { RecurseSubdirectories = false, IgnoreInaccessible = true, AttributesToSkip = FileAttributes.Hidden | FileAttributes.System };
        void Walk(string directory, bool atRoot)
        {
            foreach (var file in Directory.EnumerateFiles(directory, "*", options))
                if (IsPicture(file) && !TempStore.IsMade(file)) found.Add(Relative(root, file));
            foreach (var sub in Directory.EnumerateDirectories(directory, "*", options))
            {
                // The export folder holds what this tool wrote, and is left out at the root and nowhere else.
                if (atRoot && Path.GetFileName(sub).Equals(ExportFolder, StringComparison.OrdinalIgnoreCase)) continue;
                // The temp folder is compared by full path, and all beneath it is left out.
                if (skip is null || !Path.TrimEndingDirectorySeparator(Path.GetFullPath(sub)).Equals(skip, StringComparison.OrdinalIgnoreCase)) Walk(sub, atRoot: false);
            }
        }
        Walk(root, atRoot: true);
        found.Sort(NaturalComparer.Instance);
        return found;
    }

    /// <summary>Those of the given root-relative pictures whose files are still there, each once, sorted by name.</summary>
    public static IReadOnlyList<string> There(string root, IEnumerable<string> pictures)
    {
        var kept = new List<string>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var path in pictures)
            if (seen.Add(path) && File.Exists(Full(root, path))) kept.Add(path);
        kept.Sort(NaturalComparer.Instance);
        return kept;
    }

    /// <summary>A picture's path beneath the root, with the forward slashes the formats write whatever the machine's own separator is.</summary>
    public static string Relative(string root, string path) => Path.GetRelativePath(root, path).Replace('\\', '/');
    /// <summary>A root-relative path as a full path on this machine's own separators.</summary>
    public static string Full(string root, string relative) => Path.Combine(root, relative.Replace('/', Path.DirectorySeparatorChar));
    /// <summary>Whether a path is beneath the root, which is how a picture taken from elsewhere is told apart from one the project holds where it lies.</summary>
    public static bool IsUnder(string root, string path)
    {
        var relative = Path.GetRelativePath(root, Path.GetFullPath(path));
        // A relative path that is still rooted means another drive; one that starts with ".." lies
        // above the root. A folder named like "..x" is not taken for above.
        return !Path.IsPathRooted(relative) && relative != ".." && !relative.StartsWith(".." + Path.DirectorySeparatorChar, StringComparison.Ordinal);
    }
}
