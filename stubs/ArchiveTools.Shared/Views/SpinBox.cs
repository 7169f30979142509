// Stand-in for ArchiveTools.Shared (the maker's library): a number box with up and down buttons, written from DiskScan's calls.
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

namespace ArchiveTools.Shared.Views;

/// <summary>
/// A number typed, or stepped by 1 with its buttons, the arrow keys or the wheel (0.1 with Ctrl). ValueChanged is raised
/// when the person changes it: on each step, and on Enter or leaving the box after typing.
/// </summary>
public class SpinBox : UserControl
{
    private readonly TextBox _box = new() { MinWidth = 56, VerticalContentAlignment = VerticalAlignment.Center };
    private double _value;

    public SpinBox()
    {
        var up = new RepeatButton { Content = "▲", FontSize = 7, Padding = new Thickness(3, 0, 3, 0), Focusable = false };
        var down = new RepeatButton { Content = "▼", FontSize = 7, Padding = new Thickness(3, 0, 3, 0), Focusable = false };
        up.Click += (_, _) => Step(1);
        down.Click += (_, _) => Step(-1);
        var buttons = new UniformGrid { Rows = 2, Columns = 1 };
        buttons.Children.Add(up);
        buttons.Children.Add(down);
        DockPanel.SetDock(buttons, Dock.Right);
        var panel = new DockPanel();
        panel.Children.Add(buttons);
        panel.Children.Add(_box);
        Content = panel;
        _box.Text = Shown(_value);
        _box.LostKeyboardFocus += (_, _) => Typed();
        _box.PreviewKeyDown += (_, e) =>
        {
            if (e.Key == Key.Enter) Typed();
            else if (e.Key == Key.Up) Step(1);
            else if (e.Key == Key.Down) Step(-1);
            else if (e.Key == Key.Escape) _box.Text = Shown(_value);
            else return;
            e.Handled = true;
        };
        _box.MouseWheel += (_, e) =>
        {
            Step(Math.Sign(e.Delta));
            e.Handled = true;
        };
    }

    /// <summary>Raised when the person has changed the value.</summary>
    public event EventHandler? ValueChanged;

    /// <summary>The number shown; setting it does not raise ValueChanged.</summary>
    public double Value
    {
        get => _value;
        set
        {
            _value = value;
            _box.Text = Shown(value);
        }
    }

    private static string Shown(double value) => value.ToString("0.##", CultureInfo.CurrentCulture);

    private void Step(int sign)
    {
        var step = Keyboard.Modifiers.HasFlag(ModifierKeys.Control) ? 0.1 : 1;
        Typed();
        Change(Math.Round(_value + sign * step, 2));
    }

    private void Typed()
    {
        var text = _box.Text.Trim().Replace(',', '.');
        // The number as shown, untouched, is the value itself and not a change to it.
        if (text == Shown(_value).Replace(',', '.')) return;
        if (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var typed) && double.IsFinite(typed))
            Change(typed);
        else
            _box.Text = Shown(_value);
    }

    private void Change(double value)
    {
        if (value == _value)
        {
            _box.Text = Shown(value);
            return;
        }
        Value = value;
        ValueChanged?.Invoke(this, EventArgs.Empty);
    }
}
