namespace DiskScan.Disks;

public static partial class TempStore
{
    /// <summary>
    /// Where the temp folder of the given name is: only a relative name that
    /// stays inside <paramref name="root"/> counts, anything else gives null.
    /// </summary>
    public static string? FolderOf(string root, string name)
    {
        if (string.IsNullOrWhiteSpace(name) || Path.IsPathRooted(name)) return null;

        var folder = Path.TrimEndingDirectorySeparator(Path.GetFullPath(Path.Combine(root, name)));
        // The trailing separator stops a sibling such as root "C:\T" passing for "C:\TX". A name
        // like "." or "..\x" resolves to the root itself or outside it, and gives null.
        var holder = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root)) + Path.DirectorySeparatorChar;

        return folder.StartsWith(holder, StringComparison.OrdinalIgnoreCase) ? folder : null;
    }

    /// <summary>
    /// Same test as FolderOf, made against the system's temp folder.
    /// </summary>
    public static bool IsFolderName(string? name)
        => FolderOf(Path.GetTempPath(), name) != null;

    /// <summary>
    /// A file this store made: its name starts with 32 lowercase hex digits and
    /// a .json file of that name lies beside it.
    /// </summary>
    public static bool IsMade(string path)
    {
        var leaf = Path.GetFileName(path);

        // A name shorter than 32 characters, or with any uppercase or non-hex character in the
        // first 32, is not one of ours.
        return leaf.Length >= 32 && !leaf.AsSpan(0, 32).ContainsAnyExcept("0123456789abcdef")
            && File.Exists(Path.Combine(Path.GetDirectoryName(path) ?? "", leaf[..32] + ".json"));
    }
}
