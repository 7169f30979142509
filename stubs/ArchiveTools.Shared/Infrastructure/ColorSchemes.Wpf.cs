// Stand-in for ArchiveTools.Shared (the maker's library): the colour scheme of windows, written from DiskScan's calls.
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;

namespace ArchiveTools.Shared.Infrastructure;

public static class ColorSchemes
{
    const int ImmersiveDarkMode = 20;

    /// <summary>Makes the window's title bar dark when its background is dark, light otherwise (Windows before 10 20H1 keeps its own).</summary>
    public static void TitleBar(Window window)
    {
        int dark = window.Background is SolidColorBrush { Color: var c } && c.R * 299 + c.G * 587 + c.B * 114 < 128_000 ? 1 : 0;
        DwmSetWindowAttribute(new WindowInteropHelper(window).EnsureHandle(), ImmersiveDarkMode, ref dark, sizeof(int));
    }

    [DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(IntPtr window, int attribute, ref int value, int size);
}
