using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using ArchiveTools.Shared.Dialogs;
using ArchiveTools.Shared.Scanning;
using DiskScan.Disks;
using DiskScan.Dialogs;
using DiskScan.Infrastructure;
using DiskScan.Processing;
using Serilog;

namespace DiskScan.Views;

/// <summary>
/// Scans disks on a flatbed into the open folder: a preview of the glass is scanned,
/// frames are marked on it, and each frame is written as a picture of its own.
/// </summary>
public partial class ScanView : UserControl
{
	private bool _filling, _looked;
	private bool _busy, _writing;
	private CancellationTokenSource? _cancel;
	private ScannerAbilities? _abilities;
	private IReadOnlyList<ScannerInfo> _scanners = [];

	/// <summary>What is scanned, chosen by picking allowed areas on the preview. Empty: the whole glass.</summary>
	private List<ScanArea> _frames = [];

	/// <summary>The project the frames were taken from, to take them up again when the project changes.</summary>
	private Project? _framesOf;

	/// <summary>The scanner the frames were taken for.</summary>
	private string _framesFor = "";

	/// <summary>The glass when last previewed, shared between the preview window and this one.</summary>
	private BitmapSource? _preview;

	private PreviewWindow? _previewWindow;

	/// <summary>The last scan written, relative to the folder.</summary>
	private string? _last;

	/// <summary>Whether the chosen scanner has no profile of its empty glass yet.</summary>
	public bool NeedsGlass => ScannerBox.SelectedItem is ScannerInfo scanner && _abilities?.Flatbed is not null
		&& !EmptyGlass.HasProfiles(scanner.Id);

	// With no machine known yet, a sheet of 216 × 297 mm stands in for the glass.
	private Size Glass => _abilities?.Flatbed is { } f ? new(f.WidthMm, f.HeightMm) : new(216, 297);

	public ScanView()
	{
		InitializeComponent();
		ShowFrames();
		UpdateButtons();
	}

	/// <summary>The window this view is in.</summary>
	public MainWindow? Shell { get; set; }

	private static AppSettings Settings => App.Settings;

	/// <summary>A profile may need scanning or taking again, and the scanning buttons follow.</summary>
	public event Action? GlassStateChanged;

	/// <summary>Looks for scanners the first time, then takes up the frames of the open project.</summary>
	public async Task LoadAsync()
	{
		if (!_looked) { _looked = true; await FindScannersAsync(); }

		// What is marked is a project's, and the frames to scan with are the project's as well:
		// only where there is none the ones always used apply.
		TakeFrames();
		ShowGlassState();
		// The last scan is forgotten once there is no folder or its file is gone.
		if (_last is not null && (Shell?.Root is not { } r
			|| !File.Exists(RootPictures.Full(r, _last)))) ClearLast();
	}

	/// <summary>Takes up the frames of the project, or those kept for the scanner when the project has none.</summary>
	private void TakeFrames()
	{
		var project = Shell?.Project;
		var key = (ScannerBox.SelectedItem as ScannerInfo)?.Id ?? "";

		// Runs only when the project or the chosen scanner has changed since the frames were last
		// taken, so frames marked since then are kept; the reference check means a project
		// reloaded as a new object is taken up again.
		if (ReferenceEquals(project, _framesOf) && key == _framesFor) return;
		_framesOf = project; _framesFor = key;
		// A project's own frames win over those kept for the scanner; both are copied, so changes
		// here do not reach the project or the settings until FramesSet writes them back.
		_frames = project?.ScanFrames is { } taken ? [.. taken]
			: Settings.ScanFrames.TryGetValue(key, out var of) ? [.. of] : [];
		ShowFrames();
		_previewWindow?.Show(Glass, _preview, _frames);
	}

	// What is scanned is shown by this, not by the preview being kept open: closed, it is scanned just the same.
	private void ShowFrames() => FramesText.Text = _frames.Count switch
	{
		0 => "No frames: the whole glass is scanned.",
		1 => "1 frame marked.",
		var n => $"{n} frames marked."
	};

	/// <summary>Whether there is a machine whose work area can be marked out and scanned.</summary>
	public bool CanScanGlass => _abilities?.Flatbed is not null && !_busy && _run is null;

