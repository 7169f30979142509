// Stand-in for ArchiveTools.Shared (the maker's library): where the tool keeps its own files, written from DiskScan's calls.

namespace ArchiveTools.Shared.Infrastructure;

public static class AppPaths
{
    /// <summary>The tool's folder under the user's application data, made when first asked for.</summary>
    public static string Root
    {
        get
        {
            var root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create), Tool.Identity.Name);
            Directory.CreateDirectory(root);
            return root;
        }
    }
}
