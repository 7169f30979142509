using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using ArchiveTools.Shared.Scanning;
using DiskScan.Views;

namespace DiskScan.Dialogs;

/// <summary>
/// Shows a preview scan of the glass with the frames found on it, lets the selected frame's size
/// be changed, and asks for another preview or for the whole scan.
/// </summary>
public partial class PreviewWindow : Window
{
    /// <summary>Preview asked for.</summary>
    public event Action? PreviewWanted;

    /// <summary>Scan everything asked for.</summary>
    public event Action? ScanWanted;

    public PreviewWindow()
    {
        InitializeComponent();
    }

    /// <summary>
    /// The frames the preview found have been moved or corrected.
    /// </summary>
    public event EventHandler<IReadOnlyList<ScanArea>>? FramesChanged
    {
        // Handlers attach straight to the glass view, so the sender they receive is the GlassView,
        // not this window.
        add => Glass.FramesChanged += value;
        remove => Glass.FramesChanged -= value;
    }

    /// <summary>Shows the whole glass with the places an automatic read found.</summary>
    public void Show(Size glass, BitmapSource picture, IReadOnlyList<ScanArea> frames) =>
        Glass.Show(glass, picture, frames);

    /// <summary>Shows more of the glass, under what is already there.</summary>
    public void ShowPicture(BitmapSource picture) => Glass.ShowPicture(picture);

    /// <summary>
    /// Says what the preview is doing, and while it is busy, scanning and previewing cannot be asked for.
    /// </summary>
    public void ShowState(string text, bool busy)
    {
        StateText.Text = text;
        // Both buttons turn off together while busy, so neither a second preview nor a scan can be
        // asked for while one is running.
        ScanButton.IsEnabled = !busy;
        PreviewButton.IsEnabled = !busy;
    }

    private void OnPreview(object sender, RoutedEventArgs e) => PreviewWanted?.Invoke();
    private void OnScan(object sender, RoutedEventArgs e) => ScanWanted?.Invoke();

    /// <summary>
    /// Shows the selected frame's size for changing, or hides it when none is selected.
    /// </summary>
    private void OnSelectedChanged(object? sender, EventArgs e)
    {
        if (Glass.Selected is not ScanArea area)
        {
            // Hidden rather than Collapsed keeps the row's height, so the glass below does not
            // shift each time the selection comes and goes.
            SizeGroup.Visibility = Visibility.Hidden;
            return;
        }
        SizeGroup.Visibility = Visibility.Visible;
        // If setting Value raises ValueChanged, OnSizeTyped runs and writes the same size back to
        // the frame.
        WidthBox.Value = area.Width;
        HeightBox.Value = area.Height;
    }

    /// <summary>Applies a size written out to the selected frame.</summary>
    private void OnSizeTyped(object? sender, EventArgs e)
    {
        if (Glass.Selected is not ScanArea area) return;
        // Only the side whose box changed is taken from its box. The other side comes from the
        // frame as it is now.
        if (sender == WidthBox) Glass.SetSelectedSize(WidthBox.Value, area.Height);
        else Glass.SetSelectedSize(area.Width, HeightBox.Value);
    }
}
