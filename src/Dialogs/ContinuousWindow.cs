/*
 * Control window for a run of disk scans: it shows the next scan's heading, progress and any held
 * message, and records what the user asks for. Pause, redo and stop are kept as state for the
 * caller to read through Paused, TakeRedo and Stopped. Cancel is passed on at once through
 * CancelRequested. A close by the user only stops the run; the caller closes the window with
 * Finish.
 */
using System.Windows;
using System.Windows.Input;

namespace DiskScan.Dialogs;

/// <summary>
/// Scanning more than one disk in a row.
///
/// Shows the state of the next scan and lets it be paused, redone, cancelled or
/// stopped once the running one is done.
/// </summary>
public partial class ContinuousWindow : Window
    {
        /// <summary>
        /// Set only by Finish, so the Closing handler then lets the window close.
        /// </summary>
        private bool _finishing;

        /// <summary>The next scan should be run again with higher settings.</summary>
        private bool _redo;

        public ContinuousWindow()
        {
            InitializeComponent();

            // Previewing the key lets Space pause even when a button has focus, and marking it
            // handled stops it going further.
            PreviewKeyDown += (_, e) =>
            {
                if (e.Key != Key.Space || Keyboard.Modifiers != ModifierKeys.None)
                    return;

                TogglePause();
                e.Handled = true;
            };
            Closing += (_, e) =>
            {
                if (_finishing)
                    return;

                // A close by the user is turned into Stop, and the window stays open.
                e.Cancel = true;
                Stop();
            };
        }

        public bool Paused { get; private set; }

        public bool Stopped { get; private set; }

        public event Action? CancelRequested;

        /// <returns>Whether Redo was pressed since the last call; the request is cleared.</returns>
        public bool TakeRedo()
        {
            var redo = _redo;
            _redo = false;
            return redo;
        }

        /// <summary>
        /// Once stopped, redo stays disabled whatever the caller passes.
        /// </summary>
        public bool CanRedo { set => RedoButton.IsEnabled = value && !Stopped; }
        public bool CanCancel { set => CancelButton.IsEnabled = value; }

        public void TogglePause()
        {
            if (Stopped)
                return;

            Paused = !Paused;
            PauseButton.Content = Paused ? "Resume" : "Pause";

            // Resuming hides any held message.
            if (!Paused)
                ErrorText.Visibility = Visibility.Collapsed;
        }

        public void ShowNext(string heading, string placing)
        {
            HeadingText.Text = heading;
            PlaceText.Text = placing;
            PlaceText.Visibility = placing.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        public void ShowScanning(int percent)
        {
            StateText.Text = Stopped ? $"Scanning… {percent}%, then stopping" : $"Scanning… {percent}%";
            Bar.Value = percent;
        }

        /// <param name="share">0 to 1.</param>
        public void ShowCountdown(string text, double share)
        {
            StateText.Text = text;
            // Example: a share of 0.4 fills the bar to 40, and 1.5 is clamped to 100.
            Bar.Value = Math.Clamp(share, 0, 1) * 100;
        }

        public void ShowPaused()
        {
            StateText.Text = "Paused";
            Bar.Value = 0;
        }

        public void ShowHeld(string message, bool error)
        {
            ErrorText.Text = message;
            ErrorText.SetResourceReference(System.Windows.Controls.Control.ForegroundProperty, error ? "ErrorBrush" : "MutedTextBrush");
            ErrorText.Visibility = Visibility.Visible;

            // A held message pauses the run unless it is paused already. After Stop, TogglePause
            // does nothing, so nothing is paused.
            if (!Paused)
                TogglePause();
        }

        public void Finish()
        {
            _finishing = true;
            Close();
        }

        private void OnPause(object sender, RoutedEventArgs e) => TogglePause();

        private void OnRedo(object sender, RoutedEventArgs e) => _redo = true;

        private void OnCancel(object sender, RoutedEventArgs e) => CancelRequested?.Invoke();

        private void OnStop(object sender, RoutedEventArgs e) => Stop();

        private void Stop()
        {
            if (Stopped)
                return;

            Stopped = true;
            // Adds the note only while a scan is shown. ShowScanning adds it itself on later
            // updates.
            if (StateText.Text.StartsWith("Scanning", StringComparison.Ordinal))
                StateText.Text += ", then stopping";

            // Cancel stays usable after stopping.
            PauseButton.IsEnabled = false;
            RedoButton.IsEnabled = false;
            StopButton.IsEnabled = false;
        }
    }
