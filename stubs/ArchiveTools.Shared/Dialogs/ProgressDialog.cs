// Stand-in for ArchiveTools.Shared (the maker's library): the progress window of a long piece of work, written from DiskScan's calls.
using System.Windows;
using System.Windows.Controls;

namespace ArchiveTools.Shared.Dialogs;

/// <summary>One word on the work's progress: what it is at, and how far it is, 0 to 100.</summary>
public sealed record ProgressReport(string Text, double Percent);

/// <summary>
/// A modal window that runs a piece of work as soon as it shows, tells its progress, and closes when it ends.
/// Cancel (or closing the window) cancels the work's token and waits for the work to stop.
/// </summary>
public sealed class ProgressDialog : Window
{
    private readonly Func<IProgress<ProgressReport>, CancellationToken, Task> _work;
    private readonly CancellationTokenSource _cancel = new();
    private readonly TextBlock _text = new() { TextTrimming = TextTrimming.CharacterEllipsis };
    private readonly ProgressBar _bar = new() { Height = 16, Maximum = 100, Margin = new Thickness(0, 8, 0, 0) };
    private readonly Button _stop = new() { Content = "Cancel", MinWidth = 88, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 12, 0, 0) };
    private bool _ended;

    private ProgressDialog(Window owner, string title, Func<IProgress<ProgressReport>, CancellationToken, Task> work)
    {
        _work = work;
        Owner = owner;
        Title = title;
        Width = 440;
        SizeToContent = SizeToContent.Height;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        var body = new StackPanel { Margin = new Thickness(16) };
        body.Children.Add(_text);
        body.Children.Add(_bar);
        body.Children.Add(_stop);
        Content = body;
        _stop.Click += (_, _) => Stop();
        PreviewKeyDown += (_, e) =>
        {
            if (e.Key == System.Windows.Input.Key.Escape) Stop();
        };
        Closing += (_, e) =>
        {
            if (_ended) return;
            e.Cancel = true;
            Stop();
        };
        Loaded += (_, _) => Run();
    }

    /// <summary>What the work threw, other than its own cancelling; null when it ended well or was cancelled.</summary>
    public Exception? Error { get; private set; }

    /// <summary>A dialog that runs <paramref name="work"/> with a percentage bar once ShowDialog is called.</summary>
    public static ProgressDialog Determinate(Window owner, string title,
        Func<IProgress<ProgressReport>, CancellationToken, Task> work) => new(owner, title, work);

    private void Stop()
    {
        _cancel.Cancel();
        _stop.IsEnabled = false;
        _text.Text = "Stopping…";
    }

    private async void Run()
    {
        var progress = new Progress<ProgressReport>(report =>
        {
            if (!_cancel.IsCancellationRequested) _text.Text = report.Text;
            _bar.Value = Math.Clamp(report.Percent, 0, 100);
        });
        try
        {
            await _work(progress, _cancel.Token);
        }
        catch (OperationCanceledException) when (_cancel.IsCancellationRequested)
        {
        }
        catch (Exception e)
        {
            Error = e;
        }
        _ended = true;
        Close();
    }
}