	private async Task FindScannersAsync()
	{
		try { _scanners = await ArchiveTools.Shared.Scanning.Scanners.FindAsync(); }
		catch (Exception e)
		{
			Log.Warning(e, "Scanners could not be listed");
			_scanners = [];
		}

		// While the box is being filled, OnScannerChosen and OnScanSetting return at once, so
		// filling it neither saves settings nor loads the abilities twice.
		_filling = true;
		ScannerBox.ItemsSource = _scanners;
		// the machine scanned with last time, or the only one there is
		ScannerBox.SelectedItem = _scanners.FirstOrDefault(s => s.Id == Settings.ScannerId)
			?? (_scanners.Count == 1 ? _scanners[0] : null);
		_filling = false;

		if (_scanners.Count == 0)
			ShowScannerState("No scanner found. Is it on and connected? ↻ looks again.");
		else if (ScannerBox.SelectedItem is null && Settings.ScannerId.Length > 0)
			ShowScannerState((Settings.ScannerName.Length > 0 ? Settings.ScannerName : "The scanner used last")
				+ " is not there. Choose another, or ↻ to look again.");
		else ShowScannerState("");

		await LoadAbilitiesAsync();
	}

	private void ShowScannerState(string text)
	{
		ScannerState.Text = text;
		ScannerState.Visibility = text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
	}

	private async void OnRefreshScanners(object sender, RoutedEventArgs e) => await FindScannersAsync();

	private async void OnScannerChosen(object sender, SelectionChangedEventArgs e)
	{
		if (_filling || ScannerBox.SelectedItem is not ScannerInfo scanner) return;
		Settings.ScannerId = scanner.Id;
		Settings.ScannerName = scanner.Name;
		App.SaveSettings();
		ShowScannerState("");
		await LoadAbilitiesAsync();
	}

	/// <summary>Only what the machine can give is offered.</summary>
	private async Task LoadAbilitiesAsync()
	{
		// Cleared first, so while the machine is being asked, and after a failed read, nothing is
		// offered for the old machine.
		_abilities = null;
		if (ScannerBox.SelectedItem is ScannerInfo scanner)
		{
			try
			{
				_abilities = await ArchiveTools.Shared.Scanning.Scanners.AbilitiesAsync(scanner.Id);
			}
			catch (Exception e)
			{
				Log.Warning(e, "What {Scanner} can do could not be read", scanner.Name);
			}

			if (_abilities?.Flatbed is null)
			{
				// A machine without a flatbed counts as none here: every button that scans stays
				// off.
				_abilities = null;
				ShowScannerState(scanner.Name + " has no flatbed. A disk is scanned on the glass only.");
			}
		}

		var source = _abilities?.Flatbed;
		_filling = true;
		var resolutions = source?.Resolutions ?? [];
		ResolutionBox.ItemsSource = resolutions.Select(d => $"{d} dpi").ToList();
		// The resolution used last, or the nearest one the machine gives.
		ResolutionBox.SelectedIndex = resolutions.Count == 0
			? -1
			: resolutions.Zip(Enumerable.Range(0, resolutions.Count))
				.MinBy(p => System.Math.Abs(p.First - Settings.Resolution)).Second;

		// Only TIFF and PNG are offered.
		var formats = (source?.Formats ?? []).Where(f => f is ScanFormat.Tiff or ScanFormat.Png).ToList();
		FormatBox.ItemsSource = formats.Select(f => f == ScanFormat.Png ? "PNG" : "TIFF").ToList();
		// A saved format the machine does not give makes IndexOf return -1, and Max puts the first
		// offered format in its place.
		FormatBox.SelectedIndex = formats.Count == 0 ? -1 : Math.Max(0, formats.IndexOf(Settings.Format));
		// The formats shown are kept in Tag in the same order, so Format() maps the chosen index
		// back to its ScanFormat.
		FormatBox.Tag = formats;
		_filling = false;

		// Another machine has frames of its own, and the old preview is not of its glass.
		if (!(_framesFor == ((ScannerBox.SelectedItem as ScannerInfo)?.Id ?? "")))
		{
			_preview = null;
			TakeFrames();
		}
		ShowGlassState();
		UpdateButtons();
	}

	private void OnScanSetting(object sender, SelectionChangedEventArgs e)
	{
		// Also ignores the SelectionChanged raised while InitializeComponent builds the boxes,
		// before the other controls exist.
		if (_filling || !IsInitialized) return;
		if (Resolution() is { } dpi) Settings.Resolution = dpi;
		if (Format() is { } format) Settings.Format = format;
		App.SaveSettings();
	}

