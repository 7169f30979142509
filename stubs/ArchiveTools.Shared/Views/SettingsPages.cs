// Stand-in for ArchiveTools.Shared (the maker's library): the settings window's pages with Save and Cancel, written from DiskScan's calls.
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;

namespace ArchiveTools.Shared.Views;

/// <summary>One page of <see cref="SettingsPages"/>; the list names it after its x:Name, less "Page".</summary>
public class SettingsPage : ContentControl
{
    /// <summary>The page's name in the list: "FoldersPage" is listed as "Folders".</summary>
    internal string Title => Regex.Replace(Regex.Replace(Name, "Page$", ""), "(?<=[a-z])(?=[A-Z])", " ");
}

/// <summary>
/// The pages of a settings window: their names in a list on the left, the page picked on the right, and Save and
/// Cancel under them. Save raises <see cref="Saving"/>, whose handler checks and keeps the values and closes the window;
/// Cancel closes it with nothing kept.
/// </summary>
public class SettingsPages : ItemsControl
{
    public static readonly RoutedEvent SavingEvent = EventManager.RegisterRoutedEvent(
        nameof(Saving), RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(SettingsPages));

    private const string Look = """
        <ControlTemplate xmlns="http://schemas.microsoft.com/winfx/2006/xaml/presentation" TargetType="ItemsControl">
          <DockPanel Margin="10">
            <StackPanel DockPanel.Dock="Bottom" Orientation="Horizontal" HorizontalAlignment="Right" Margin="0,10,0,0">
              <Button Name="PART_Save" Content="Save" IsDefault="True" MinWidth="88" Margin="0,0,8,0"/>
              <Button Content="Cancel" IsCancel="True" MinWidth="88"/>
            </StackPanel>
            <ListBox Name="PART_List" DockPanel.Dock="Left" MinWidth="140" Margin="0,0,12,0"/>
            <ItemsPresenter/>
          </DockPanel>
        </ControlTemplate>
        """;

    // The page in view at the last Keep, opened first the next time.
    private static string? _kept;
    private ListBox? _list;

    public SettingsPages()
    {
        Template = (ControlTemplate)XamlReader.Parse(Look);
        ItemsPanel = new ItemsPanelTemplate(new FrameworkElementFactory(typeof(Grid)));
    }

    /// <summary>Raised when Save is clicked.</summary>
    public event RoutedEventHandler Saving
    {
        add => AddHandler(SavingEvent, value);
        remove => RemoveHandler(SavingEvent, value);
    }

    private IEnumerable<SettingsPage> Pages => Items.OfType<SettingsPage>();

    public override void OnApplyTemplate()
    {
        base.OnApplyTemplate();
        ((Button)GetTemplateChild("PART_Save")).Click += (_, _) => RaiseEvent(new RoutedEventArgs(SavingEvent, this));
        _list = (ListBox)GetTemplateChild("PART_List");
        _list.ItemsSource = Pages.Select(p => p.Title).ToList();
        _list.SelectionChanged += (_, _) => ShowPicked();
        _list.SelectedIndex = Math.Max(0, Pages.ToList().FindIndex(p => p.Name == _kept));
        ShowPicked();
    }

    /// <summary>Brings <paramref name="page"/> into view.</summary>
    public void Show(SettingsPage page)
    {
        ApplyTemplate();
        _list!.SelectedIndex = Pages.ToList().IndexOf(page);
    }

    /// <summary>Remembers the page in view, so the pages open on it next time.</summary>
    public void Keep() => _kept = Pages.ElementAtOrDefault(_list?.SelectedIndex ?? -1)?.Name;

    private void ShowPicked()
    {
        var i = 0;
        foreach (var page in Pages)
            page.Visibility = i++ == _list!.SelectedIndex ? Visibility.Visible : Visibility.Collapsed;
    }
}
