// Stand-in for ArchiveTools.Shared (the maker's library): the colour editor the toolbox's pickers share, written from DiskScan's calls.
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using ArchiveTools.Shared.Processing.Imaging;

namespace ArchiveTools.Shared.Views;

/// <summary>A colour edited by its hex code or its red, green and blue sliders.</summary>
internal sealed class ColourDial : StackPanel
{
    private readonly Rectangle _sample = new() { Height = 24, Stroke = Brushes.Gray, Margin = new Thickness(0, 0, 0, 4) };
    private readonly TextBox _hex = new() { Margin = new Thickness(0, 0, 0, 4) };
    private readonly Slider _r = Channel(), _g = Channel(), _b = Channel();
    private bool _setting;

    public ColourDial()
    {
        MinWidth = 200;
        Children.Add(_sample);
        Children.Add(_hex);
        foreach (var (name, slider) in new[] { ("R", _r), ("G", _g), ("B", _b) })
        {
            var row = new DockPanel();
            var label = new TextBlock { Text = name, Width = 16 };
            DockPanel.SetDock(label, Dock.Left);
            row.Children.Add(label);
            row.Children.Add(slider);
            Children.Add(row);
            slider.ValueChanged += (_, _) =>
            {
                if (!_setting) Value = new Bgr((byte)_b.Value, (byte)_g.Value, (byte)_r.Value);
            };
        }
        _hex.LostKeyboardFocus += (_, _) => Typed();
        _hex.KeyDown += (_, e) =>
        {
            if (e.Key != System.Windows.Input.Key.Enter) return;
            Typed();
            e.Handled = true;
        };
    }

    public Bgr Value
    {
        get => new((byte)_b.Value, (byte)_g.Value, (byte)_r.Value);
        set
        {
            _setting = true;
            (_r.Value, _g.Value, _b.Value) = (value.R, value.G, value.B);
            _setting = false;
            _hex.Text = Hsv.ToHex(value);
            _sample.Fill = new SolidColorBrush(Color.FromRgb(value.R, value.G, value.B));
        }
    }

    private static Slider Channel() => new() { Minimum = 0, Maximum = 255, SmallChange = 1, LargeChange = 16, IsSnapToTickEnabled = true, TickFrequency = 1, Width = 180 };

    private void Typed()
    {
        var text = _hex.Text.Trim().TrimStart('#');
        if (text.Length == 6 && int.TryParse(text, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var rgb))
            Value = new Bgr((byte)rgb, (byte)(rgb >> 8), (byte)(rgb >> 16));
        else
            Value = Value;
    }
}
