// Stand-in for ArchiveTools.Shared (the maker's library): the editor of a piece's look (mode, levels, colours, despeckling), written from DiskScan's calls.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using ArchiveTools.Shared.Processing;
using ArchiveTools.Shared.Processing.Imaging;

namespace ArchiveTools.Shared.Views;

/// <summary>
/// A piece's look in four groups that fold: its mode, its levels, its colours (reduced to a count of colours or
/// greys, or to a named palette, dithered or not) and its despeckling. Each change the person makes raises
/// <see cref="Changed"/> with the settings as they now stand; the buttons ask for what the page does.
/// </summary>
public class ColourPanel : UserControl
{
    private static readonly int[] Counts = [2, 4, 8, 16, 32, 64, 128, 256];
    private static readonly (ColourMode Mode, string Text)[] Modes = [(ColourMode.Colour, "Colour"), (ColourMode.Grey, "Grey"), (ColourMode.BlackWhite, "Black and white")];
    private static readonly (ReduceTarget To, string Text)[] Targets = [(ReduceTarget.CountColours, "Colours"), (ReduceTarget.CountGrey, "Greys"), (ReduceTarget.ThisPalette, "A palette")];

    private readonly Dictionary<ColourGroup, Expander> _groups = [];
    private readonly List<Button> _applies = [];
    private readonly ComboBox _mode = Choice(Modes.Select(m => m.Text));
    private readonly CheckBox _reduce = new() { Content = "Reduce the colours" };
    private readonly ComboBox _target = Choice(Targets.Select(t => t.Text));
    private readonly ComboBox _count = Choice(Counts.Select(c => c.ToString()));
    private readonly ComboBox _palette = new() { Margin = new Thickness(0, 2, 0, 2) };
    private readonly CheckBox _paletteOnly = new() { Content = "Palette colours only" };
    private readonly CheckBox _dither = new() { Content = "Dither" };
    private readonly WrapPanel _swatches = new() { Margin = new Thickness(0, 4, 0, 0) };
    private readonly Slider _despeckle = new() { Minimum = 0, Maximum = 10, IsSnapToTickEnabled = true, TickFrequency = 1, TickPlacement = System.Windows.Controls.Primitives.TickPlacement.BottomRight };
    private readonly StackPanel _paletteRow = new(), _countRow = new();
    private IReadOnlyList<NamedPalette> _palettes = [];
    private ColourSettings _current = new();
    private bool _showing;

    public ColourPanel()
    {
        var panel = new StackPanel();
        panel.Children.Add(Group(ColourGroup.Mode, "Mode", _mode));

        panel.Children.Add(Group(ColourGroup.Levels, "Levels", Levels));

        var newPalette = Ask("New palette", "A palette of the piece's colours, at the count chosen", () => NewPaletteWanted?.Invoke(Count, false));
        var newAndEdit = Ask("New and edit…", "A palette of the piece's colours, opened to be edited", () => NewPaletteWanted?.Invoke(Count, true));
        var remake = Ask("Make again", "The palette made again from the piece, at the count chosen, its locked colours kept", () => RemakePaletteWanted?.Invoke(Count));
        var edit = Ask("Edit…", "The palette opened to be edited", () => EditPaletteWanted?.Invoke(-1));
        _countRow.Children.Add(Row(new TextBlock { Text = "How many", Width = 70, VerticalAlignment = VerticalAlignment.Center }, _count));
        _countRow.Children.Add(_dither);
        _paletteRow.Children.Add(_palette);
        _paletteRow.Children.Add(_paletteOnly);
        _paletteRow.Children.Add(Row(remake, edit));
        _paletteRow.Children.Add(_swatches);
        var colours = new StackPanel();
        colours.Children.Add(_reduce);
        colours.Children.Add(_target);
        colours.Children.Add(_countRow);
        colours.Children.Add(_paletteRow);
        colours.Children.Add(Row(newPalette, newAndEdit));
        panel.Children.Add(Group(ColourGroup.Colours, "Colours", colours));

        panel.Children.Add(Group(ColourGroup.Despeckle, "Despeckling", _despeckle));
        Content = panel;

        _mode.SelectionChanged += (_, _) => Edit(s => s.Mode = Modes[Math.Max(0, _mode.SelectedIndex)].Mode);
        _reduce.Click += (_, _) => Edit(s => s.ReduceColours = _reduce.IsChecked == true);
        _target.SelectionChanged += (_, _) => Edit(s => s.ReduceTo = Targets[Math.Max(0, _target.SelectedIndex)].To);
        _count.SelectionChanged += (_, _) => Edit(s => s.Colours = Count);
        _dither.Click += (_, _) => Edit(s => s.Dither = _dither.IsChecked == true);
        _paletteOnly.Click += (_, _) => Edit(s => s.PaletteOnly = _paletteOnly.IsChecked == true);
        _palette.SelectionChanged += (_, _) => Edit(s => s.Palette = _palettes.ElementAtOrDefault(_palette.SelectedIndex)?.Id);
        _despeckle.ValueChanged += (_, _) => Edit(s => s.Despeckle = (int)_despeckle.Value);
        Show(null, []);
    }

    /// <summary>A group was folded or unfolded.</summary>
    public event Action? FoldChanged;
    /// <summary>The person changed the settings; they are given as they now stand.</summary>
    public event Action<ColourSettings>? Changed;
    /// <summary>A group's "Apply to…" was clicked.</summary>
    public event Action<ColourGroup>? ApplyWanted;
    /// <summary>A new palette of this many colours is wanted, opened for editing when the bool is true.</summary>
    public event Action<int, bool>? NewPaletteWanted;
    /// <summary>The palette is wanted made again at this many colours.</summary>
    public event Action<int>? RemakePaletteWanted;
    /// <summary>The palette editor is wanted open, at this colour (−1: none).</summary>
    public event Action<int>? EditPaletteWanted;
    /// <summary>A swatch was clicked: true takes it as the background colour (right button), false as the foreground.</summary>
    public event Action<bool, Bgr>? ColourTaken;

