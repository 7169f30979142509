using ArchiveTools.Shared.Dialogs;
using ArchiveTools.Shared.Infrastructure;
using DiskScan.Dialogs;
using DiskScan.Disks;
using DiskScan.Processing;
using Microsoft.VisualBasic.FileIO;
using Microsoft.Win32;
using Serilog;
using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Input;

namespace DiskScan;

/// <summary>The one window DiskScan has. This is where a folder is
/// opened, where Scan and Disks live, and where a project file is
/// opened, saved and written to.</summary>
public partial class MainWindow : Window
{
    /// <summary>
    /// Null until a folder is open; otherwise the project file beside Root, or the file the program
    /// was started with.
    /// </summary>
    private string? _projectFile;
    /// <summary>
    /// Read, Missing, SetAside or Unreadable. It decides whether Save asks before it replaces the
    /// file, and how PutDownProject checks for unsaved changes.
    /// </summary>
    private ProjectFileState _projectState;
    /// <summary>
    /// How many Busy scopes are open. The progress bar shows while this is above zero.
    /// </summary>
    private int _busy;

    /// <summary>The pages, in the order the tabs stand.</summary>
    private const int ScanIndex = 0;
    private const int DisksIndex = 1;

    /// <summary>
    /// Disks is the page shown at start: DisksTab is checked in the XAML. Navigate is called here
    /// as well, because the Checked handler returns early while ZoomGroup and ToolsGroup are still
    /// null.
    /// </summary>
    public MainWindow()
    {
        InitializeComponent();
        HamburgerButton.Said += SetStatus;
        DisksPage.Shell = this;
        ScanPage.Shell = this;
        ScanPage.GlassStateChanged += ShowGlassButton;
        // TempStore outlives the window, so the handler is taken off again on Closed. Otherwise a
        // closed window would stay referenced and could still be called.
        TempStore.Unwritable += OnTempUnwritable;
        Closed += (_, _) => TempStore.Unwritable -= OnTempUnwritable;
        // The temp store is only shut down when the app has really started. The same guard on
        // App.Started turns off settings, placement and save prompts everywhere in this class.
        Closed += (_, _) => { if (App.Started) PutDownTemp(); };
        SetStatus("Ready");
        ShowRoot();
        Navigate(DisksIndex);
    }

    /// <summary>
    /// Unwritable can be raised off the UI thread, and StatusText may only be touched on the
    /// dispatcher thread, so the call is marshalled there.
    /// </summary>
    private void OnTempUnwritable(string message) => Dispatcher.BeginInvoke(new Action(() => SetStatus(message)));

    /// <summary>The folder the project's pictures are in.</summary>
    public string? Root { get; private set; }

    /// <summary>The project. It holds what the user has set down, and
    /// is saved beside the pictures.</summary>
    public Project Project { get; private set; } = new();

    /// <summary>The pictures in Root itself, not in a subfolder.</summary>
    public IReadOnlyList<string> Pictures { get; private set; } = [];

    public void SetStatus(string message)
    {
        StatusText.Text = message;
        Log.Information("Status: {Message}", message);
    }

    /// <summary>Marks DiskScan busy until the returned scope is
    /// disposed.</summary>
    public IDisposable Busy()
    {
        // Scopes nest. Each Busy call must be matched by one Dispose, and the bar hides only when
        // the last scope is disposed.
        _busy++;
        ShellProgress.Visibility = Visibility.Visible;
        return new Working(this);
    }

    private void Idle()
    {
        // Clamped at zero, so a stray extra Idle can't push the count below zero and leave the bar
        // hidden while later work is still running.
        _busy = Math.Max(0, _busy - 1);
        if (_busy == 0) ShellProgress.Visibility = Visibility.Collapsed;
    }

    private sealed class Working(MainWindow shell) : IDisposable
    {
        /// <summary>
        /// Dropped after the first Dispose, so disposing the same scope twice lowers the count only
        /// once.
        /// </summary>
        private MainWindow? _shell = shell;
        public void Dispose()
        {
            _shell?.Idle();
            _shell = null;
        }
    }

    // Pages

