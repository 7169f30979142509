// Stand-in for ArchiveTools.Shared (the maker's library): the levels box with its histogram, written from DiskScan's calls.
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace ArchiveTools.Shared.Views;

/// <summary>
/// A picture's histogram with its black point, white point (0–255) and gamma under it, and buttons to pick the black or
/// the white point off the picture. <see cref="Changed"/> is raised when the person moves a level or a point is picked.
/// </summary>
public class LevelsControl : UserControl
{
    private readonly HistogramView _graph = new() { Height = 72, Margin = new Thickness(0, 0, 0, 4) };
    private readonly Slider _black = Level(0), _white = Level(255);
    // Gamma on a log scale: −1 to 1 is 0.1 to 10.
    private readonly Slider _gamma = new() { Minimum = -1, Maximum = 1, SmallChange = 0.01, LargeChange = 0.1 };
    private readonly TextBlock _said = new() { Margin = new Thickness(0, 2, 0, 2) };
    private readonly ToggleButton _pickBlack = new() { Content = "Pick black", Margin = new Thickness(0, 0, 6, 0), ToolTip = "Click on the picture, or drag a circle, for the shade that is to be black" };
    private readonly ToggleButton _pickWhite = new() { Content = "Pick white", ToolTip = "Click on the picture, or drag a circle, for the shade that is to be white" };
    private bool _setting;

    public LevelsControl()
    {
        var panel = new StackPanel();
        panel.Children.Add(_graph);
        panel.Children.Add(Row("Black", _black));
        panel.Children.Add(Row("Gamma", _gamma));
        panel.Children.Add(Row("White", _white));
        panel.Children.Add(_said);
        var picks = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 4, 0, 0) };
        picks.Children.Add(_pickBlack);
        picks.Children.Add(_pickWhite);
        panel.Children.Add(picks);
        Content = panel;
        foreach (var slider in new[] { _black, _white, _gamma })
            slider.ValueChanged += (_, _) => Moved(slider);
        _pickBlack.Click += (_, _) => Pick(_pickBlack, _pickWhite, false);
        _pickWhite.Click += (_, _) => Pick(_pickWhite, _pickBlack, true);
        Show();
    }

    /// <summary>The person moved a level, or a picked point set one.</summary>
    public event EventHandler? Changed;

    /// <summary>A pick was asked for: true the white point, false the black; null when it was called off.</summary>
    public event Action<bool?>? PickWanted;

    public int Black => (int)_black.Value;
    public int White => (int)_white.Value;
    public double Gamma => Math.Round(Math.Pow(10, _gamma.Value), 2);

    /// <summary>The count of pixels at each of the 256 shades, drawn behind the levels; null draws none.</summary>
    public long[]? Histogram
    {
        set => _graph.Counts = value;
    }

    /// <summary>Shows these levels without raising <see cref="Changed"/>.</summary>
    public void Set(int black, int white, double gamma)
    {
        _setting = true;
        _black.Value = Math.Clamp(black, 0, 255);
        _white.Value = Math.Clamp(white, 0, 255);
        _gamma.Value = Math.Log10(Math.Clamp(gamma, 0.1, 10));
        _setting = false;
        Show();
    }

    /// <summary>Ends a pick: both pick buttons let go.</summary>
    public void EndPick() => _pickBlack.IsChecked = _pickWhite.IsChecked = false;

    /// <summary>A point picked off the picture: the black or white level set to <paramref name="level"/>, as if moved by hand.</summary>
    public void PickedPoint(bool white, int level)
    {
        (white ? _white : _black).Value = Math.Clamp(level, 0, 255);
    }

    private static Slider Level(int value) => new() { Minimum = 0, Maximum = 255, Value = value, SmallChange = 1, LargeChange = 8, IsSnapToTickEnabled = true, TickFrequency = 1 };

    private static DockPanel Row(string name, Slider slider)
    {
        var row = new DockPanel { Margin = new Thickness(0, 1, 0, 1) };
        var label = new TextBlock { Text = name, Width = 48, VerticalAlignment = VerticalAlignment.Center };
        DockPanel.SetDock(label, Dock.Left);
        row.Children.Add(label);
        row.Children.Add(slider);
        return row;
    }

    private void Moved(Slider slider)
    {
        if (_setting) return;
        // Black stays under white.
        _setting = true;
        if (slider == _black && _black.Value >= _white.Value) _black.Value = Math.Max(0, _white.Value - 1);
        if (slider == _white && _white.Value <= _black.Value) _white.Value = Math.Min(255, _black.Value + 1);
        _setting = false;
        Show();
        Changed?.Invoke(this, EventArgs.Empty);
    }

    private void Pick(ToggleButton pressed, ToggleButton other, bool white)
    {
        other.IsChecked = false;
        PickWanted?.Invoke(pressed.IsChecked == true ? white : null);
    }

    private void Show()
    {
        _said.Text = string.Create(CultureInfo.CurrentCulture, $"Black {Black}   Gamma {Gamma:0.00}   White {White}");
        _graph.Marks = (Black, White);
    }

    /// <summary>The histogram, scaled by the square root of the counts so small ones show, with the two levels marked.</summary>
    private sealed class HistogramView : FrameworkElement
    {
        private long[]? _counts;
        private (int Black, int White) _marks = (0, 255);

        public long[]? Counts
        {
            set { _counts = value; InvalidateVisual(); }
        }

        public (int Black, int White) Marks
        {
            set { _marks = value; InvalidateVisual(); }
        }

        protected override void OnRender(DrawingContext dc)
        {
            double w = ActualWidth, h = ActualHeight;
            dc.DrawRectangle(Brushes.White, new Pen(Brushes.Gray, 1), new Rect(0, 0, w, h));
            if (_counts is { Length: > 0 } counts && counts.Max() is > 0 and var most)
            {
                var bars = new StreamGeometry();
                using (var g = bars.Open())
                {
                    g.BeginFigure(new Point(0, h), true, true);
                    for (int i = 0; i < counts.Length; i++)
                        g.LineTo(new Point((i + 0.5) * w / counts.Length, h - h * Math.Sqrt((double)counts[i] / most)), false, false);
                    g.LineTo(new Point(w, h), false, false);
                }
                bars.Freeze();
                dc.DrawGeometry(Brushes.DimGray, null, bars);
            }
            dc.DrawLine(new Pen(Brushes.Black, 1), new Point(_marks.Black * w / 255, 0), new Point(_marks.Black * w / 255, h));
            dc.DrawLine(new Pen(Brushes.Orange, 1), new Point(_marks.White * w / 255, 0), new Point(_marks.White * w / 255, h));
        }
    }
}
