// Stand-in for ArchiveTools.Shared (the maker's library): the list of a scanner's empty-glass profiles, written from DiskScan's calls.
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using ArchiveTools.Shared.Infrastructure;
using ArchiveTools.Shared.Processing.Imaging;

namespace ArchiveTools.Shared.Views;

/// <summary>
/// A scanner's empty glasses, as kept in the glass folder under <see cref="AppPaths.Root"/>: one picture per profile,
/// named "&lt;scanner id&gt; &lt;profile name&gt;" (the characters a file name cannot hold in the id made "_"). Each has a
/// box to mark it; <see cref="RemoveMarked"/> deletes the marked ones.
/// </summary>
public class GlassProfilesPanel : UserControl
{
    private readonly StackPanel _list = new();
    private readonly TextBlock _title = new() { FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 6), TextWrapping = TextWrapping.Wrap };
    private readonly List<(CheckBox Box, string Path)> _shown = [];

    public GlassProfilesPanel()
    {
        var panel = new StackPanel();
        panel.Children.Add(_title);
        panel.Children.Add(_list);
        Content = panel;
    }

    private static string Folder => Path.Combine(AppPaths.Root, "glass");

    /// <summary>Lists the profiles of the scanner known by <paramref name="scannerId"/>, the lids first.</summary>
    public void Show(string scannerId, string scannerName)
    {
        _list.Children.Clear();
        _shown.Clear();
        var invalid = Path.GetInvalidFileNameChars();
        string Safe(string id) => new string(id.Select(c => invalid.Contains(c) ? '_' : c).ToArray()) + " ";
        var prefix = Safe(scannerId);
        // The files of a scanner in the names file whose name starts with this one's and a space are that scanner's own.
        var names = Path.Combine(Folder, "scanners.json");
        var longer = (File.Exists(names) ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(names))?.Keys : null)?
            .Select(Safe).Where(p => p.Length > prefix.Length && p.StartsWith(prefix, StringComparison.Ordinal)).ToList() ?? [];
        var profiles = scannerId.Length == 0 || !Directory.Exists(Folder) ? []
            : Directory.EnumerateFiles(Folder)
                .Where(p => Path.GetFileNameWithoutExtension(p) is var stem && stem.StartsWith(prefix, StringComparison.Ordinal)
                    && !longer.Any(l => stem.StartsWith(l, StringComparison.Ordinal)) && Originals.IsImage(p))
                .OrderBy(p => Path.GetFileNameWithoutExtension(p)[prefix.Length..] switch { "lid open" => 0, "lid closed" => 1, _ => 2 })
                .ThenBy(File.GetLastWriteTime)
                .ToList();
        _title.Text = scannerId.Length == 0 ? "No scanner chosen yet."
            : profiles.Count == 0 ? $"{(scannerName.Length > 0 ? scannerName : scannerId)} has no empty glass kept."
            : $"Empty glasses of {(scannerName.Length > 0 ? scannerName : scannerId)}: tick those to remove on saving.";
        foreach (var path in profiles)
        {
            var name = Path.GetFileNameWithoutExtension(path)[prefix.Length..];
            if (name.StartsWith("lid ", StringComparison.Ordinal)) name = "L" + name[1..];
            var box = new CheckBox { Content = $"{name}, scanned {File.GetLastWriteTime(path):d MMMM yyyy}", Margin = new Thickness(0, 2, 0, 2) };
            _shown.Add((box, path));
            _list.Children.Add(box);
        }
    }

    /// <summary>Deletes the profiles marked for removal.</summary>
    public void RemoveMarked()
    {
        foreach (var (box, path) in _shown.Where(s => s.Box.IsChecked == true))
            File.Delete(path);
    }
}