    private void OnPageChecked(object sender, RoutedEventArgs e)
    {
        // Checked fires during InitializeComponent, when IsChecked="True" is set on DisksTab,
        // before later named elements exist. This guard skips that early call.
        if (ViewHost is null || ZoomGroup is null || ToolsGroup is null) return;
        // CommandParameter holds the page index as a string, "0" or "1". It must match ScanIndex
        // and DisksIndex, and the order of the TabItems in ViewHost.
        Navigate(int.Parse((string)((System.Windows.Controls.Primitives.ButtonBase)sender).CommandParameter,
            System.Globalization.CultureInfo.InvariantCulture));
    }

    private void Navigate(int index)
    {
        ViewHost.SelectedIndex = index;
        // The glass tools belong only to Scan, and zoom only to Disks.
        ToolsGroup.Visibility = index == ScanIndex ? Visibility.Visible : Visibility.Collapsed;
        ZoomGroup.Visibility = index == DisksIndex ? Visibility.Visible : Visibility.Collapsed;
        Refresh(index);
    }

    private void Refresh(int index)
    {
        switch (index)
        {
            // LoadAsync is not awaited. Navigating starts the load and returns straight away.
            case ScanIndex: ScanPage.LoadAsync(); break;
            case DisksIndex: DisksPage.LoadAsync(); break;
        }
    }

    private void OnKeyDown(object sender, KeyEventArgs e)
    {
        var mods = Keyboard.Modifiers;

        // These work whatever page is showing, in a text box too.
        if (mods == ModifierKeys.Control && e.Key == Key.N) { NewProject(); e.Handled = true; return; }
        if (mods == ModifierKeys.Control && e.Key == Key.O) { AskForFolder(); e.Handled = true; return; }
        if (mods == ModifierKeys.Control && e.Key == Key.S) { SaveProject(); e.Handled = true; return; }
        // The Ctrl and Ctrl+Shift E checks compare the modifiers exactly. Ctrl alone never
        // triggers Export as, and Ctrl+Shift never triggers a plain Export.
        if (mods == ModifierKeys.Control && e.Key == Key.E) { _ = ExportAsync(ask: false); e.Handled = true; return; }
        if (mods == (ModifierKeys.Control | ModifierKeys.Shift) && e.Key == Key.E)
        { _ = ExportAsync(ask: true); e.Handled = true; return; }
        // The shortcuts above run from PreviewKeyDown before any text box sees the key, so they
        // work even while typing. Everything below leaves text boxes alone.
        if (mods == ModifierKeys.None && e.Key == Key.F5) { RefreshRoot(); e.Handled = true; return; }

        if (ViewHost is null) return;

        // Page keys are plain letters and arrows, and they must not steal typing from a text or
        // password box.
        if (Keyboard.FocusedElement is System.Windows.Controls.Primitives.TextBoxBase or
            System.Windows.Controls.PasswordBox) return;

        if (ViewHost.SelectedIndex == ScanIndex)
        {
            if (ScanPage.KeyOnPage(e.Key, mods)) e.Handled = true;
            return;
        }
        if (ViewHost.SelectedIndex != DisksIndex) return;

        // Paging keys are tried first and need no modifier. After that the page's own keys are
        // tried. Tool keys are tried last, and only when focus is outside the page, on nothing,
        // the window or a button.
        if (mods == ModifierKeys.None && DisksPage.PageBy(e.Key)) { e.Handled = true; return; }
        if (DisksPage.KeyOnPage(e.Key, mods)) { e.Handled = true; return; }
        if (!DisksPage.IsKeyboardFocusWithin &&
            (Keyboard.FocusedElement is null or Window or System.Windows.Controls.Primitives.ButtonBase) &&
            DisksPage.ToolKey(e)) e.Handled = true;
    }

    // The folder, and the project file

    private void OnNewProject(object sender, RoutedEventArgs e) => NewProject();

