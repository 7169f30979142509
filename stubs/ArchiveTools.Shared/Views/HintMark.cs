// Stand-in for ArchiveTools.Shared (the maker's library): the small "?" mark that shows a hint, written from DiskScan's calls.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace ArchiveTools.Shared.Views;

/// <summary>
/// A round "?" that shows its hint when pointed at or clicked. With <see cref="Copy"/> set, a click also puts that text
/// on the clipboard.
/// </summary>
public class HintMark : UserControl
{
    private readonly TextBlock _mark = new() { Text = "?", FontWeight = FontWeights.Bold, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
    private readonly Border _ring = new() { BorderThickness = new Thickness(1), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
    private readonly TextBlock _title = new() { FontWeight = FontWeights.SemiBold, Visibility = Visibility.Collapsed };
    private readonly TextBlock _text = new() { TextWrapping = TextWrapping.Wrap, MaxWidth = 360 };
    private readonly TextBlock _copied = new() { Text = "Copied.", FontStyle = FontStyles.Italic, Visibility = Visibility.Collapsed };
    private readonly ToolTip _tip = new();
    private string? _copy;

    public HintMark()
    {
        _ring.Child = _mark;
        _ring.SetBinding(Border.BorderBrushProperty, new System.Windows.Data.Binding(nameof(Foreground)) { Source = this });
        Content = _ring;
        Cursor = Cursors.Help;
        Background = Brushes.Transparent;
        var tip = new StackPanel();
        tip.Children.Add(_title);
        tip.Children.Add(_text);
        tip.Children.Add(_copied);
        _tip.Content = tip;
        ToolTip = _tip;
        ToolTipService.SetShowDuration(this, int.MaxValue);
        ToolTipService.SetInitialShowDelay(this, 200);
        XHeight = 9;
        MouseLeftButtonUp += (_, e) =>
        {
            if (_copy is not null) Clipboard.SetText(_copy);
            _copied.Visibility = _copy is null ? Visibility.Collapsed : Visibility.Visible;
            _tip.PlacementTarget = this;
            _tip.IsOpen = true;
            e.Handled = true;
        };
        MouseLeave += (_, _) =>
        {
            _tip.IsOpen = false;
            _copied.Visibility = Visibility.Collapsed;
        };
    }

    /// <summary>The hint shown.</summary>
    public string Hint
    {
        get => _text.Text;
        set => _text.Text = value;
    }

    /// <summary>The same as <see cref="Hint"/>, for setting from code.</summary>
    public string Text
    {
        set => Hint = value;
    }

    /// <summary>A bold line over the hint, if any.</summary>
    public string? HintTitle
    {
        get => _title.Text;
        set
        {
            _title.Text = value;
            _title.Visibility = string.IsNullOrEmpty(value) ? Visibility.Collapsed : Visibility.Visible;
        }
    }

    /// <summary>The height of the "?" in device-independent pixels; the ring is sized from it.</summary>
    public double XHeight
    {
        get => _ring.Width / 2;
        set
        {
            _mark.FontSize = value * 2 * 0.75;
            _ring.Width = _ring.Height = value * 2;
            _ring.CornerRadius = new CornerRadius(value);
        }
    }

    /// <summary>Text a click copies to the clipboard.</summary>
    public string? Copy
    {
        set
        {
            _copy = value;
        }
    }
}
