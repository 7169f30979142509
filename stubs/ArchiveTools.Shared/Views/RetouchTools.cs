// Stand-in for ArchiveTools.Shared (the maker's library): the retouch toolbox over a picture view, written from DiskScan's calls.
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using ArchiveTools.Shared.Processing;
using ArchiveTools.Shared.Processing.Imaging;

namespace ArchiveTools.Shared.Views;

/// <summary>
/// The retouch toolbox, laid over the whole view: a strip along the top with the page's own head and pointer bar, the
/// tools, the foreground and background colours, the chosen tool's options and the swatch bar, and beside the view a
/// magnifier; the levels and the palette editor float over the page's canvas. It edits the job's
/// <see cref="RetouchSettings"/> and raises an event for each thing the person does that the page carries out.
/// </summary>
public class RetouchTools : UserControl
{
    private static readonly (RetouchTool Tool, string Text, string Tip, Key Key)[] Tools =
    [
        (RetouchTool.Brush, "Brush", "Brush (B)", Key.B),
        (RetouchTool.Eraser, "Eraser", "Eraser (E)", Key.E),
        (RetouchTool.Clone, "Clone", "Clone: Alt-click sets the source (S)", Key.S),
        (RetouchTool.Heal, "Heal", "Heal: Alt-click sets the source (J)", Key.J),
        (RetouchTool.Fill, "Fill", "Fill the selection or similar colours (G)", Key.G),
        (RetouchTool.Lasso, "Lasso", "Lasso: drag, or click point by point (L)", Key.L),
        (RetouchTool.Rectangle, "Rectangle", "Rectangle selection (M; again for the ellipse)", Key.M),
        (RetouchTool.Ellipse, "Ellipse", "Ellipse selection (M)", Key.M),
        (RetouchTool.MagicWand, "Wand", "Magic wand: drag to change the threshold (W; again for similar colours)", Key.W),
        (RetouchTool.SimilarColours, "By colour", "Similar colours anywhere on the part (W)", Key.W),
        (RetouchTool.ColourPicker, "Picker", "Colour picker: click or drag a circle; Ctrl for the background (I)", Key.I),
        (RetouchTool.Levels, "Levels", "Levels (K)", Key.K),
    ];