    /// <summary>Shuts the project and starts a new one, with no folder
    /// open. False if the user keeps what is there.</summary>
    public bool NewProject()
    {
        // Runs before anything is cleared. If the user cancels the save prompt, the current
        // project must stay exactly as it was.
        if (!PutDownProject()) return false;

        // Temp files belong to the folder being left, so they are cleaned before Root is cleared.
        PutDownTemp();
        Root = null;
        _projectFile = null;
        _projectState = ProjectFileState.Missing;
        Project = new Project();
        Pictures = [];
        ScanMemory.Clear();
        ShowRoot();
        DisksPage.Opened();
        DisksTab.IsChecked = true;
        SetStatus("Ready");
        return true;
    }

    private void OnOpenFolder(object sender, RoutedEventArgs e) => AskForFolder();

    /// <summary>Asks for a folder, and puts it down. False if the user
    /// goes no further.</summary>
    public bool AskForFolder(bool askForPictures = true)
    {
        var dialog = new OpenFolderDialog
        {
            Title = "Open the folder the pictures are in",
            InitialDirectory = Root ?? StartIn() ?? ""
        };
        // The folder is chosen before the current project is let go. Cancelling either step leaves
        // everything open as it was.
        if (dialog.ShowDialog(this) != true || !PutDownProject()) return false;

        OpenRoot(dialog.FolderName, ask: askForPictures, read: true);
        return true;
    }

    /// <summary>Where Open Folder starts: the folder a project last
    /// stood in, if it is still there.</summary>
    private static string? StartIn()
    {
        foreach (var recent in RecentProjects.Load())
        {
            var parent = Path.GetDirectoryName(recent);
            // Recent entries are project folders. Open Folder starts in the parent of the most
            // recent one that still exists, so the user can pick it or one of its neighbours.
            if (parent is { Length: > 0 } && Directory.Exists(parent)) return parent;
        }
        return null;
    }

    private void OnShowRecent(object sender, RoutedEventArgs e)
    {
        var recent = RecentProjects.Load();
        var menu = new System.Windows.Controls.ContextMenu { PlacementTarget = (UIElement)sender };
        if (recent.Count == 0)
        {
            menu.Items.Add(new System.Windows.Controls.MenuItem
            { Header = "Nothing opened yet", IsEnabled = false });
        }
        else foreach (var directory in recent)
        {
            var item = new System.Windows.Controls.MenuItem
            {
                Header = Path.GetFileName(directory.TrimEnd(Path.DirectorySeparatorChar)),
                ToolTip = directory
            };
            item.Click += (_, _) =>
            {
                // The closure captures this loop's directory. The current project is let go before
                // another folder opens.
                if (PutDownProject()) OpenRoot(directory, read: true);
            };
            menu.Items.Add(item);
        }
        menu.IsOpen = true;
    }

    /// <summary>What the program was given to open with: a folder, a
    /// project file, or pictures to go into the project there.</summary>
    public void OpenFromCommandLine(IReadOnlyList<string> arguments)
    {
        // Only the first argument that is not a switch is used, and any others are ignored.
        var path = arguments.FirstOrDefault(a => !a.StartsWith('-'));
        if (path is null) return;

        if (Directory.Exists(path)) { OpenRoot(path, read: true); return; }

        if (File.Exists(path))
        {
            var folder = Path.GetDirectoryName(Path.GetFullPath(path));
            if (folder is { Length: > 0 })
            {
                // A project file opens its own folder with that file. A lone picture is added
                // through AddFiles, which can open its folder. Any other file just opens the
                // folder it is in.
                if (path.EndsWith(ProjectStore.Extension, StringComparison.OrdinalIgnoreCase))
                    OpenRoot(folder, projectFile: path, read: true);
                else if (RootPictures.IsPicture(path)) AddFiles([path]);
                else OpenRoot(folder, read: true);
                return;
            }
        }
        SetStatus("Nothing to open at " + path);
    }