    /// <summary>The levels group's control.</summary>
    public LevelsControl Levels { get; } = new();

    /// <summary>The settings as shown.</summary>
    public ColourSettings Current => _current.Copy();

    /// <summary>The names of the groups folded.</summary>
    public IEnumerable<string> Folded
    {
        get => _groups.Where(g => !g.Value.IsExpanded).Select(g => g.Key.ToString()).ToList();
        set
        {
            var folded = value.ToHashSet();
            _showing = true;
            foreach (var (group, expander) in _groups) expander.IsExpanded = !folded.Contains(group.ToString());
            _showing = false;
        }
    }

    /// <summary>Whether the "Apply to…" buttons can be used.</summary>
    public bool CanApply
    {
        set => _applies.ForEach(b => b.IsEnabled = value);
    }

    /// <summary>Whether the settings can be changed.</summary>
    public bool CanChange
    {
        set
        {
            foreach (var (group, expander) in _groups)
                if (group != ColourGroup.Levels) ((UIElement)((DockPanel)expander.Content).Children[^1]).IsEnabled = value;
        }
    }

    /// <summary>Shows these settings (none: the plain look) among these palettes, without raising <see cref="Changed"/>.</summary>
    public void Show(ColourSettings? colours, IReadOnlyList<NamedPalette> palettes)
    {
        _showing = true;
        _current = colours?.Copy() ?? new ColourSettings();
        _palettes = palettes;
        _mode.SelectedIndex = Array.FindIndex(Modes, m => m.Mode == _current.Mode);
        _reduce.IsChecked = _current.ReduceColours;
        _target.SelectedIndex = Array.FindIndex(Targets, t => t.To == _current.ReduceTo);
        _count.SelectedIndex = Array.IndexOf(Counts, ColourSettings.PowerOfTwo(_current.Colours));
        _dither.IsChecked = _current.Dither;
        _paletteOnly.IsChecked = _current.PaletteOnly;
        _palette.ItemsSource = palettes.Select(p => p.Name).ToList();
        _palette.SelectedIndex = palettes.ToList().FindIndex(p => p.Id == _current.Palette);
        _despeckle.Value = _current.Despeckle;
        _showing = false;
        Arrange();
    }

    private int Count => Counts[Math.Max(0, _count.SelectedIndex)];

    private void Edit(Action<ColourSettings> change)
    {
        if (_showing) return;
        change(_current);
        Arrange();
        Changed?.Invoke(_current.Copy());
    }

    /// <summary>Shows what the settings use: the count for a count of colours, the palette and its swatches for a palette.</summary>
    private void Arrange()
    {
        var palette = _current.ReduceTo == ReduceTarget.ThisPalette;
        _target.IsEnabled = _current.ReduceColours;
        _countRow.Visibility = palette ? Visibility.Collapsed : Visibility.Visible;
        _paletteRow.Visibility = palette ? Visibility.Visible : Visibility.Collapsed;
        _swatches.Children.Clear();
        foreach (var colour in _palettes.FirstOrDefault(p => p.Id == _current.Palette)?.Colours ?? [])
        {
            var swatch = new Border
            {
                Width = 16, Height = 16, Margin = new Thickness(1), BorderThickness = new Thickness(colour.Locked ? 2 : 1),
                BorderBrush = colour.Locked ? Brushes.Orange : Brushes.Gray, Cursor = Cursors.Hand,
                Background = new SolidColorBrush(Color.FromRgb(colour.Colour.R, colour.Colour.G, colour.Colour.B)),
                ToolTip = Hsv.ToHex(colour.Colour) + ": click for the foreground, right-click for the background",
            };
            swatch.MouseLeftButtonUp += (_, _) => ColourTaken?.Invoke(false, colour.Colour);
            swatch.MouseRightButtonUp += (_, _) => ColourTaken?.Invoke(true, colour.Colour);
            _swatches.Children.Add(swatch);
        }
    }

    private Expander Group(ColourGroup group, string name, UIElement body)
    {
        var apply = Ask("Apply to…", "Apply this group to other items", () => ApplyWanted?.Invoke(group));
        apply.HorizontalAlignment = HorizontalAlignment.Left;
        _applies.Add(apply);
        var content = new DockPanel { Margin = new Thickness(4, 2, 0, 6) };
        DockPanel.SetDock(apply, Dock.Bottom);
        content.Children.Add(apply);
        content.Children.Add(body);
        var expander = new Expander { Header = name, Content = content, IsExpanded = true };
        expander.Expanded += (_, _) => { if (!_showing) FoldChanged?.Invoke(); };
        expander.Collapsed += (_, _) => { if (!_showing) FoldChanged?.Invoke(); };
        _groups[group] = expander;
        return expander;
    }

    private static Button Ask(string text, string tip, Action asked)
    {
        var button = new Button { Content = text, ToolTip = tip, Margin = new Thickness(0, 4, 4, 0), Padding = new Thickness(6, 1, 6, 1) };
        button.Click += (_, _) => asked();
        return button;
    }

    private static ComboBox Choice(IEnumerable<string> items) => new() { ItemsSource = items.ToList(), Margin = new Thickness(0, 2, 0, 2) };

    private static StackPanel Row(params UIElement[] items)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal };
        foreach (var item in items) row.Children.Add(item);
        return row;
    }
}