    private readonly Border _strip = new() { Padding = new Thickness(4, 2, 4, 2) };
    private readonly ContentControl _head = new(), _pointer = new();
    private readonly StackPanel _toolRow = new() { Orientation = Orientation.Horizontal };
    private readonly StackPanel _paintRow = new() { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 2, 0, 0) };
    private readonly StackPanel _swatchRow = new() { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 2, 0, 0), Visibility = Visibility.Collapsed };
    private readonly ContentControl _options = new();
    private readonly Button _selectNone = Plain("Select none", "Nothing selected (Ctrl+Shift+A)");
    private readonly Button _clearStrokes = Plain("Clear strokes", "Take every stroke off the part");
    private readonly Rectangle _foreChip = Chip(), _backChip = Chip();
    private readonly TextBlock _swatchTitle = new() { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0) };
    private readonly WrapPanel _swatchBar = new();
    private readonly Dictionary<RetouchTool, ToggleButton> _buttons = [];
    private readonly Popup _picker = new() { StaysOpen = false, Placement = PlacementMode.Bottom };
    private readonly Border _loupe = new() { Width = 96, Height = 96, BorderBrush = Brushes.Gray, BorderThickness = new Thickness(1), Visibility = Visibility.Collapsed, Margin = new Thickness(6, 0, 0, 0) };
    private readonly Border _levelsBody = new(), _paletteBody = new() { MinWidth = 220 };
    private readonly Border _levelsPanel, _palettePanel;
    private RetouchSettings _settings = new();
    private RetouchTool _beforeLevels = RetouchTool.Brush;
    private bool _pointing = true, _darken;
    private bool? _pickerFor;
    private Canvas? _float;
    private FrameworkElement? _magnified;
    private PaletteShown? _palette, _swatches;
    private int _paletteSelected = -1;
    private string _paletteEmpty = "";

    public RetouchTools()
    {
        foreach (var (tool, text, tip, _) in Tools)
        {
            var button = new ToggleButton { Content = text, ToolTip = tip, Margin = new Thickness(0, 0, 2, 0), Padding = new Thickness(5, 1, 5, 1) };
            button.Click += (_, _) => Choose(tool);
            _buttons[tool] = button;
            _toolRow.Children.Add(button);
        }
        _toolRow.Children.Add(ColourChips());
        _selectNone.Click += (_, _) => SelectNoneClicked?.Invoke();
        _clearStrokes.Click += (_, _) => ClearStrokesClicked?.Invoke();
        _selectNone.IsEnabled = false;
        _paintRow.Children.Add(_options);
        _paintRow.Children.Add(_selectNone);
        _paintRow.Children.Add(_clearStrokes);
        _swatchRow.Children.Add(_swatchTitle);
        _swatchRow.Children.Add(_swatchBar);

        var rows = new StackPanel();
        var top = new DockPanel { LastChildFill = false };
        foreach (var part in new UIElement[] { _head, _pointer, _toolRow })
        {
            DockPanel.SetDock(part, Dock.Left);
            top.Children.Add(part);
        }
        DockPanel.SetDock(_loupe, Dock.Right);
        top.Children.Add(_loupe);
        rows.Children.Add(top);
        rows.Children.Add(_paintRow);
        rows.Children.Add(_swatchRow);
        _strip.Child = rows;
        _strip.VerticalAlignment = VerticalAlignment.Top;
        _strip.SizeChanged += (_, _) => InsetChanged?.Invoke(this, EventArgs.Empty);
        var root = new Grid();
        root.Children.Add(_strip);
        Content = root;

        _levelsPanel = Floating("Levels and colours", _levelsBody, CloseLevels);
        _palettePanel = Floating("Palette", _paletteBody, () => _palettePanel!.Visibility = Visibility.Collapsed);
        DarkenOutside = false;
        Refresh();
    }

    /// <summary>The person chose a tool.</summary>
    public event Action<RetouchTool>? ToolChanged;
    /// <summary>The person changed the pen of the tool: its size, hardness or opacity.</summary>
    public event Action? PenChanged;
    /// <summary>The person chose a colour: true the foreground, false the background.</summary>
    public event Action<bool, Bgr>? ColourChosen;
    public event Action? ClearStrokesClicked;
    public event Action? SelectNoneClicked;
    /// <summary>The colour picker's eyedropper was clicked: the page samples a colour and hands it to the action.</summary>
    public event Action<Action<Bgr>>? EyedropperWanted;
    /// <summary>The recent colours changed.</summary>
    public event Action? LastColoursChanged;
    public event Action<string>? PaletteRenamed;
    public event Action? PaletteDeleteWanted;
    /// <summary>A palette or swatch colour, by its place, was set to a colour.</summary>
    public event Action<int, Bgr>? PaletteColourChanged;
    public event Action<int>? PaletteColourLockToggled;
    public event Action? PaletteColourAdded;
    public event Action<int>? PaletteColourRemoved;
    /// <summary>The palette is wanted made again from the picture.</summary>
    public event Action? PaletteFromPicture;
    /// <summary>The room the strip takes changed.</summary>
    public event EventHandler? InsetChanged;

    /// <summary>The settings the toolbox edits.</summary>
    public RetouchSettings Settings => _settings;

    /// <summary>The room the toolbox takes over the view, to be kept clear of the picture.</summary>
    public Thickness Inset => new(0, _strip.ActualHeight, 0, 0);

    /// <summary>The strip is dark, with light text, rather than in the window's colours.</summary>
    public bool DarkenOutside
    {
        get => _darken;
        set
        {
            _darken = value;
            _strip.Background = value ? new SolidColorBrush(Color.FromArgb(0xF0, 0x20, 0x20, 0x20)) : SystemColors.ControlBrush;
            var text = value ? Brushes.White : SystemColors.ControlTextBrush;
            TextElement.SetForeground(_strip, text);
            // Check boxes take their text colour from their theme, over what they inherit.
            _strip.Resources[typeof(CheckBox)] = new Style(typeof(CheckBox)) { Setters = { new Setter(ForegroundProperty, text) } };
        }
    }

    /// <summary>A colour can be chosen clear, so a stroke makes the picture transparent.</summary>
    public bool Transparency { get; set; }

    /// <summary>No paint tool is chosen: the pointer is, with the page's pointer bar shown.</summary>
    public bool Pointing
    {
        set
        {
            _pointing = value;
            Refresh();
        }
    }

    /// <summary>The paint tools can be chosen.</summary>
    public bool PaintTools
    {
        get => _toolRow.IsEnabled;
        set => _toolRow.IsEnabled = value;
    }

    /// <summary>There is a selection to drop.</summary>
    public bool CanSelectNone
    {
        set => _selectNone.IsEnabled = value;
    }

    /// <summary>The page's own controls at the head of the strip.</summary>
    public FrameworkElement? StripHead
    {
        set => _head.Content = Adopted(value);
    }

    /// <summary>The page's bar for the pointer, shown while no paint tool is chosen.</summary>
    public FrameworkElement? PointerBar
    {
        set => _pointer.Content = Adopted(value);
    }

    /// <summary>The view the magnifier enlarges under the pointer while a paint tool is chosen.</summary>
    public FrameworkElement? Magnified
    {
        set
        {
            if (_magnified is not null)
            {
                _magnified.MouseMove -= OnMagnifiedMove;
                _magnified.MouseLeave -= OnMagnifiedLeave;
            }
            _magnified = value;
            _loupe.Background = value is null ? null : new VisualBrush(value) { ViewboxUnits = BrushMappingMode.Absolute, Stretch = Stretch.Fill };
            if (value is null) return;
            value.MouseMove += OnMagnifiedMove;
            value.MouseLeave += OnMagnifiedLeave;
        }
    }

    /// <summary>What the levels tool shows, in its floating panel.</summary>
    public FrameworkElement? LevelsContent
    {
        set => _levelsBody.Child = Adopted(value);
    }

    /// <summary>The swatches shown in the strip (null: none); a click takes one as the foreground, a right-click as the background.</summary>
    public PaletteShown? SwatchPalette
    {
        set
        {
            _swatches = value;
            ShowSwatches();
        }
    }

    /// <summary>Whether the tool paints with a pen, so has a size, hardness and opacity.</summary>
    public static bool HasPen(RetouchTool tool) => tool is RetouchTool.Brush or RetouchTool.Eraser or RetouchTool.Clone or RetouchTool.Heal;

    /// <summary>What to say of a colour taken.</summary>
    public static string TakenStatus(bool background, Bgr colour) => $"{(background ? "Background" : "Foreground")} colour {Hsv.ToHex(colour)}";

    /// <summary>Edits these settings from now on.</summary>
    public void Load(RetouchSettings settings)
    {
        _settings = settings;
        Refresh();
    }

    /// <summary>The floating panels (levels, palette) are laid on this canvas.</summary>
    public void FloatOver(Canvas canvas)
    {
        foreach (var panel in new[] { _levelsPanel, _palettePanel })
        {
            _float?.Children.Remove(panel);
            canvas.Children.Add(panel);
        }
        _float = canvas;
    }

    /// <summary>A colour taken from elsewhere made the foreground or (true) the background colour.</summary>
    public void TakeColour(bool background, Bgr colour) => SetColour(!background, colour, false, said: false);

    /// <summary>Shows the settings again after they were changed from outside.</summary>
    public void Refresh()
    {
        foreach (var (tool, button) in _buttons) button.IsChecked = !_pointing && tool == _settings.Tool;
        _pointer.Visibility = _pointing ? Visibility.Visible : Visibility.Collapsed;
        _paintRow.Visibility = _pointing ? Visibility.Collapsed : Visibility.Visible;
        _levelsPanel.Visibility = !_pointing && _settings.Tool == RetouchTool.Levels ? Visibility.Visible : Visibility.Collapsed;
        if (_pointing) _loupe.Visibility = Visibility.Collapsed;
        _options.Content = Options(_settings.Tool);
        Paint(_foreChip, _settings.Foreground, _settings.ForegroundClear);
        Paint(_backChip, _settings.Background, _settings.BackgroundClear);
    }

    /// <summary>Opens the colour picker again, after its eyedropper has taken a colour or was called off.</summary>
    public void ReopenPicker()
    {
        if (_pickerFor is { } foreground) OpenPicker(foreground);
    }

    /// <summary>Closes the levels, going back to the tool chosen before them.</summary>
    public void CloseLevels()
    {
        if (_settings.Tool == RetouchTool.Levels && !_pointing) Choose(_beforeLevels);
        _levelsPanel.Visibility = Visibility.Collapsed;
    }

    /// <summary>Opens the palette editor on <paramref name="palette"/> with colour <paramref name="select"/> picked (−1: none); with no palette it shows <paramref name="emptyText"/>.</summary>
    public void OpenPalette(PaletteShown? palette, int select, string emptyText)
    {
        _paletteEmpty = emptyText;
        _paletteSelected = select;
        _palette = palette;
        ShowPaletteEditor();
        _palettePanel.Visibility = Visibility.Visible;
    }

    /// <summary>Shows the palette as it now is in the editor, if it is open.</summary>
    public void ShowPalette(PaletteShown? palette)
    {
        if (!Equals(palette?.Key, _palette?.Key)) _paletteSelected = -1;
        _palette = palette;
        if (_palettePanel.Visibility == Visibility.Visible) ShowPaletteEditor();
    }

    /// <summary>The toolbox's keys, without modifiers: a tool's letter, [ and ] for the pen's size, X to swap the colours, D for black and white.</summary>
    public bool HandleKey(KeyEventArgs e)
    {
        if (!PaintTools || Keyboard.Modifiers != ModifierKeys.None) return false;
        var tool = _settings.Tool;
        switch (e.Key)
        {
            case Key.M:
                Choose(!_pointing && tool == RetouchTool.Rectangle ? RetouchTool.Ellipse : RetouchTool.Rectangle);
                return true;
            case Key.W:
                Choose(!_pointing && tool == RetouchTool.MagicWand ? RetouchTool.SimilarColours : RetouchTool.MagicWand);
                return true;
            case Key.OemOpenBrackets or Key.OemCloseBrackets when !_pointing && HasPen(tool):
                var pen = _settings.PenOf(tool);
                pen.Size = Math.Clamp(Math.Round(e.Key == Key.OemCloseBrackets ? pen.Size * 1.25 + 1 : pen.Size / 1.25), 1, 500);
                Refresh();
                PenChanged?.Invoke();
                return true;
            case Key.X:
                Swap();
                return true;
            case Key.D:
                (_settings.Foreground, _settings.Background) = (Bgr.Black, new Bgr(255, 255, 255));
                _settings.ForegroundClear = _settings.BackgroundClear = false;
                Refresh();
                ColourChosen?.Invoke(true, _settings.Foreground);
                return true;
        }
        foreach (var (each, _, _, key) in Tools)
            if (key == e.Key)
            {
                Choose(each);
                return true;
            }
        return false;
    }

    private void Swap()
    {
        (_settings.Foreground, _settings.Background) = (_settings.Background, _settings.Foreground);
        (_settings.ForegroundClear, _settings.BackgroundClear) = (_settings.BackgroundClear, _settings.ForegroundClear);
        Refresh();
        ColourChosen?.Invoke(true, _settings.Foreground);
    }

    private void Choose(RetouchTool tool)
    {
        if (tool == RetouchTool.Levels && (_pointing || _settings.Tool != RetouchTool.Levels))
            _beforeLevels = _pointing ? RetouchTool.Brush : _settings.Tool;
        _settings.Tool = tool;
        _pointing = false;
        Refresh();
        ToolChanged?.Invoke(tool);
    }

    private void SetColour(bool foreground, Bgr colour, bool clear, bool said)
    {
        if (foreground) (_settings.Foreground, _settings.ForegroundClear) = (colour, clear);
        else (_settings.Background, _settings.BackgroundClear) = (colour, clear);
        if (!clear)
        {
            _settings.Recent.Remove(colour);
            _settings.Recent.Insert(0, colour);
            if (_settings.Recent.Count > 12) _settings.Recent.RemoveRange(12, _settings.Recent.Count - 12);
        }
        Refresh();
        if (said) ColourChosen?.Invoke(foreground, colour);
        if (!clear) LastColoursChanged?.Invoke();
    }

    // --- The options of each tool --------------------------------------------------

    private UIElement Options(RetouchTool tool)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal };
        void Add(UIElement element) => row.Children.Add(element);
        if (HasPen(tool))
        {
            var pen = _settings.PenOf(tool);
            Add(Number("Size", 1, 500, pen.Size, "0", v => { pen.Size = v; PenChanged?.Invoke(); }));
            Add(Number("Hardness %", 0, 100, pen.Hardness * 100, "0", v => { pen.Hardness = v / 100; PenChanged?.Invoke(); }));
            Add(Number("Opacity %", 1, 100, pen.Opacity * 100, "0", v => { pen.Opacity = v / 100; PenChanged?.Invoke(); }));
        }
        else if (tool == RetouchTool.Fill)
        {
            var area = new ComboBox { ItemsSource = new[] { "The selection", "Similar colours" }, SelectedIndex = (int)_settings.FillArea, Margin = new Thickness(0, 0, 6, 0) };
            area.SelectionChanged += (_, _) => { _settings.FillArea = (FillArea)area.SelectedIndex; Refresh(); };
            Add(area);
            if (_settings.FillArea == FillArea.SimilarColours)
            {
                Add(Number("Threshold", 0, 255, _settings.FillThreshold, "0", v => _settings.FillThreshold = v));
                Add(Check("Antialias", _settings.FillAntialias, v => _settings.FillAntialias = v));
            }
            Add(Number("Opacity %", 1, 100, _settings.FillOpacity * 100, "0", v => _settings.FillOpacity = v / 100));
            Add(Check("With the background colour", _settings.FillBackground, v => _settings.FillBackground = v));
        }
        else if (tool is RetouchTool.Lasso or RetouchTool.Rectangle or RetouchTool.Ellipse or RetouchTool.MagicWand or RetouchTool.SimilarColours)
        {
            if (tool is RetouchTool.MagicWand or RetouchTool.SimilarColours)
                Add(Number("Threshold", 0, 255, _settings.ThresholdOf(tool), "0", v => _settings.SetThreshold(tool, v)));
            var options = _settings.SelectOptionsOf(tool);
            Add(Check("Antialias", options.Antialias, v => options.Antialias = v));
            Add(Number("Feather", 0, 50, options.FeatherNow, "0.#", v => options.FeatherNow = v));
            if (tool == RetouchTool.MagicWand)
                Add(Check("Diagonal", _settings.WandDiagonal, v => _settings.WandDiagonal = v));
        }
        else if (tool == RetouchTool.ColourPicker)
        {
            var sampling = new ComboBox { ItemsSource = new[] { "Average of a circle", "Median of a circle" }, SelectedIndex = (int)_settings.Sampling, Margin = new Thickness(0, 0, 6, 0) };
            sampling.SelectionChanged += (_, _) => _settings.Sampling = (ColourSampling)sampling.SelectedIndex;
            Add(sampling);
        }
        return row;
    }

    private static UIElement Number(string name, double min, double max, double value, string format, Action<double> set)
    {
        var shown = new TextBlock { Width = 30, VerticalAlignment = VerticalAlignment.Center, Text = value.ToString(format, CultureInfo.CurrentCulture) };
        var slider = new Slider { Minimum = min, Maximum = max, Value = value, Width = 100, VerticalAlignment = VerticalAlignment.Center };
        slider.ValueChanged += (_, e) =>
        {
            var v = Math.Round(e.NewValue, format == "0" ? 0 : 1);
            shown.Text = v.ToString(format, CultureInfo.CurrentCulture);
            set(v);
        };
        var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 8, 0) };
        row.Children.Add(new TextBlock { Text = name, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 4, 0) });
        row.Children.Add(slider);
        row.Children.Add(shown);
        return row;
    }

    private static CheckBox Check(string text, bool value, Action<bool> set)
    {
        var box = new CheckBox { Content = text, IsChecked = value, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) };
        box.Click += (_, _) => set(box.IsChecked == true);
        return box;
    }

    private static Button Plain(string text, string tip) => new() { Content = text, ToolTip = tip, Margin = new Thickness(0, 0, 4, 0), Padding = new Thickness(5, 1, 5, 1) };

    // --- Colours ------------------------------------------------------------------

    private static Rectangle Chip() => new() { Width = 18, Height = 18, Stroke = Brushes.Gray };

    private static void Paint(Rectangle chip, Bgr colour, bool clear)
    {
        chip.Fill = clear ? Brushes.Transparent : new SolidColorBrush(Color.FromRgb(colour.R, colour.G, colour.B));
        chip.StrokeDashArray = clear ? [2, 2] : null;
    }

    private StackPanel ColourChips()
    {
        var chips = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(8, 0, 0, 0) };
        foreach (var (chip, foreground) in new[] { (_foreChip, true), (_backChip, false) })
        {
            var button = new Button { Content = chip, Padding = new Thickness(1), Margin = new Thickness(0, 0, 2, 0), ToolTip = (foreground ? "Foreground" : "Background") + " colour: click to choose" };
            button.Click += (_, _) => OpenPicker(foreground);
            chips.Children.Add(button);
        }
        var swap = Plain("⇄", "Swap the colours (X)");
        swap.Click += (_, _) => Swap();
        chips.Children.Add(swap);
        return chips;
    }

    /// <summary>The picker of the foreground (true) or background colour: its code and sliders, the recent colours, clear, and the eyedropper.</summary>
    private void OpenPicker(bool foreground)
    {
        _pickerFor = foreground;
        var dial = new ColourDial { Value = foreground ? _settings.Foreground : _settings.Background };
        var clear = new CheckBox { Content = "Clear: paints the picture transparent", IsChecked = _settings.ClearOf(!foreground), Visibility = Transparency ? Visibility.Visible : Visibility.Collapsed, Margin = new Thickness(0, 4, 0, 0) };
        var recent = new WrapPanel { MaxWidth = 200, Margin = new Thickness(0, 4, 0, 0) };
        foreach (var colour in _settings.Recent.OfType<Bgr>())
        {
            var swatch = new Border { Width = 16, Height = 16, Margin = new Thickness(1), BorderBrush = Brushes.Gray, BorderThickness = new Thickness(1), Background = new SolidColorBrush(Color.FromRgb(colour.R, colour.G, colour.B)), ToolTip = Hsv.ToHex(colour) };
            swatch.MouseLeftButtonUp += (_, _) => { dial.Value = colour; clear.IsChecked = false; };
            recent.Children.Add(swatch);
        }
        var eyedropper = Plain("Eyedropper", "Take the colour from the picture");
        eyedropper.Click += (_, _) =>
        {
            _picker.IsOpen = false;
            EyedropperWanted?.Invoke(taken => SetColour(foreground, taken, false, said: true));
        };
        var ok = Plain("OK", "Use this colour");
        ok.IsDefault = true;
        ok.Click += (_, _) =>
        {
            _picker.IsOpen = false;
            _pickerFor = null;
            SetColour(foreground, dial.Value, clear.IsChecked == true, said: true);
        };
        var body = new StackPanel { Margin = new Thickness(8) };
        body.Children.Add(new TextBlock { Text = foreground ? "Foreground colour" : "Background colour", FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 4) });
        body.Children.Add(dial);
        body.Children.Add(clear);
        body.Children.Add(new TextBlock { Text = "Recent", Margin = new Thickness(0, 6, 0, 0), Visibility = recent.Children.Count > 0 ? Visibility.Visible : Visibility.Collapsed });
        body.Children.Add(recent);
        var buttons = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 8, 0, 0) };
        buttons.Children.Add(eyedropper);
        buttons.Children.Add(ok);
        body.Children.Add(buttons);
        _picker.Child = new Border { Background = SystemColors.WindowBrush, BorderBrush = Brushes.Gray, BorderThickness = new Thickness(1), Child = body };
        _picker.PlacementTarget = foreground ? _foreChip : _backChip;
        _picker.IsOpen = true;
    }

    private void ShowSwatches()
    {
        _swatchBar.Children.Clear();
        _swatchTitle.Text = _swatches?.Name ?? "";
        _swatchRow.Visibility = _swatches is null ? Visibility.Collapsed : Visibility.Visible;
        if (_swatches is not { } shown) return;
        for (int i = 0; i < shown.Blocks.Count; i++)
        {
            var (index, block) = (i, shown.Blocks[i]);
            var swatch = Swatch(block, shown.Islands ? 2 : 0, false);
            swatch.ToolTip = Hsv.ToHex(block.Colour) + ": click for the foreground, right-click for the background"
                + (shown.Editable ? "; Ctrl-click locks or unlocks it; double-click sets it" : "");
            swatch.MouseLeftButtonDown += (_, e) =>
            {
                if (shown.Editable && e.ClickCount == 2) EditSwatch(swatch, index, block.Colour);
                else if (shown.Editable && Keyboard.Modifiers == ModifierKeys.Control) PaletteColourLockToggled?.Invoke(index);
                else SetColour(true, block.Colour, false, said: true);
                e.Handled = true;
            };
            swatch.MouseRightButtonUp += (_, e) =>
            {
                SetColour(false, block.Colour, false, said: true);
                e.Handled = true;
            };
            _swatchBar.Children.Add(swatch);
        }
    }

    private static Border Swatch(PaletteBlock block, double gap, bool picked) => new()
    {
        Width = 16, Height = 16, Margin = new Thickness(gap / 2, 1, gap / 2, 1), Cursor = Cursors.Hand,
        BorderThickness = new Thickness(block.Locked || picked ? 2 : 1),
        BorderBrush = picked ? Brushes.DodgerBlue : block.Locked ? Brushes.Orange : Brushes.Gray,
        Background = new SolidColorBrush(Color.FromRgb(block.Colour.R, block.Colour.G, block.Colour.B)),
    };

    /// <summary>A swatch's colour set in a small picker under it.</summary>
    private void EditSwatch(UIElement under, int index, Bgr colour)
    {
        var dial = new ColourDial { Value = colour };
        var set = Plain("Set", "Make the swatch this colour");
        set.IsDefault = true;
        var popup = new Popup { StaysOpen = false, Placement = PlacementMode.Bottom, PlacementTarget = under };
        set.Click += (_, _) =>
        {
            popup.IsOpen = false;
            if (dial.Value != colour) PaletteColourChanged?.Invoke(index, dial.Value);
        };
        var body = new StackPanel { Margin = new Thickness(8) };
        body.Children.Add(dial);
        body.Children.Add(set);
        popup.Child = new Border { Background = SystemColors.WindowBrush, BorderBrush = Brushes.Gray, BorderThickness = new Thickness(1), Child = body };
        popup.IsOpen = true;
    }

    // --- The palette editor ----------------------------------------------------------

    private void ShowPaletteEditor()
    {
        if (_palette is not { } palette)
        {
            _paletteBody.Child = new TextBlock { Text = _paletteEmpty, TextWrapping = TextWrapping.Wrap, MaxWidth = 220, Margin = new Thickness(6) };
            return;
        }
        if (_paletteSelected >= palette.Blocks.Count) _paletteSelected = palette.Blocks.Count - 1;
        var body = new StackPanel { Margin = new Thickness(6) };
        var name = new TextBox { Text = palette.Name, IsReadOnly = !palette.Editable };
        void Rename()
        {
            if (name.Text != palette.Name) PaletteRenamed?.Invoke(name.Text);
        }
        name.LostKeyboardFocus += (_, _) => Rename();
        name.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Enter) Rename();
        };
        body.Children.Add(name);
        var swatches = new WrapPanel { MaxWidth = 220, Margin = new Thickness(0, 4, 0, 4) };
        for (int i = 0; i < palette.Blocks.Count; i++)
        {
            var index = i;
            var swatch = Swatch(palette.Blocks[i], 2, i == _paletteSelected);
            swatch.ToolTip = Hsv.ToHex(palette.Blocks[i].Colour);
            swatch.MouseLeftButtonUp += (_, _) =>
            {
                _paletteSelected = index;
                ShowPaletteEditor();
            };
            swatches.Children.Add(swatch);
        }
        body.Children.Add(swatches);
        if (palette.Editable && _paletteSelected >= 0)
        {
            var picked = palette.Blocks[_paletteSelected];
            var dial = new ColourDial { Value = picked.Colour };
            body.Children.Add(dial);
            var row = new WrapPanel { Margin = new Thickness(0, 4, 0, 0) };
            row.Children.Add(Asking("Set", "Make this colour the one picked", () => { if (dial.Value != picked.Colour) PaletteColourChanged?.Invoke(_paletteSelected, dial.Value); }));
            row.Children.Add(Asking(picked.Locked ? "Unlock" : "Lock", "A locked colour is kept when the palette is made again", () => PaletteColourLockToggled?.Invoke(_paletteSelected)));
            row.Children.Add(Asking("Remove", "Take the colour out of the palette", () => PaletteColourRemoved?.Invoke(_paletteSelected)));
            body.Children.Add(row);
        }
        if (palette.Editable)
        {
            var row = new WrapPanel { Margin = new Thickness(0, 4, 0, 0) };
            row.Children.Add(Asking("Add", "Add a colour to the palette", () => PaletteColourAdded?.Invoke()));
            row.Children.Add(Asking("From the picture", "Make the palette again from the piece, its locked colours kept", () => PaletteFromPicture?.Invoke()));
            row.Children.Add(Asking("Delete", "Delete the palette", () => PaletteDeleteWanted?.Invoke()));
            body.Children.Add(row);
        }
        _paletteBody.Child = body;
    }

    private static Button Asking(string text, string tip, Action asked)
    {
        var button = Plain(text, tip);
        button.Margin = new Thickness(0, 2, 4, 0);
        button.Click += (_, _) => asked();
        return button;
    }

    // --- Floating panels, slots and the magnifier -------------------------------------

    /// <summary>A panel with a title bar it is dragged by, and a close button.</summary>
    private Border Floating(string title, UIElement body, Action close)
    {
        var closing = new Button { Content = "×", Padding = new Thickness(5, 0, 5, 0), Background = Brushes.Transparent, BorderThickness = new Thickness(0), Foreground = Brushes.White };
        closing.Click += (_, _) => close();
        var bar = new DockPanel { Background = new SolidColorBrush(Color.FromRgb(0x38, 0x38, 0x38)), Cursor = Cursors.SizeAll };
        DockPanel.SetDock(closing, Dock.Right);
        bar.Children.Add(closing);
        bar.Children.Add(new TextBlock { Text = title, Foreground = Brushes.White, Margin = new Thickness(8, 3, 8, 3) });
        var content = new DockPanel();
        DockPanel.SetDock(bar, Dock.Top);
        content.Children.Add(bar);
        content.Children.Add(new Border { Padding = new Thickness(6), Child = body });
        var panel = new Border { Child = content, Background = SystemColors.WindowBrush, BorderBrush = Brushes.Silver, BorderThickness = new Thickness(1), Visibility = Visibility.Collapsed };
        Canvas.SetLeft(panel, 60);
        Canvas.SetTop(panel, 80);
        Point? from = null;
        bar.MouseLeftButtonDown += (_, e) =>
        {
            from = e.GetPosition(panel);
            bar.CaptureMouse();
            e.Handled = true;
        };
        bar.MouseMove += (_, e) =>
        {
            if (from is not { } grip || _float is null) return;
            var at = e.GetPosition(_float);
            Canvas.SetLeft(panel, at.X - grip.X);
            Canvas.SetTop(panel, at.Y - grip.Y);
        };
        bar.MouseLeftButtonUp += (_, _) =>
        {
            from = null;
            bar.ReleaseMouseCapture();
        };
        return panel;
    }

    /// <summary>The element taken out of wherever it sits, to be placed here.</summary>
    private static FrameworkElement? Adopted(FrameworkElement? element)
    {
        switch (element?.Parent)
        {
            case Panel panel: panel.Children.Remove(element); break;
            case ContentControl holder: holder.Content = null; break;
            case Decorator decorator: decorator.Child = null; break;
        }
        return element;
    }

    private void OnMagnifiedMove(object sender, MouseEventArgs e)
    {
        if (_pointing || _loupe.Background is not VisualBrush brush) return;
        var at = e.GetPosition(_magnified);
        // Four times as large: 24 pixels of the view across the 96 of the loupe.
        brush.Viewbox = new Rect(at.X - 12, at.Y - 12, 24, 24);
        _loupe.Visibility = Visibility.Visible;
    }

    private void OnMagnifiedLeave(object sender, MouseEventArgs e) => _loupe.Visibility = Visibility.Collapsed;
}