    private void OpenRoot(string folder, string? projectFile = null, bool ask = true, bool read = true)
    {
        // Normalising the path lets Root compare equal with the deferred check below, and with the
        // folders kept in the recent list.
        folder = Path.TrimEndingDirectorySeparator(Path.GetFullPath(folder));
        if (!Directory.Exists(folder))
        {
            SetStatus(folder + " is not there");
            return;
        }

        Root = folder;
        // Anything remembered from the previous folder's scans must not carry over.
        ScanMemory.Clear();
        TempStore.Open(folder, App.Settings.TempFolder);
        // A project file given on the command line wins over the default path beside the pictures.
        _projectFile = projectFile ?? ProjectStore.PathFor(folder);

        // A new project started where a project file already is: the
        // file is not read, and is set aside.
        if (!read && File.Exists(_projectFile))
        {
            Project = new Project();
            _projectState = ProjectFileState.SetAside;
        }
        else
        {
            (Project, _projectState) = ProjectStore.Load(_projectFile);
        }

        // The recent colours come from a project that was read; any
        // other project starts with the last ones used.
        if (_projectState == ProjectFileState.Read)
        {
            // The colours are copied, not shared, so later edits to the project don't change the
            // settings, and the other way round.
            App.Settings.LastColours = [.. Project.Disks.Retouch.Recent];
            if (App.Started) App.SaveSettings();
        }
        else Project.Disks.Retouch.Recent = [.. App.Settings.LastColours];

        if (App.Started) RecentProjects.Add(folder);
        Pictures = ListedIn(folder);
        ShowRoot();
        DisksPage.Opened();
        // Checking DisksTab raises Checked, which navigates and reloads Disks, unless it is
        // already checked.
        DisksTab.IsChecked = true;

        var name = Path.GetFileName(folder);
        SetStatus($"Opened {name}: {Pictures.Count} picture{(Pictures.Count == 1 ? "" : "s")}");

        // The unreadable file is left in place. SaveProject asks before it is overwritten.
        if (_projectState == ProjectFileState.Unreadable)
            MessageDialog.Show(this, "DiskScan", "The project file could not be read",
                Path.GetFileName(_projectFile) + " is left as it is, and " + name +
                " opens without it. Saving asks before it is replaced.");

        // A folder with nothing in it asks for pictures, just as a new
        // document asks for an image; and only once the window is up.
        if (ask && Pictures.Count == 0 && App.Started) Dispatcher.BeginInvoke(() =>
        {
            // Checked again when the deferred call runs. By then another folder may be open,
            // pictures may have arrived, or the window may be hidden, and in any of those cases
            // there is nothing to ask.
            if (Root == folder && Pictures.Count == 0 && IsVisible) ChoosePictures();
        }, System.Windows.Threading.DispatcherPriority.Background);
    }

    private IReadOnlyList<string> ListedIn(string root)
        => RootPictures.There(root, Project.ListedPictures());

    private void ShowRoot()
    {
        var name = Root is null ? null : Path.GetFileName(Root);
        Title = $"DiskScan{(name is null ? "" : " — " + name)}";
        FolderCaption.Text = name ?? "No folder open";
        FolderCaption.ToolTip = Root;
        SaveButton.IsEnabled = Root is not null;
        AddPicturesButton.IsEnabled = Root is not null;
        ExportButton.IsEnabled = Root is not null;
        ExportAsButton.IsEnabled = Root is not null;
        RefreshButton.IsEnabled = Root is not null;
    }

    private void OnRefresh(object sender, RoutedEventArgs e) => RefreshRoot();

    /// <summary>Lists the pictures again.</summary>
    public void Reread() => RefreshRoot();

    private void RefreshRoot()
    {
        var root = Root;
        if (root is null) return;

        Pictures = ListedIn(root);
        DisksPage.Reread();
        // Disks is always reread. Scan reloads only while it is showing, and Navigate reloads it
        // when it is next shown.
        if (ViewHost.SelectedIndex == ScanIndex) Refresh(ScanIndex);
        SetStatus($"{Path.GetFileName(root)}: {Pictures.Count} picture{(Pictures.Count == 1 ? "" : "s")}");
    }

    // The glass; see Scan

    private void OnScanEmptyGlass(object sender, RoutedEventArgs e)
        => ScanPage.ScanEmptyGlass(GlassButton);