	/// <summary>The chosen resolution, if the machine gives it.</summary>
	private int? Resolution()
	{
		var source = _abilities?.Flatbed;
		// The index must be checked against the abilities as well, since the box and the abilities
		// are filled at different times.
		if (source is null || ResolutionBox.SelectedIndex < 0 || ResolutionBox.SelectedIndex >= source.Resolutions.Count) return null;
		return source.Resolutions[ResolutionBox.SelectedIndex];
	}

	/// <summary>The chosen format, if one is offered.</summary>
	private ScanFormat? Format()
	{
		if (FormatBox.Tag is not List<ScanFormat> formats || FormatBox.SelectedIndex < 0 || FormatBox.SelectedIndex >= formats.Count) return null;
		return formats[FormatBox.SelectedIndex];
	}

	/// <summary>Says whether the chosen scanner still lacks a profile of its empty glass.</summary>
	public void ShowGlassState()
	{
		if (NeedsGlass)
			ShowScannerState("This scanner has no glass profile. Scan empty glass, in the ribbon, makes one; "
				+ "until then the disks are found against the lid's own colour.");
		else if (ScannerState.Text.StartsWith("This scanner has no glass profile", StringComparison.Ordinal))
			ShowScannerState("");
		GlassStateChanged?.Invoke();
	}

	/// <summary>
	/// Scans the empty glass for a profile. Where the scanner has profiles already and there is
	/// something to show a menu under, it is asked whether to start over or add one.
	/// </summary>
	public void ScanEmptyGlass(FrameworkElement? under = null)
	{
		if (!CanScanGlass || ScannerBox.SelectedItem is not ScannerInfo scanner) return;
		// With nothing to place a menu under, or no profiles yet, there is nothing to add to, so
		// it always starts over.
		if (under is null || EmptyGlass.Profiles(scanner.Id).Count == 0)
		{
			RunGlass(scanner, GlassRun.StartOver);
			return;
		}

		var startOver = new MenuItem { Header = "Start over" };
		startOver.Click += (_, _) => RunGlass(scanner, GlassRun.StartOver);
		var add = new MenuItem { Header = "Add to profiles" };
		add.Click += (_, _) => RunGlass(scanner, GlassRun.Add);
		// The menu is kept alive by being open; it is never held in a field.
		_ = new ContextMenu { PlacementTarget = under, Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom, Items = { startOver, add }, IsOpen = true };
	}

	private void RunGlass(ScannerInfo scanner, GlassRun run)
	{
		if (GlassWizard.Run(Window.GetWindow(this)!, scanner, run))
			Shell?.SetStatus(run == GlassRun.Add ? "Glass profile added for " + scanner.Name : "Glass profiles kept for " + scanner.Name);
		ShowGlassState();
	}

	/// <summary>The buttons follow what the machine gives and whether a scan is under way.</summary>
	private void UpdateButtons()
	{
		var usable = !_busy && _run is null;
		var source = _abilities?.Flatbed;
		ShowModes();

		PreviewButton.IsEnabled = usable && source is not null;
		ContinuousButton.IsEnabled = usable && source is not null && source.Gives(Settings.Mode);
		// Stop stays off while frames are being written, because the token is not passed to the
		// writing and a cancel would change nothing; during a continuous run its own window stops
		// the scan.
		StopButton.IsEnabled = _busy && _run is null && !_writing;
		ScannerBox.IsEnabled = usable && _scanners.Count > 0;
		RefreshScannersButton.IsEnabled = usable;
		ResolutionBox.IsEnabled = usable && source is not null;
		FormatBox.IsEnabled = usable && source is not null;
		// The window is told it is locked when no scan can start, so drawing or asking for a
		// preview waits.
		_previewWindow?.ShowState(_previewWindow.IsVisible ? PreviewState : "", !usable || source is null);
		GlassStateChanged?.Invoke();
	}

	private void ShowModes()
	{
		var usable = !_busy && _run is null;
		var source = _abilities?.Flatbed;
		foreach (var (button, mode) in Modes())
		{
			button.SetResourceReference(StyleProperty, mode == Settings.Mode ? "PrimaryButtonStyle" : "SecondaryButtonStyle");
			button.IsEnabled = usable && source is not null && source.Gives(mode);
		}
	}

