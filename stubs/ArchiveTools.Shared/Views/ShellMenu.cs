// Stand-in for ArchiveTools.Shared (the maker's library): the menu behind the title row's ☰ button, written from DiskScan's calls.
using System.Diagnostics;
using System.Windows.Controls;
using ArchiveTools.Shared.Infrastructure;

namespace ArchiveTools.Shared.Views;

/// <summary>
/// A ☰ menu: the items the window puts in it, then the tool's own, which opens the folder its settings, logs and glass
/// profiles are kept in. What the menu does is told through <see cref="Said"/>.
/// </summary>
public class ShellMenu : Menu
{
    private readonly MenuItem _top = new() { Header = "☰", ToolTip = "Menu", Padding = new System.Windows.Thickness(8, 2, 8, 2) };

    public ShellMenu() => Background = System.Windows.Media.Brushes.Transparent;

    /// <summary>A line for the window's status bar.</summary>
    public event Action<string>? Said;

    protected override void OnInitialized(EventArgs e)
    {
        base.OnInitialized(e);
        // The window's items are moved under the ☰ item, followed by the tool's own.
        var given = Items.Cast<object>().ToList();
        Items.Clear();
        foreach (var item in given) _top.Items.Add(item);
        if (given.Count > 0) _top.Items.Add(new Separator());
        var folder = new MenuItem { Header = "Open the data folder" };
        folder.Click += (_, _) => OpenDataFolder();
        _top.Items.Add(folder);
        Items.Add(_top);
    }

    private void OpenDataFolder()
    {
        try
        {
            var root = AppPaths.Root;
            Process.Start(new ProcessStartInfo { FileName = root, UseShellExecute = true });
            Said?.Invoke("Opened " + root);
        }
        catch (Exception e)
        {
            Said?.Invoke("The data folder could not be opened: " + e.Message);
        }
    }
}