    private void ShowGlassButton()
    {
        GlassButton.IsEnabled = ScanPage.CanScanGlass;
        if (ScanPage.NeedsGlass)
        {
            GlassButton.SetResourceReference(System.Windows.Controls.Control.BorderBrushProperty, "WarningBrush");
            GlassButton.SetResourceReference(System.Windows.Controls.Control.BackgroundProperty, "GlassNeededBrush");
        }
        else
        {
            GlassButton.ClearValue(System.Windows.Controls.Control.BorderBrushProperty);
            GlassButton.ClearValue(System.Windows.Controls.Control.BackgroundProperty);
        }
    }

    // The pictures

    /// <summary>Set each of these pictures down as a frame, a disk or
    /// nothing. They were all marked the same way.</summary>
    public void MarkPictures(IReadOnlyList<string> pictures, PictureMark? mark)
    {
        foreach (var picture in pictures) Project.SetMark(picture, mark);
        DisksPage.Reread();
    }

    /// <summary>Takes these pictures out of the project. The files stay
    /// where they are.</summary>
    public void RemovePictures(IReadOnlyList<string> pictures)
    {
        if (Root is null || pictures.Count == 0) return;

        var taken = Project.Unlist(pictures);
        RefreshRoot();
        if (taken > 0)
            SetStatus((taken == 1 && pictures.Count == 1 ? pictures[0] : $"{taken} pictures") +
                " taken out of the project; " + $"the file{(taken == 1 ? " is" : "s are")} untouched.");
    }

    /// <summary>Sends these pictures to the Recycle Bin, and takes
    /// whatever is set on them out of the project. Asks first: this is
    /// the one thing that looks at the file.</summary>
    public void DeletePictures(IReadOnlyList<string> pictures)
    {
        var root = Root;
        if (root is null || pictures.Count == 0) return;

        var names = pictures.Count == 1 ? pictures[0] : $"{pictures.Count} pictures";
        var answer = MessageDialog.Ask(this, "Delete", "Delete " + names + "?",
            (pictures.Count == 1 ? "It goes" : "They go") +
            " to the Recycle Bin, with the frames, disks and strokes set on " +
            (pictures.Count == 1 ? "it" : "them") + ".", "Delete");
        if (answer != Answer.Confirm) return;

        int done = 0;
        foreach (var name in pictures)
        {
            var path = RootPictures.Full(root, name);
            try
            {
                // A file that is already gone counts as deleted, so its marks are still cleared
                // below.
                if (File.Exists(path))
                    FileSystem.DeleteFile(path, UIOption.OnlyErrorDialogs, RecycleOption.SendToRecycleBin);
            }
            catch (Exception exception)
            {
                Log.Warning(exception, "{Path} could not be sent to the Recycle Bin", path);
                MessageDialog.Show(this, "Delete", name + " could not be deleted", exception.Message);
                // A picture that failed keeps its mark and disk data, so the project still matches
                // the file that is still there.
                continue;
            }

            Project.SetMark(name, null);
            Project.Disks.ScanRemoved(name);
            done++;
        }
        RefreshRoot();
        if (done > 0)
            SetStatus((done == 1 && pictures.Count == 1 ? pictures[0] : $"{done} pictures") +
                " sent to the Recycle Bin.");
    }

    private void OnAddPictures(object sender, RoutedEventArgs e) => AskForFiles();

    /// <summary>Asks for pictures to add, once a folder is open.</summary>
    public void AskForFiles()
    {
        if (Root is not null) ChoosePictures();
    }

    private void OnDragOver(object sender, DragEventArgs e)
    {
        // The copy cursor shows if at least one dropped file is a picture. AddFiles filters the
        // rest out later.
        e.Effects = e.Data.GetData(DataFormats.FileDrop) is string[] paths &&
            paths.Any(RootPictures.IsPicture) ? DragDropEffects.Copy : DragDropEffects.None;
        e.Handled = true;
    }

    private void OnDrop(object sender, DragEventArgs e)
    {
        if (e.Data.GetData(DataFormats.FileDrop) is not string[] paths) return;
        // The drop is copied and handled later at Background priority, so the drag source is
        // released first, before any dialogs open.
        var dropped = paths.ToArray();
        e.Handled = true;
        Dispatcher.BeginInvoke(() => AddFiles(dropped), System.Windows.Threading.DispatcherPriority.Background);
    }