	/// <summary>The three colour modes, the chosen one marked by its fill.</summary>
	private IEnumerable<(Button Button, ScanColour Mode)> Modes()
	{
		yield return (ColourButton, ScanColour.Color);
		yield return (GreyButton, ScanColour.Gray);
		yield return (BlackWhiteButton, ScanColour.BlackWhite);
	}


	private void OnScanMode(object sender, RoutedEventArgs e)
	{
		var mode = Modes().First(m => m.Button == sender).Mode;
		if (mode != Settings.Mode) { Settings.Mode = mode; App.SaveSettings(); }
		// a mode button also starts the scan
		_ = ScanAsync();
	}

	private void OnStop(object sender, RoutedEventArgs e) => _cancel?.Cancel();

	/// <summary>Space starts a scan, or pauses and resumes a continuous run.</summary>
	/// <returns>Whether the key was taken here.</returns>
	public bool KeyOnPage(Key key, ModifierKeys modifiers)
	{
		if (key != Key.Space || modifiers != ModifierKeys.None) return false;
		// During a continuous run Space only pauses or resumes it, even when a box has focus.
		if (_run is { } running) { running.TogglePause(); return true; }
		// A choice being made takes Space itself.
		if (Keyboard.FocusedElement is ComboBox { IsDropDownOpen: true } or ComboBoxItem) return false;
		_ = ScanAsync();
		return true;
	}

	/// <summary>Opens the preview and scans the glass for it.</summary>
	private void OnPreview(object sender, RoutedEventArgs e) => _ = PreviewAsync();

	private async Task PreviewAsync()
	{
		OpenPreview();
		await ScanGlassAsync();
	}

	private void OpenPreview()
	{
		// Only one preview window at a time; a second request brings the open one to the front.
		if (_previewWindow is not null) { _previewWindow.Activate(); return; }
		var window = new PreviewWindow { Owner = Window.GetWindow(this)! };
		window.PreviewWanted += () => _ = ScanGlassAsync();
		window.ScanWanted += () => _ = ScanAsync();
		window.FramesChanged += (_, frames) => FramesSet(frames);
		// Cleared on close so that OpenPreview makes a new window next time and UpdateButtons
		// stops updating the closed one.
		window.Closed += (_, _) => _previewWindow = null;
		_previewWindow = window;
		window.Show(Glass, _preview, _frames);
		window.Show();
		UpdateButtons();
	}

	/// <summary>What is scanned, for now and for the project carried with the work.</summary>
	private void FramesSet(IReadOnlyList<ScanArea> frames)
	{
		_frames = [.. frames];
		// Shell.Project is taken to be non-null here, where TakeFrames allows for null.
		if (Shell is { } shell) shell.Project.ScanFrames = [.. frames];
		// With no scanner known, the key would be empty, so nothing is kept in the settings.
		if (_framesFor.Length > 0) { Settings.ScanFrames[_framesFor] = [.. frames]; App.SaveSettings(); }
		ShowFrames();
	}

	/// <summary>The glass is scanned: the preview, on which the disks are marked out.</summary>
	private async Task ScanGlassAsync()
	{
		if (_busy || _run is not null || ScannerBox.SelectedItem is not ScannerInfo scanner
			|| _abilities?.Flatbed is not { } source) return;

		// The preview is scanned low: the disks are what is looked for on it, not what is kept.
		var dpi = source.Resolutions.Where(d => d >= 75).DefaultIfEmpty(source.Resolutions.DefaultIfEmpty(75).Max()).Min();
		var mode = source.Colour ? ScanColour.Color : ScanColour.Gray;
		var format = source.Formats.Contains(ScanFormat.Png) ? ScanFormat.Png : ScanFormat.Tiff;
		Begin("Scanning the glass…");
		PreviewState = "Scanning the glass…";
		UpdateButtons();
		try
			{
				var scanned = await ArchiveTools.Shared.Scanning.Scanners.ScanBedAsync(scanner.Id, new(dpi, mode, format) { Compression = null }, null,
					new Progress<ScanProgress>(p => ShowProgress("Scanning the glass…", p.Percent)), _cancel!.Token);
				// Decoded off the UI thread; Decode freezes the bitmap so the UI thread can use
				// it.
				_preview = await Task.Run(() => Decode(scanned.Data));
				_previewWindow?.ShowPicture(_preview);
				End("The glass is previewed: draw a frame round each place to scan.");
				PreviewState = "Draw a frame where a disk lies; drag one to move it.";
			}
		catch (OperationCanceledException) { End("The preview was stopped."); PreviewState = ""; }
		catch (Exception e)
		{
			Log.Error(e, "Previewing the glass of {Scanner} failed", scanner.Name);
			End("The glass was not previewed: " + e.Message);
			PreviewState = "";
			MessageDialog.Show(Window.GetWindow(this)!, "Preview", "The glass was not previewed", e.Message);
		}
		UpdateButtons();
	}

