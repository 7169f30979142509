// Stand-in for ArchiveTools.Shared (the maker's library): the settings card choosing how scans are compressed, written from DiskScan's calls.
using System.Windows;
using System.Windows.Controls;
using ArchiveTools.Shared.Infrastructure;
using ArchiveTools.Shared.Scanning;

namespace ArchiveTools.Shared.Views;

/// <summary>
/// Chooses the compression of scans saved as TIFF, shown from the running program's scan settings; <see cref="Keep"/>
/// writes the choice back into them.
/// </summary>
public class ScanCompressionCard : UserControl
{
    private static readonly (ScanCompression Kind, string Text)[] Choices =
    [
        (ScanCompression.Default, "As the format saves it: CCITT4 for black and white, Zip otherwise"),
        (ScanCompression.Zip, "Zip"),
        (ScanCompression.Lzw, "LZW"),
        (ScanCompression.None, "None"),
    ];

    private readonly ComboBox _box = new() { ItemsSource = Choices.Select(c => c.Text).ToList(), Margin = new Thickness(0, 4, 0, 0) };

    public ScanCompressionCard()
    {
        var panel = new StackPanel { Margin = new Thickness(0, 8, 0, 0) };
        panel.Children.Add(new TextBlock { Text = "Compression of TIFF scans" });
        panel.Children.Add(_box);
        Content = panel;
        var kept = RunningSettings.Scan?.ScanCompression ?? ScanCompression.Default;
        _box.SelectedIndex = Math.Max(0, Array.FindIndex(Choices, c => c.Kind == kept));
    }

    /// <summary>Writes the compression chosen into the scan settings.</summary>
    public void Keep()
    {
        if (RunningSettings.Scan is { } settings)
            settings.ScanCompression = Choices[Math.Max(0, _box.SelectedIndex)].Kind;
    }
}
