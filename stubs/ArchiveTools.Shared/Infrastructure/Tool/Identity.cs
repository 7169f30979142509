// Stand-in for ArchiveTools.Shared (the maker's library): the running tool's name, written from DiskScan's calls.
using System.Reflection;

namespace ArchiveTools.Shared.Infrastructure.Tool;

public static class Identity
{
    static Assembly Tool => Assembly.GetEntryAssembly() ?? typeof(Identity).Assembly;

    /// <summary>The tool's assembly name, as its folders are named.</summary>
    public static string Name => Tool.GetName().Name!;

    /// <summary>The tool's product name, or its assembly name when it gives none.</summary>
    public static string DisplayName => Tool.GetCustomAttribute<AssemblyProductAttribute>()?.Product is { Length: > 0 } product ? product : Name;
}