	private static BitmapSource Decode(byte[] data)
	{
		using var stream = new MemoryStream(data);
		// OnLoad reads all the pixels before the stream is disposed when the method returns;
		// IgnoreColorProfile keeps the scanner's values as they are.
		var frame = BitmapDecoder.Create(stream, BitmapCreateOptions.PreservePixelFormat | BitmapCreateOptions.IgnoreColorProfile, BitmapCacheOption.OnLoad).Frames[0];
		frame.Freeze();
		return frame;
	}

	/// <summary>Scans the frames into the folder, and says so when it did not work.</summary>
	private async Task ScanAsync()
	{
		if (_busy || _run is not null) return;
		var result = await ScanFramesAsync();
		if (result.Outcome is Outcome.Failed)
			MessageDialog.Show(Window.GetWindow(this)!, "Scan", "The scan did not work", result.What!);
	}

	private enum Outcome { Scanned, Cancelled, Failed }

	/// <summary>
	/// Scans the frames into the folder; with none chosen, the whole glass. Each frame is a
	/// picture of its own, with the name of its own.
	/// </summary>
	private async Task<(Outcome Outcome, string? What)> ScanFramesAsync(Action<int>? percent = null)
	{
		// Cancelled, not Failed, so no message box is shown and a continuous run ends.
		if (Shell is not { } shell) return (Outcome.Cancelled, "");
		if (ScannerBox.SelectedItem is not ScannerInfo scanner || _abilities?.Flatbed is not { } source
			|| Resolution() is not { } dpi || Format() is not { } format)
		{
			shell.SetStatus("Choose a scanner first");
			return (Outcome.Cancelled, "");
		}

		if (!source.Gives(Settings.Mode))
		{
			shell.SetStatus("The scanner does not scan in that mode");
			return (Outcome.Cancelled, "");
		}

		// Scanned into the open folder. Asked where to put the scans at the first one while there is none.
		if (shell.Root is null && !shell.AskForFolder(false)) return (Outcome.Cancelled, "");

		var root = shell.Root!;
		var project = shell.Project;
		// A copy of the frames, so that frames changed during the scan do not affect this one.
		var frames = _frames.ToList();
		// The whole glass is the format's own kind of compression; a frame is scanned raw and compressed once it is cut out.
		var compression = ScanCompression.Saved;
		// A raw pass is asked for only when there are frames, so each cut is compressed once, in
		// WriteFrame, not decoded from a compressed file and compressed again.
		var settings = new ArchiveTools.Shared.Scanning.ScanSettings(dpi, Settings.Mode, format) { Compression = frames.Count == 0 ? compression : null };
		var glass = Glass;
		// One pass covers all the frames.
		var pass = frames.Count == 0 ? null : Bounds(frames);
		var said = frames.Count switch { 0 => "the glass", 1 => "frame 1", var n => $"frames 1–{n}" };

		// The preview window is closed while scanning.
		_previewWindow?.Close();
		Begin("Scanning " + said + "…");
		UpdateButtons();
		ScannedPicture scanned;
		try
			{
				scanned = await ArchiveTools.Shared.Scanning.Scanners.ScanBedAsync(scanner.Id, settings, pass,
					new Progress<ScanProgress>(p => { ShowProgress("Scanning " + said + "…", p.Percent); percent?.Invoke(p.Percent); }),
					_cancel!.Token);
			}
		catch (OperationCanceledException)
		{
			Log.Information("Scanning {What} on {Scanner} was stopped", said, scanner.Name);
			End("The scan was stopped: nothing was written.");
			UpdateButtons();
			return (Outcome.Cancelled, "");
		}
		catch (Exception e)
		{
			Log.Error(e, "Scanning {What} on {Scanner} failed", said, scanner.Name);
			End("Nothing was scanned: " + e.Message);
			UpdateButtons();
			return (Outcome.Failed, e.Message);
		}

		// Set after the scan and before writing, so UpdateButtons turns Stop off while files are
		// written.
		_writing = true;
		UpdateButtons();
		var written = new List<string>();
		try
		{
			// Without frames there is one picture of the whole glass; otherwise one of each frame.
			var parts = frames.Count == 0 ? new List<ScanArea?> { null } : [.. frames];
			for (var i = 0; i < parts.Count; i++)
			{
				ShowProgress(frames.Count == 0 ? "Writing the picture…" : $"Writing frame {i + 1}…", 100);
				var frame = parts[i];
				// Cut out and saved off the UI thread: a frame is cut from the raw scan and written whole.
				var (name, glassPart) = await Task.Run(() => frame is null
					? (ArchiveTools.Shared.Scanning.ScanNames.Write(root, scanned), new ScanArea(0, 0, glass.Width, glass.Height))
					: WriteFrame(root, scanned, pass!, frame, settings.Dpi, compression));
				// The machine and the glass known, so the scan can be done again and found again where it lies.
				var relative = RootPictures.Relative(root, name);
				written.Add(relative);
				// Each file is entered under its path relative to the folder, with the scanner and
				// its place on the glass in millimetres.
				project.Disks.Scans[relative] = new() { ScannerId = scanner.Id, Glass = glassPart };
				project.List([relative]);
				// Frames are numbered from 1 in the title; the whole glass has no number.
				await ShowLastAsync(root, relative, frames.Count == 0 ? null : i + 1);
			}

			// The frames are kept with the folder: the ribbon and the next open come back to them.
			if (frames.Count > 0) project.ScanFrames = [.. frames];
		}
		catch (Exception e)
		{
			Log.Error(e, "Writing the scan of {What} failed", said);
			End("The scan was not written whole: " + e.Message);
			// Files written before the failure are kept and listed; the finally block below still
			// rereads the folder.
			return (Outcome.Failed, e.Message);
		}
		finally { _writing = false; UpdateButtons(); if (written.Count > 0) shell.Reread(); }

		// written[0] is safe: parts always holds at least one entry, and a write that throws
		// returns above.
		var message = written.Count == 1 ? "Scanned " + written[0] : $"Scanned {written.Count} pictures: {written[0]} to {written[^1]}";
		End(message);
		UpdateButtons();
		shell.SetStatus(message);
		return (Outcome.Scanned, "");
	}