    /// <summary>Opens the folder's pictures again, with the ones given
    /// already there, for the pictures that are still to come.</summary>
    private void ChoosePictures(IReadOnlyList<string>? start = null)
    {
        var root = Root;
        if (root is null) return;

        var chosen = AddPicturesDialog.Ask(this, root, Project.ListedPictures(), start ?? [],
            App.Settings.TempFolder);
        if (chosen is null)
        {
            RefreshRoot();
            SetStatus("No pictures added. Add pictures asks again.");
            return;
        }

        var (paths, copied) = Bring(root, chosen);
        // Pictures already in the project are dropped, so listing the same file twice adds
        // nothing.
        ListPictures([.. Project.NotListed(paths)]);
        if (copied > 0) SetStatus($"Copied {copied} picture{(copied == 1 ? "" : "s")} into imported: {Pictures.Count} in the project");
    }

    /// <summary>Lists these pictures in the project, and goes to
    /// Disks.</summary>
    private void ListPictures(IReadOnlyList<string> pictures)
    {
        Project.List(pictures);
        DisksTab.IsChecked = true;
        RefreshRoot();
        SetStatus($"Added {pictures.Count} picture{(pictures.Count == 1 ? "" : "s")}: {Pictures.Count} in the project");
    }

    /// <summary>Adds these pictures to the project, and goes to Disks.
    /// With no folder open, the first picture's folder is opened,
    /// asking first about a project file already there. What is not in
    /// the folder is copied into imported, and pictures already listed
    /// are left out.</summary>
    public void AddFiles(IReadOnlyList<string> files)
    {
        var fileList = files.Where(f => File.Exists(f) && RootPictures.IsPicture(f))
            .Select(Path.GetFullPath).ToList();
        // The message names TIFF, PNG and JPG. It should agree with what RootPictures.IsPicture
        // accepts.
        if (fileList.Count == 0) { SetStatus("Only pictures are added: TIFF, PNG and JPG"); return; }

        if (Root is null)
        {
            var folder = Path.GetDirectoryName(fileList[0]);
            if (folder is not { Length: > 0 }) return;
            // Opened, the pictures go into the project there; started
            // new, its file is not read.
            if (OpenOrSetAside(folder) is not { } open) return;
            OpenRoot(folder, ask: false, read: open);
        }
        if (Root is not { } root) return;

        // Into the root as they are; into imported when they are not.
        var (paths, copied) = Bring(root, fileList);
        DisksTab.IsChecked = true;

        // For an empty project, the add dialog opens with the dropped pictures already in it, so
        // the rest can be picked too.
        if (Pictures.Count == 0) ChoosePictures(paths);
        else
        {
            paths = [.. Project.NotListed(paths)];
            if (paths.Count > 0) ListPictures(paths);
            else
            {
                RefreshRoot();
                SetStatus("Nothing added: those pictures are in the project already");
            }
            // When something was copied, this message replaces the status set above.
            if (copied > 0) SetStatus($"Copied {copied} picture{(copied == 1 ? "" : "s")} into imported, and added {paths.Count} to the project");
        }
    }

