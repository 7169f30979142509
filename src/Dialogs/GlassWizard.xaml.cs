using System.Windows;
using ArchiveTools.Shared.Scanning;
using DiskScan.Disks;
using Serilog;

namespace DiskScan.Dialogs;

/// <summary>
/// <para>
/// <b>Scans a scanner's glasses, one step at a time: with the lid open, then with the lid closed.</b>
/// </para>
/// <para>
/// Or, to add one more, a single background under a name of its own.
/// </para>
/// </summary>
public partial class GlassWizard : Window
{
	readonly ScannerInfo _scanner;
	readonly GlassRun _run;
	Lid? _lid;
	bool _adding;
	ScannedPicture? _open;
	CancellationTokenSource? _scan;
	string _added = "";

	/// <summary>
	/// <para>
	/// <b>The wizard.</b>
	/// </para>
	/// </summary>
	/// <param name="scanner">The scanner whose glasses are scanned.</param>
	/// <param name="run">What to make of them.</param>
	GlassWizard(ScannerInfo scanner, GlassRun run)
	{
		InitializeComponent();

		_scanner = scanner;
		_run = run;
		// Starting over begins at the lid open; adding has no lid, and _adding marks it instead.
		_lid = run == GlassRun.StartOver ? Lid.Open : null;
		_adding = run == GlassRun.Add;

		if (_adding)
			NameBox.Text = EmptyGlass.SuggestedName(scanner.Id);

		ShowStep();

		Loaded += (_, _) =>
		{
			if (!_adding) return;

			NameBox.Focus();
			NameBox.SelectAll();
		};

		// A scan in flight is cancelled, not walked out of.
		Closing += (_, e) =>
		{
			if (_scan is null) return;

			_scan.Cancel();
			e.Cancel = true;
		};
	}

	/// <summary>
	/// <para>
	/// <b>Takes and keeps the scanner's glasses.</b>
	/// </para>
	/// </summary>
	/// <param name="owner">The window it runs over, if any.</param>
	/// <param name="scanner">The scanner.</param>
	/// <param name="run">What to make of them.</param>
	public static bool Run(Window? owner, ScannerInfo scanner, GlassRun run = GlassRun.StartOver)
	{
		var wizard = new GlassWizard(scanner, run);

		if (owner is not null && owner.IsLoaded)
			wizard.Owner = owner;
		else
			wizard.WindowStartupLocation = WindowStartupLocation.CenterScreen;

		wizard.ShowDialog();

		return wizard.Done;
	}

	/// <summary>
	/// Done once the closed lid has been saved, or the added background saved, which clears
	/// _adding.
	/// </summary>
	bool Done => _lid is null && !_adding;

	void ShowStep()
	{
		NameGroup.Visibility = _adding ? Visibility.Visible : Visibility.Collapsed;

		if (_adding)
		{
			HeadingText.Text = "Add a background";
			MessageText.Text = $"Lay the background on the glass of {_scanner.Name} with "
				+ "nothing on it — the lid open or closed, or a cutting mat — give it a name, "
				+ "and press Scan.";

			return;
		}

		switch (_lid)
		{
			case Lid.Open:
				HeadingText.Text = "Scan with the lid open";
				MessageText.Text = $"Take everything off the glass of {_scanner.Name}, leave the lid open, "
					+ "and press Scan.";

				break;

			case Lid.Closed:
				HeadingText.Text = "Scan with the lid closed";
				MessageText.Text = "Close the lid, with nothing on the glass, and press Scan.";

				break;

			default:
				HeadingText.Text = "Thank you";
				MessageText.Text = _run == GlassRun.Add
					? $"{_added} is kept for {_scanner.Name} on this computer, beside its other profiles. "
						+ "The disks it scans are found against the one whose background matches."
					: $"Both profiles are kept for {_scanner.Name} on this computer, in place of those it had. "
						+ "The disks it scans are found against them.";

				ActionButton.Content = "Close";
				CancelButton.Visibility = Visibility.Collapsed;

				break;
		}
	}

	async void OnAction(object sender, RoutedEventArgs e)
	{
		// On the thank-you step the button only closes, so a finished run returns true.
		if (Done)
		{
			DialogResult = true;

			return;
		}

		ErrorText.Visibility = Visibility.Collapsed;

		if (_adding)
		{
			// The name is checked before scanning, so a name that will be refused costs no scan.
			var refused = EmptyGlass.NameRefused(_scanner.Id, NameBox.Text);

			if (refused is not null)
			{
				ErrorText.Text = refused;
				ErrorText.Visibility = Visibility.Visible;
				NameBox.Focus();

				return;
			}
		}

		// Busy while scanning.
		_scan = new();
		ActionButton.IsEnabled = false;
		NameBox.IsEnabled = false;
		Bar.Value = 0;
		Bar.Visibility = Visibility.Visible;

		try
		{
			var picture = await EmptyGlass.ScanAsync(_scanner.Id,
				new Progress<ScanProgress>(p => Bar.Value = p.Percent), _scan.Token);

			if (_adding)
			{
				_added = NameBox.Text.Trim();

				EmptyGlass.SaveProfile(_scanner, _added, picture);
				Log.Information("Glass profile {Name} of {Scanner} added",
					_added, _scanner.Name);

				_adding = false;
			}
			else if (_lid is Lid.Open)
			{
				// The lid-open scan is kept in memory until the lid-closed one is taken, so
				// nothing is saved or removed unless both scans succeed.
				_open = picture;
				_lid = Lid.Closed;
			}
			else
			{
				// _open is always set here, since the lid closed step is reached only through the
				// lid open step.
				EmptyGlass.StartOver(_scanner, _open!, picture);
				Log.Information("Glass profiles of {Scanner} scanned anew, lid open and lid closed",
					_scanner.Name);

				_lid = null;
			}

			ShowStep();
		}
		catch (OperationCanceledException)
		{
			Log.Information("Scan empty glass on {Scanner} cancelled", _scanner.Name);

			// Cleared before Close, so the Closing handler lets the window shut instead of
			// cancelling again.
			_scan.Dispose();
			_scan = null;

			Close();

			return;
		}
		catch (Exception err)
		{
			Log.Error(err, "Scan empty glass on {Scanner} failed", _scanner.Name);

			// A failed scan leaves the step as it was, so pressing Scan again retries it.
			ErrorText.Text = err.Message;
			ErrorText.Visibility = Visibility.Visible;
		}

		_scan.Dispose();
		_scan = null;

		ActionButton.IsEnabled = true;
		NameBox.IsEnabled = true;
		Bar.Visibility = Visibility.Collapsed;
	}

	void OnCancel(object sender, RoutedEventArgs e)
	{
		// While scanning, Cancel stops the scan rather than the dialog; the cancelled scan then
		// closes it.
		if (_scan is not null)
			_scan.Cancel();
		else
			DialogResult = false;
	}
}

/// <summary>
/// <para>
/// <b>Why the wizard is run.</b>
/// </para>
/// </summary>
public enum GlassRun
{
	/// <summary>
	/// <para>
	/// <b>Taking both over again: what the scanner had is taken away.</b>
	/// </para>
	/// </summary>
	StartOver,

	/// <summary>
	/// <para>
	/// <b>One more, in the name given: the ones it had are kept.</b>
	/// </para>
	/// </summary>
	Add,
}