	/// <summary>Where on the glass the frames are: the scan must cover them all.</summary>
	private static ScanArea Bounds(IReadOnlyList<ScanArea> frames)
	{
		var x = frames.Min(f => f.X);
		var y = frames.Min(f => f.Y);
		var right = frames.Max(f => f.X + f.Width);
		var bottom = frames.Max(f => f.Y + f.Height);
		// The box round all frames in millimetres; a 10–60 frame and a 100–150 frame give X 10 and
		// width 140.
		return new(x, y, right - x, bottom - y);
	}

	/// <summary>
	/// Cuts a frame out of the scan of its pass and writes it as a picture of its own.
	/// The place of the frame on the glass is returned with it.
	/// </summary>
	private static (string Name, ScanArea Glass) WriteFrame(string root, ScannedPicture scanned,
		ScanArea pass, ScanArea frame, int dpi, ScanCompression? compression)
	{
		using var stream = new MemoryStream(scanned.Data);
		var source = BitmapDecoder.Create(stream, BitmapCreateOptions.PreservePixelFormat | BitmapCreateOptions.IgnoreColorProfile, BitmapCacheOption.OnLoad).Frames[0];

		// Where the frame lies in the pass, clamped to it.
		int Pixels(double mm) => (int)Math.Round(mm / 25.4 * dpi);
		// The frame is measured from the origin of the pass, which is the corner of the box round
		// all frames.
		var left = Math.Clamp(Pixels(frame.X - pass.X), 0, source.PixelWidth - 1);
		var top = Math.Clamp(Pixels(frame.Y - pass.Y), 0, source.PixelHeight - 1);
		// The lower bound left+1 keeps the cut at least one pixel wide even when rounding or
		// clamping would give none.
		var right = Math.Clamp(Pixels(frame.X + frame.Width - pass.X), left + 1, source.PixelWidth);
		var bottom = Math.Clamp(Pixels(frame.Y + frame.Height - pass.Y), top + 1, source.PixelHeight);
		var width = right - left;
		var height = bottom - top;

		// Rows are rounded up to whole bytes, so one-bit black and white packs 8 pixels per byte:
		// 1001 pixels take 126 bytes.
		var stride = (width * source.Format.BitsPerPixel + 7) / 8;
		var pixels = new byte[stride * height];
		source.CopyPixels(new Int32Rect(left, top, width, height), pixels, stride, 0);
		var cut = BitmapSource.Create(width, height, dpi, dpi, source.Format, source.Palette, pixels, stride);

		// PNG as it is; a TIFF with the compression asked for, and otherwise CCITT4 for black and white
		// and Zip for the rest.
		BitmapEncoder encoder;
		if (scanned.Extension.Equals(".png", StringComparison.OrdinalIgnoreCase))
		{
			encoder = new PngBitmapEncoder { Interlace = PngInterlaceOption.Off };
		}
		else if (compression is not null)
		{
			// Made plain first, so that the compression chosen fits the pixel kind of the cut.
			cut = ScanTiff.Plain(cut);
			encoder = new TiffBitmapEncoder { Compression = ScanTiff.Option(ScanTiff.For(compression, ScanTiff.KindOf(cut))) };
		}
		else
		{
			encoder = new TiffBitmapEncoder { Compression = cut.Format == PixelFormats.BlackWhite ? TiffCompressOption.Ccitt4 : TiffCompressOption.Zip };
		}

		encoder.Frames.Add(BitmapFrame.Create(cut));
		using var file = new MemoryStream();
		encoder.Save(file);
		var name = ArchiveTools.Shared.Scanning.ScanNames.Write(root, new(file.ToArray(), scanned.Extension));
		// The place returned is the clamped, rounded pixel area turned back into millimetres, so
		// it can be slightly different from the frame that was drawn.
		return (name, new ScanArea(
			pass.X + left * 25.4 / dpi, pass.Y + top * 25.4 / dpi, width * 25.4 / dpi, height * 25.4 / dpi));
	}

