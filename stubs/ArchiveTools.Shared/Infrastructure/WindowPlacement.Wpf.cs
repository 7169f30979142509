// Stand-in for ArchiveTools.Shared (the maker's library): keeping a window's place, written from DiskScan's calls.
using System.Text.Json;
using System.Windows;

namespace ArchiveTools.Shared.Infrastructure;

/// <summary>A window's place, size and maximised state, kept per kind of window under <see cref="AppPaths.Root"/>.</summary>
public static class WindowPlacement
{
    sealed record Placement(double Left, double Top, double Width, double Height, bool Maximised);

    static string FileOf(Window window) => Path.Combine(AppPaths.Root, $"window {window.GetType().Name}.json");

    /// <summary>Puts the window back where it was saved, when that is still on a screen.</summary>
    public static void Restore(Window window)
    {
        var file = FileOf(window);
        if (!File.Exists(file) || JsonSerializer.Deserialize<Placement>(File.ReadAllText(file), SettingsStore.Options) is not { } kept) return;
        var screen = new Rect(SystemParameters.VirtualScreenLeft, SystemParameters.VirtualScreenTop, SystemParameters.VirtualScreenWidth, SystemParameters.VirtualScreenHeight);
        if (!screen.IntersectsWith(new Rect(kept.Left, kept.Top, kept.Width, kept.Height))) return;
        (window.Left, window.Top, window.Width, window.Height) = (kept.Left, kept.Top, kept.Width, kept.Height);
        if (kept.Maximised) window.WindowState = WindowState.Maximized;
    }

    /// <summary>Keeps the window's place; a maximised window keeps the place it has when not maximised.</summary>
    public static void Save(Window window)
    {
        var bounds = window.WindowState == WindowState.Normal ? new Rect(window.Left, window.Top, window.ActualWidth, window.ActualHeight) : window.RestoreBounds;
        var kept = new Placement(bounds.Left, bounds.Top, bounds.Width, bounds.Height, window.WindowState == WindowState.Maximized);
        File.WriteAllText(FileOf(window), JsonSerializer.Serialize(kept, SettingsStore.Options));
    }
}
