// Stand-in for ArchiveTools.Shared (the maker's library): how shared code finds the running program's settings, written from DiskScan's calls.
using System.Reflection;
using System.Windows;

namespace ArchiveTools.Shared.Infrastructure;

/// <summary>The settings of the program running, found on its Application class.</summary>
internal static class RunningSettings
{
    /// <summary>The first static property of the program's Application class that holds scan settings; null with none.</summary>
    public static IScanSettings? Scan => Application.Current?.GetType()
        .GetProperties(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static)
        .Where(p => typeof(IScanSettings).IsAssignableFrom(p.PropertyType) && p.GetIndexParameters().Length == 0)
        .Select(p => p.GetValue(null)).OfType<IScanSettings>().FirstOrDefault();
}