	private async Task ShowLastAsync(string root, string name, int? frame)
	{
		var path = RootPictures.Full(root, name);
		_last = name;
		LastTitle.Text = frame is { } f ? $"Last scan: {name} · frame {f}" : "Last scan: " + name;
		try
		{
			// The image is decoded and shrunk off the UI thread.
			var (picture, size, dpi) = await Task.Run(() => 
			{
				var header = ArchiveTools.Shared.Processing.Imaging.ImageFile.Header(path);
				// A header with no real resolution is read as 600 dpi, so the size in millimetres
				// is still given.
				var resolution = header.DpiX > 1 ? header.DpiX : 600d;
				return (ArchiveTools.Shared.Processing.Imaging.ImageFile.ReadForScreen(path, 1600),
					new Size(header.Width * 25.4 / resolution, header.Height * 25.4 / resolution), resolution);
			});

			// Shown only if no later scan has taken its place while this one was decoding.
			if (_last == name) Last.Show(picture, size, dpi);
		}
		catch (Exception e)
		{
			Log.Warning(e, "{Path} could not be shown", path);
		}
	}

	/// <summary>The menu of the last scan is offered only when there is one and nothing is being scanned.</summary>
	private void OnLastMenu(object sender, ContextMenuEventArgs e)
	{
		// Handled stops the menu from opening.
		if (_last is null || _busy) { e.Handled = true; return; }
	}

	private void OnDeleteLast(object sender, RoutedEventArgs e)
	{
		if (_last is not { } last || Shell is not { } shell || shell.Root is not { } root) return;
		shell.DeletePictures([last]);
		// The last scan is forgotten only if its file is really gone, in case deletion was refused
		// or failed.
		if (!File.Exists(RootPictures.Full(root, last))) ClearLast();
	}

	private void ClearLast()
	{
		_last = null;
		LastTitle.Text = "Last scan";
		Last.Show(null, default, 0);
	}

	/// <summary>Scanning has begun: the bar shows progress, and the other work stops until it is over.</summary>
	private void Begin(string text)
	{
		_busy = true;
		// A new source for each scan; End disposes it, so OnStop after End does nothing because
		// _cancel is null.
		_cancel = new CancellationTokenSource();
		FootText.Text = text;
		FootBar.Value = 0;
	}