    /// <summary>Brings the pictures into the folder: one in it stays
    /// where it is, one out of it is copied into imported. Gives back
    /// their paths relative to the folder, and how many were
    /// copied.</summary>
    private (List<string> Paths, int Copied) Bring(string root, IEnumerable<string> pictures)
    {
        var imported = Path.Combine(root, RootPictures.ImportedFolder);
        var copied = 0;
        var paths = new List<string>();
        foreach (var picture in pictures)
        {
            // In the folder already: taken unless it is this program's
            // own.
            if (RootPictures.IsUnder(root, picture))
            {
                // Export results, temp files and files made here are never brought back in as
                // pictures, even though they sit under the folder.
                if (!IsOwn(root, picture)) paths.Add(RootPictures.Relative(root, picture));
                continue;
            }

            // Out of the folder: its own copy into imported, asking when
            // the name is taken.
            var copy = Path.GetFileName(picture);
            if (File.Exists(Path.Combine(imported, copy)))
            {
                var (answer, name) = NameClashDialog.Ask(this, imported, copy);
                // Cancelling the name clash stops the whole batch. Pictures brought in before it
                // are still returned.
                if (answer == Answer.Cancel) break;
                copy = name;
            }
            try
            {
                Directory.CreateDirectory(imported);
                // overwrite is true only after the clash dialog has picked the name, either one
                // the user chose to replace or a new one.
                File.Copy(picture, Path.Combine(imported, copy), overwrite: true);
                copied++;
                paths.Add(RootPictures.Relative(root, Path.Combine(imported, copy)));
                Log.Information("Copied {Picture} into {Folder} as {Name}", picture, imported, copy);
            }
            catch (Exception exception)
            {
                Log.Error(exception, "Could not copy {Picture}", picture);
                MessageDialog.Show(this, "Add pictures",
                    Path.GetFileName(picture) + " could not be copied", exception.Message);
                // The first copy that fails stops the batch, so a failing disk does not raise one
                // error per picture.
                break;
            }
        }
        return (paths, copied);
    }

    /// <summary>Asks, when the folder already has a project file that
    /// reads, whether to open it or start a new project. True opens
    /// it, false starts new, null goes no further.</summary>
    private bool? OpenOrSetAside(string folder)
    {
        var file = ProjectStore.PathFor(Path.TrimEndingDirectorySeparator(Path.GetFullPath(folder)));
        // Before the app has started, or with no readable file, the folder just opens and there is
        // nothing to ask.
        if (!App.Started || !File.Exists(file)) return true;
        var (existing, state) = ProjectStore.Load(file);
        if (state != ProjectFileState.Read) return true;

        var name = Path.GetFileName(Path.TrimEndingDirectorySeparator(Path.GetFullPath(folder)));
        var listed = existing.ListedPictures().Count;
        var saved = File.GetLastWriteTime(file).ToString("d MMMM yyyy, HH:mm");
        var answer = MessageDialog.Ask(this, "Open project", name + " has a project file",
            Path.GetFileName(file) + ", saved " + saved + ", has " + listed +
            $" picture{(listed == 1 ? "" : "s")} in it. " +
            "Open it, and the picture goes into it; or start a new project, and the file is not read: " +
            "it is left as it is, and Save asks before replacing it.",
            "Open project", "Start a new project", confirmIsDefault: false);
        // Any other answer, such as closing the dialog, cancels.
        return answer switch
        {
            Answer.Confirm => true,
            Answer.AltConfirm => false,
            _ => null
        };
    }

    /// <summary>A file is this program's own when it is under export,
    /// was made here, or is anywhere under the temp folder.</summary>
    private static bool IsOwn(string root, string picture)
    {
        var relative = RootPictures.Relative(root, picture);
        var temp = TempStore.FolderOf(root, App.Settings.TempFolder);
        // The export check uses forward slashes, so RootPictures.Relative must return paths with
        // '/' separators.
        return relative.StartsWith(RootPictures.ExportFolder + "/", StringComparison.OrdinalIgnoreCase) ||
            (temp is not null && RootPictures.IsUnder(temp, picture)) || TempStore.IsMade(picture);
    }

    // Save

    private void OnSave(object sender, RoutedEventArgs e) => SaveProject();