	private void ShowProgress(string text, int percent)
	{
		// Ignores progress that comes in after End, so the finished bar is not filled again.
		if (!_busy) return;
		FootText.Text = text + " " + percent + "%";
		FootBar.Value = percent;
	}

	private void End(string text)
	{
		_busy = false;
		_cancel?.Dispose();
		_cancel = null;
		FootText.Text = text;
		FootBar.Value = 0;
	}

	// --- Continuous scanning ---------------------------------------------------------

	/// <summary>The window of a continuous run, while one is going.</summary>
	private ContinuousWindow? _run;

	private void OnContinuous(object sender, RoutedEventArgs e) => _ = ContinuousAsync();

	/// <summary>Scans again and again, with a pause between scans to turn the disks over or lay new ones, until the run is stopped.</summary>
	private async Task ContinuousAsync()
	{
		if (_busy || _run is not null || Shell is not { } shell) return;

		if (shell.Root is null && !shell.AskForFolder(false)) return;

		var run = new ContinuousWindow { Owner = Window.GetWindow(this)! };
		var cancelled = false;
		// Marks that the cancel came from the run's window, so the scan is held and done again,
		// rather than the run ending.
		run.CancelRequested += () => { cancelled = true; _cancel?.Cancel(); };
		_previewWindow?.Close();
		_run = run;
		UpdateButtons();
		run.Show();
		var scan = 1;
		var first = true;
		try
		{
			while (true)
			{
				run.CanRedo = scan > 1;
				// The first scan starts at once unless the run is paused; every later scan waits
				// for Next. A false from Next ends the run.
				if (!first || run.Paused ? !await Next() : false) break;
				first = false;
				run.ShowNext("Scan " + scan, "");
				run.CanRedo = false;
				run.CanCancel = true;
				run.ShowScanning(0);
				// Reset before each scan, so a cancel left over from an earlier scan is not
				// mistaken for this one.
				cancelled = false;
				var (outcome, what) = await ScanFramesAsync(run.ShowScanning);
				run.CanCancel = false;

				// Stopped, the run ends; a scan cancelled from the run's window is held to be done again.
				if (run.Stopped) break;
				if (outcome is Outcome.Cancelled)
				{
					// A cancel that did not come from the run's window, such as no folder or no
					// scanner, ends the run.
					if (!cancelled) break;
					run.ShowHeld("The scan was stopped: nothing of it was written. Resume scans the frames again.", false);
					continue;
				}
				// A failure holds the run with its message; the scan number stays the same, so
				// Resume does the scan again.
				if (outcome is Outcome.Failed) { run.ShowHeld(what!, true); continue; }

				// Counts only scans that were written.
				scan++;
			}
		}
		finally
		{
			_run = null;
			run.Finish();
			UpdateButtons();
			shell.SetStatus("Continuous scanning stopped");
		}

		// Waits out the pause before the next scan, while the disks are handled. Redo steps back to the scan before.
		async Task<bool> Next()
		{
			var waiting = Stopwatch.StartNew();
			while (true)
			{
				if (run.Stopped) return false;
				// Redo steps the scan number back by one, so the next scan is numbered like the
				// previous one, and the wait starts over.
				if (run.TakeRedo() && scan > 1) { scan--; waiting.Restart(); }
				run.ShowNext("Scan " + scan, "Turn the disks over, or lay the next ones, in the frames.");
				// A pause restarts the wait, so the full pause is counted again from when the run
				// is resumed.
				if (run.Paused) { run.ShowPaused(); waiting.Restart(); }
				else
				{
					// A pause of zero or less returns at once, before the division by wait below
					// is reached.
					var wait = Math.Max(0, Settings.ContinuousPause);
					var left = wait - waiting.Elapsed.TotalSeconds;
					if (left <= 0) return true;
					// The share of the pause already gone: with 10 s and 2.5 s left, 0.75; the
					// seconds are rounded up, so 2.5 shows as 3 s.
					run.ShowCountdown($"Next scan in {(int)Math.Ceiling(left)} s", 1 - left / wait);
				}
				await Task.Delay(100);
			}
		}
	}

	/// <summary>What the preview window is told of its state.</summary>
	private string PreviewState { get; set; } = "";
}