    /// <summary>Writes the file beside the pictures. False if it is
    /// not: there is no folder, it could not be read before and is
    /// still to be overwritten, or the file could not be written.</summary>
    public bool SaveProject()
    {
        if (Root is null || _projectFile is null) { SetStatus("No folder is open"); return false; }

        if (_projectState == ProjectFileState.Unreadable &&
            MessageDialog.Ask(this, "Save project",
                "Replace the project file that could not be read?",
                Path.GetFileName(_projectFile) + " could not be read when the folder opened. Saving replaces it.",
                "Replace") != Answer.Confirm) return false;

        // Asks only if the set-aside file is still there. If it has since gone, saving just writes
        // the file.
        if (_projectState == ProjectFileState.SetAside && File.Exists(_projectFile) &&
            MessageDialog.Ask(this, "Save project",
                "Replace the project file that was set aside?",
                Path.GetFileName(_projectFile) +
                " was set aside when this new project was started. Saving replaces it with this project.",
                "Replace") != Answer.Confirm) return false;

        try
        {
            ProjectStore.Save(_projectFile, Project);
            // Once saved, the file holds this project. Later saves don't ask again, and the
            // unsaved-changes check compares against it.
            _projectState = ProjectFileState.Read;
            SetStatus("Saved " + _projectFile);
            return true;
        }
        catch (Exception exception)
        {
            Log.Error(exception, "Could not save the project");
            SetStatus("Could not save the project: " + exception.Message);
            MessageDialog.Show(this, "DiskScan", "The project could not be saved", exception.Message);
            return false;
        }
    }

    // Export

    private void OnExport(object sender, RoutedEventArgs e) => _ = ExportAsync(ask: false);
    private void OnExportAs(object sender, RoutedEventArgs e) => _ = ExportAsync(ask: true);

    private async Task ExportAsync(bool ask)
    {
        if (Root is null) { SetStatus("No folder is open"); return; }

        var format = Project.Export;
        if (ask)
        {
            if (ExportAsDialog.Ask(this, format) is not { } chosen) return;
            // The chosen format is saved in the project before the export runs, so it becomes the
            // default for plain Export and counts as a change to save.
            Project.Export = format = chosen;
            DisksPage.ExportFormatChanged();
        }

        try { await DisksPage.ExportAsync(format); }
        catch (Exception exception) { Log.Error(exception, "Exporting failed"); SetStatus("Export failed: " + exception.Message); }
    }

    // Closing

    /// <summary>Lets go of the project, asking first to save it when it
    /// has changes. False if the user keeps it.</summary>
    private bool PutDownProject()
    {
        // With nothing open there is nothing to lose, so this returns true at once.
        if (!App.Started || Root is not { } root || _projectFile is not { } file) return true;
        // Any stitch in progress on Disks must be let go before the save check, because it may
        // change the project.
        if (!DisksPage.LetGoOfStitch()) return false;
        if (ProjectStore.IsSaved(file, Project, _projectState)) return true;

        return MessageDialog.Ask(this, "Save project", "Save the project?",
            Path.GetFileName(root) + " has changes that are not saved.",
            "Save", "Don't save", confirmIsDefault: false) switch
        {
            Answer.Confirm => SaveProject(),
            Answer.AltConfirm => true,
            _ => false,
        };
    }

    // Settings

    private void OnMenuSettings(object sender, RoutedEventArgs e)
    {
        var before = App.Settings.TempFolder;
        var dialog = new SettingsWindow { Owner = this };
        if (dialog.ShowDialog() != true) return;

        var status = "Settings saved";
        // The rename runs only when a folder is open and the temp folder name has changed,
        // ignoring case.
        if (Root is { } root && !string.Equals(before, App.Settings.TempFolder, StringComparison.OrdinalIgnoreCase))
        {
            var problem = TempStore.Rename(root, before, App.Settings.TempFolder);
            if (problem is not null) status = problem;
            // The store is reopened even if the rename failed, so it points at the folder named in
            // the current setting.
            TempStore.Open(root, App.Settings.TempFolder);
            RefreshRoot();
        }
        ScanPage.ShowGlassState();
        SetStatus(status);
    }

    private void PutDownTemp()
    {
        DisksPage.StopWorkingAhead();
        TempStore.CloseAndClean();
    }

    private void OnSourceInitialized(object? sender, EventArgs e)
    {
        ColorSchemes.TitleBar(this);
        if (App.Started) WindowPlacement.Restore(this);
    }

    private void OnClosing(object? sender, CancelEventArgs e)
    {
        if (!App.Started) return;
        // Cancelling the save prompt keeps the window open. Placement and settings are saved only
        // when it really closes.
        if (!PutDownProject()) { e.Cancel = true; return; }
        WindowPlacement.Save(this);
        App.SaveSettings();
    }
}
