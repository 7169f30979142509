/*
 * Runs the picture-and-disk page: it caches per-project results, fills the picture list from the
 * shell's pictures, routes keys and mouse presses, and switches between the pointer, frame, ruler,
 * arcs and paint tools. Opened clears every cache and the shown disk before it reloads the retouch
 * settings and lists the disks again. Fill rebuilds the list with new items and puts the old
 * selection back by name. Each tool method clears the other tool flags, then calls ShowAgain if
 * painting was on, or otherwise ShowStrip, which syncs the tool buttons and the view's drawing
 * flags. UndoStitch and KeepLabelStitches keep the job's stitch dictionaries in step with each
 * disk's label key.
 */
using ArchiveTools.Shared.Dialogs;
using ArchiveTools.Shared.Processing;
using DiskScan.Disks;
using DiskScan.Processing;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace DiskScan.Views
{
    public partial class DisksView : UserControl
    {
        object _pickerShownKey = new();
        /// <summary>
        /// Keyed by string, ignoring case. Opened clears it together with _readingNow and _unread.
        /// </summary>
        readonly Dictionary<string, IReadOnlyList<DiskFrame>> _found = new(StringComparer.OrdinalIgnoreCase);
        readonly Dictionary<string, int> _readingNow = new(StringComparer.OrdinalIgnoreCase);
        readonly HashSet<string> _unread = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Opened replaces this and _sheets with new empty collections rather than clearing them.
        /// </summary>
        List<DiskEntry> _disks = new();
        Dictionary<string, SheetOfDisks> _sheets = new();

        /// <summary>
        /// Undoes a stitch: asks first when there are strokes to lose, takes the
        /// stitch off, and drops the held strokes and the shown work for it.
        /// </summary>
        void UndoStitch(DiskRow row, bool sleeve = false)
        {
            var join = JoinOf(row.Entry, sleeve);
            // Nothing happens when the entry has no join for this side, or the join is not being
            // stitched.
            if (join is null || !Stitching(join)) return;
            // Strokes are counted only when a mode is set. With zero strokes nothing can be lost,
            // so the question below is skipped.
            int strokes = join.Mode is null ? 0 : StrokesOfStitch(row.Entry, sleeve).Count;
            // Any answer other than Answer.Primary, including Cancel, leaves the stitch and its
            // strokes untouched.
            if (strokes > 0 && MessageDialog.Ask(Window.GetWindow(this), "Undo stitch",
                $"Take the stitch off {Whose(row, sleeve)}?",
                strokes == 1 ? "Its stroke goes with it." : $"Its {strokes} strokes go with it.",
                "Undo stitch", null, "Cancel", true, null, null) != Answer.Primary) return;
            // This must be taken before the stitch is removed, because it decides whether the
            // shown work and the retouch are cleared afterwards.
            bool wasShown = _disk?.Entry == row.Entry && _side == (sleeve ? DiskSide.Sleeve : DiskSide.Label);
            string key = StitchStrokesKey(row.Entry, sleeve);
            // Held strokes are dropped only when they belong to this stitch, matched by the same
            // key StrokesOfStitch uses.
            if (_held?.Key == key) _held = null;
            // The stitch key comes from DiskStitch.Key(sleeve, entry), the same form LabelKeys
            // records.
            _job.Stitches.Remove(DiskStitch.Key(sleeve, row.Entry));
            if (wasShown)
            {
                _stitched = null;
                _retouch?.Unload();
            }
            // ShowDisks rebuilds the rows, so the row passed in may no longer be in the list; the
            // current row is looked up again by its entry.
            ShowDisks();
            if (wasShown && DiskList.Items.OfType<DiskRow>().FirstOrDefault(r => r.Entry == row.Entry) is { } current)
            {
                // The side moves to the first piece of the row that is present, or to Front when
                // none is.
                _side = PiecesOf(current, sleeve).FirstOrDefault(p => p.Present)?.Side ?? DiskSide.Front;
                ShowChosen(current);
            }
            Status = row.Title + ": stitch taken off.";
        }

        /// <summary>
        /// Takes a snapshot from LabelKeys taken before a change. For each entry and side whose key
        /// differs now, it moves the stitch, level and colour settings from the old key to the new
        /// one, but only when either key contains DiskStitch.NewPrefix.
        /// </summary>
        void KeepLabelStitches(IReadOnlyDictionary<(DiskEntry Entry, bool Sleeve), string> before)
        {
            foreach (var ((entry, sleeve), was) in before)
            {
                string now = DiskStitch.Key(sleeve, entry);
                // Unchanged keys are skipped, and so are entries that are no longer among the
                // listed disks.
                if (now == was || !_disks.Contains(entry)) continue;
                if (was.Contains(DiskStitch.NewPrefix) || now.Contains(DiskStitch.NewPrefix))
                {
                    Rename(_job.Stitches, was, now);
                    Rename(_job.OneLevels, was, now);
                    Rename(_job.OneColours, was, now);
                }
            }
        }

        /// <summary>
        /// Makes two entries per disk, one for the label (false) and one for the sleeve (true);
        /// three disks give six keys. A disk listed twice would make ToDictionary throw.
        /// </summary>
        Dictionary<(DiskEntry Entry, bool Sleeve), string> LabelKeys()
            => _disks.SelectMany(d => new[] { false, true }.Select(sleeve => (Key: (d, sleeve), Label: DiskStitch.Key(sleeve, d))))
                .ToDictionary(k => k.Key, k => k.Label);

        void OnPicturePressed(object sender, MouseButtonEventArgs e)
        {
            _picturePress = null;
            // ContainerFromElement climbs from the clicked element to the ListBoxItem holding it,
            // giving null for clicks between items.
            ListBoxItem? item = ItemsControl.ContainerFromElement(PictureList, e.OriginalSource as DependencyObject) as ListBoxItem;
            // Presses with Ctrl or Shift are not recorded, so the list's usual multi-selection
            // still handles them.
            if (_disk is null || Keyboard.Modifiers != ModifierKeys.None || item?.DataContext is not PictureItem picture) return;
            _picturePress = (e.GetPosition(PictureList), picture);
            // Marking the press handled stops the ListBox from changing the selection on press;
            // the release then picks the one item.
            e.Handled = true;
        }

        void OnPictureReleased(object sender, MouseButtonEventArgs e)
        {
            if (_picturePress is not { } press) return;
            _picturePress = null;
            PictureList.SelectedItems.Clear();
            // The release selects the item pressed, not the one under the pointer now, and drops
            // any other selection.
            PictureList.SelectedItem = press.Item2;
        }
        readonly Dictionary<string, CardState> _cards = new(StringComparer.OrdinalIgnoreCase);
        List<(string? Key, DiskEntry? Entry)> _addTargets = new();
        List<PieceSlot> _addSlots = new();
        readonly Dictionary<string, BitmapSource> _thumbs = new();
        /// <summary>
        /// Unlike the string-keyed maps above, this one and _thumbs compare keys by case.
        /// </summary>
        readonly Dictionary<string, string> _layerTaken = new();
        readonly Dictionary<string, PictureMark> _readMarks = new(StringComparer.OrdinalIgnoreCase);

        public DisksView()
        {
            InitializeComponent();
            // The strip head and the pointer bar are taken out of their holders before being
            // handed to the retouch chrome, since a WPF element can have only one parent.
            StripHeadHolder.Children.Remove(StripHead);
            RetouchChrome.StripHead = StripHead;
            PointerBarHolder.Children.Remove(PointerBar);
            RetouchChrome.PointerBar = PointerBar;
            RetouchChrome.Pointing = true;
            // Paint tools stay off until ShowStrip finds something to paint on.
            RetouchChrome.PaintTools = false;
            RetouchChrome.Magnified = View;
            WireRetouch();
            ShowSnap();
            // Each choice pairs a type with its display name; ReadyChoices offers only ReadyTypes.
            View.TypeChoices = [.. Types.Select(t => (t, TypeName(t)))];
            View.ReadyChoices = [.. ReadyTypes.Select(t => (t, TypeName(t)))];
            View.TypeChosen += (_, chosen) => SetFrameType(chosen.Frame, chosen.Kind);
            View.SideTurned += OnSideTurned;
            FrameTypeBox.ItemsSource = Types.Select(TypeName).ToList();
        }

        /// <summary>
        /// Set by the owner after construction. Members such as _job use it directly, while Root
        /// and Status tolerate it being null.
        /// </summary>
        public MainWindow Shell { get; set; } = null!;
        string? Root => Shell?.Root;
        DisksJob _job => Shell.Project.Disks;
        string Status { set => Shell?.SetStatus(value); }

        /// <summary>
        /// Converts between root-relative picture names and full paths through RootPictures.
        /// </summary>
        string NameOf(string path) => RootPictures.Relative(Root, path);
        string PathOf(PictureItem item) => RootPictures.Full(Root, item.Name);

        public Task LoadAsync()
        {
            Fill();
            return Task.CompletedTask;
        }

        public void Opened()
        {
            // Every cached result, the disk and section shown, and any crop or stitch in progress
            // are dropped so nothing carries over from the previous project.
            _readMarks.Clear(); _found.Clear(); _readingNow.Clear(); _unread.Clear(); _sheets = new(); _disks = new(); _disk = null; _section = null; _cropping = null; _stitched = null; _free = null; _pictureShown = null;
            _cards.Clear(); _cardsFilled = false; _thumbs.Clear(); FinishedOpen = false;
            _retouch?.Forget();
            LeaveRetouch();
            KnowFound();
            RetouchChrome.Load(_job.Retouch);
            // Point by default: a press drags a frame or the arcs here, never
            // paints. Painting is switched on with its own button.
            RetouchChrome.Pointing = true;
            _painting = false;
            // _filling stops OnPictureChosen from reacting while the selections are cleared;
            // ShowPicture is then called once directly.
            _filling = true; PictureList.SelectedItems.Clear(); DiskList.SelectedItem = null; _chosen = null; _filling = false;
            ShowPicture();
            ListDisks();
        }

        public void Reread() => ListDisks();

        public void ExportFormatChanged() => ShowDisks();

        public void Fill()
        {
            // Names are kept rather than items, because the list below is rebuilt with new
            // PictureItem objects.
            List<string> picked = PictureList.SelectedItems.Cast<PictureItem>().Select(p => p.Name).ToList();
            bool focusHere = PictureList.IsKeyboardFocusWithin;
            if (Root is null) { PictureList.ItemsSource = null; ShowPicture(); return; }
            var project = Shell.Project;
            var all = Shell.Pictures.Select(n => new PictureItem
            {
                Name = n, Read = _readMarks.TryGetValue(n, out var read) ? read : null, ByHand = project.MarkOf(n), Work = WorkOf(n),
            }).ToList();
            // Every picture is listed, the marked ones first; the rest go in a group of their own
            // once some are marked.
            var ordered = all.Where(p => p.IsMarked).Concat(all.Where(p => !p.IsMarked)).ToList();
            // Groups are set only when something is marked. Otherwise every item keeps a null
            // Group and the list shows a single group.
            if (ordered.Any(p => p.IsMarked))
                foreach (var rest in ordered.Where(p => !p.IsMarked)) rest.Group = "rest";
            _filling = true;
            var view = new ListCollectionView(ordered);
            view.GroupDescriptions.Add(new PropertyGroupDescription(nameof(PictureItem.Group)));
            PictureList.ItemsSource = view;
            // Selection is restored by a case-sensitive name match against the names taken before
            // the refill.
            foreach (var p in ordered.Where(p => picked.Contains(p.Name))) PictureList.SelectedItems.Add(p);
            _filling = false;
            if (PictureList.SelectedItem is { } current) PictureList.ScrollIntoView(current);
            if (focusHere) KeepKeyboard();
            string? shown = (PictureList.SelectedItem as PictureItem)?.Name;
            // A selection that merely went empty keeps the work on screen.
            if (!string.Equals(shown, _pictureShown, StringComparison.OrdinalIgnoreCase) && (shown is not null || _disk is null)) ShowPicture();
        }

        void OnPaneFocus(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (sender is not Border pane) return;
            // The accent border shows while keyboard focus is anywhere inside the pane and is
            // removed when focus leaves.
            if (pane.IsKeyboardFocusWithin) pane.SetResourceReference(Border.BorderBrushProperty, "AccentBrush"); else pane.ClearValue(Border.BorderBrushProperty);
        }

        /// <summary>
        /// Puts the keyboard back on the picked picture once the list is refilled,
        /// so the keys keep changing the selection.
        /// </summary>
        void KeepKeyboard()
        {
            // Layout runs first so the container for the selected item exists; under
            // virtualization ContainerFromItem could otherwise return null, and focus would fall
            // back to the list itself.
            PictureList.UpdateLayout();
            if (PictureList.SelectedItem is { } current && PictureList.ItemContainerGenerator.ContainerFromItem(current) is ListBoxItem container)
            {
                container.Focus();
                return;
            }
            PictureList.Focus();
        }

        void OnPreviewKey(object sender, KeyEventArgs e)
        {
            // Keys typed into a text box are never passed to the picture view.
            if (Keyboard.FocusedElement is TextBoxBase) return;
            if (View.KeyOver(e)) e.Handled = true;
        }

        void OnPreviewKeyUp(object sender, KeyEventArgs e)
        {
            if (View.KeyUpOver(e)) e.Handled = true;
        }

        void OnPictureChosen(object sender, SelectionChangedEventArgs e)
        {
            if (_filling || Root is null) return;
            if (AskedAboutStitch(null)) return;
            ShowPicture();
        }

        /// <summary>
        /// Moves the picture list's selection by one with Page Up and Page Down,
        /// or to either end with Home and End.
        /// </summary>
        public bool PageBy(Key key)
        {
            // Page keys move by one item, not by a screen. For example, with 5 items and index 4
            // selected, PageDown stays at 4; with nothing selected (index -1), PageDown and PageUp
            // both go to 0.
            if (key is not (Key.PageUp or Key.PageDown or Key.End or Key.Home)) return false;
            int count = PictureList.Items.Count;
            if (count == 0) return false;
            int at = PictureList.SelectedIndex;
            PictureList.SelectedIndex = key switch
            {
                Key.PageDown => Math.Min(count - 1, at + 1),
                Key.PageUp => Math.Max(0, at - 1),
                Key.Home => 0,
                _ => count - 1,
            };
            PictureList.ScrollIntoView(PictureList.SelectedItem);
            return true;
        }

        /// <summary>
        /// Keys for the page: Shift+M the ruler, Shift+C the frame tool, Shift+R the
        /// arcs, Ctrl+R turns, Ctrl+Z undoes on a stitch, Tab folds the panes.
        /// False leaves the key where it was.
        /// </summary>
        public bool KeyOnPage(Key key, ModifierKeys modifiers)
        {
            if (key == Key.M && modifiers == ModifierKeys.Shift) { Measure(); return true; }
            if (key == Key.C && modifiers == ModifierKeys.Shift) { TakeFrame(); return true; }
            if (key == Key.R && modifiers == ModifierKeys.Shift) { Rotate(); return true; }
            // Ctrl+R turns clockwise and Ctrl+Shift+R turns the other way.
            if (key == Key.R && modifiers is ModifierKeys.Control or (ModifierKeys.Control | ModifierKeys.Shift))
            {
                if (TurnRightButton.IsEnabled) Turn(clockwise: modifiers == ModifierKeys.Control);
                return true; // taken even when turning is off, so the key goes no further
            }

            // Ctrl+Z is taken only when UndoOnStitched reports it did something; otherwise the key
            // is left for other handlers.
            if (key == Key.Z && modifiers == ModifierKeys.Control && UndoOnStitched()) return true;
            // Tab toggles according to whether the file pane is currently visible.
            if (key == Key.Tab && modifiers == ModifierKeys.None) { ShowPanes(FilesPane.Visibility != Visibility.Visible); return true; }
            return false;
        }

        /// <summary>
        /// Folds the file list and the discs pane away to enlarge the picture, or puts
        /// them back with the widths they were left at.
        /// </summary>
        void ShowPanes(bool show)
        {
            // Widths are saved only when folding, so showing the panes again restores whatever the
            // user had dragged them to.
            if (!show) _paneWidths = (FilesColumn.Width, DisksColumn.Width);
            Visibility state = show ? Visibility.Visible : Visibility.Collapsed;
            FilesPane.Visibility = FilesSplitter.Visibility = DisksPane.Visibility = DisksSplitter.Visibility = state;
            // The minimum widths drop to 0 as well; otherwise the columns could not collapse below
            // 180 and 300.
            FilesColumn.MinWidth = show ? 180 : 0;
            DisksColumn.MinWidth = show ? 300 : 0;
            FilesColumn.Width = show ? _paneWidths.Files : new GridLength(0);
            DisksColumn.Width = show ? _paneWidths.Disks : new GridLength(0);
            DisksGap.Width = FilesGap.Width = new GridLength(show ? 12 : 0);
        }

        void ShowStrip()
        {
            // Painting needs something under it: a free picture, a disk, or a selected picture.
            // When all are gone, painting falls back to the pointer.
            bool over = _free is not null || _disk is not null || PictureList.SelectedItem is PictureItem;
            RetouchChrome.PaintTools = over;
            if (!over && _painting) { _painting = false; RetouchChrome.Pointing = true; }
            // The pointer button is checked only when none of the other tools is active.
            PointerTool.IsChecked = !_painting && !_measuring && !_rotating && !_framing;
            FrameTool.IsChecked = _framing && !_painting;
            View.Sizing = View.DrawsFrames = _framing && !_painting;
            RulerTool.IsChecked = _measuring;
            RotateTool.IsChecked = _rotating && !_painting;
            View.Measuring = _measuring;
            View.Arcs = !_painting;
            View.ArcTool = _rotating && !_painting;
            ShowTurnBar();
            ShowAddBar();
            UpdateLayout();      // the picture grows when the ribbon below it goes
            // The fit runs after the layout pass so it uses the picture's new size.
            FitViewToChrome();
        }

        /// <summary>
        /// Back to the Pointer tool: dragging does what it would with nothing chosen.
        /// A paint tool goes back over the whole picture too.
        /// </summary>
        void Point()
        {
            bool wasPainting = _painting;
            _painting = _measuring = _rotating = _framing = false;
            RetouchChrome.Pointing = true;
            // A paint tool covers the whole picture, so leaving it needs the full ShowAgain;
            // otherwise only the strip and the view flags change.
            if (wasPainting) ShowAgain(); else ShowStrip();
        }

        void OnPointerTool(object sender, RoutedEventArgs e) => Point();

        /// <summary>
        /// Switches to the frame tool: frames are sized or drawn by dragging.
        /// </summary>
        void TakeFrame()
        {
            bool wasPainting = _painting;
            _painting = _measuring = _rotating = false;
            _framing = true;
            RetouchChrome.Pointing = true;
            if (wasPainting) ShowAgain(); else ShowStrip();
            Status = "Drag a frame's corners or edges to size it, or drag on the picture to draw one.";
        }

        void OnFrameTool(object sender, RoutedEventArgs e) => TakeFrame();

        void Measure()
        {
            bool wasPainting = _painting;
            _painting = false;
            _measuring = true;
            _rotating = false;
            _framing = false;
            RetouchChrome.Pointing = true;
            if (wasPainting) ShowAgain(); else ShowStrip();
            Status = "Drag the ruler along something that should be straight, then Straighten or Enter.";
        }

        void OnRulerTool(object sender, RoutedEventArgs e) => Measure();

        void Rotate()
        {
            bool wasPainting = _painting;
            _painting = false;
            _measuring = false;
            _rotating = true;
            _framing = false;
            RetouchChrome.Pointing = true;
            if (wasPainting) ShowAgain(); else ShowStrip();
            Status = "Drag a sphere of the arcs up or down to turn the frame taken, or the side shown.";
        }

        void OnRotateTool(object sender, RoutedEventArgs e) => Rotate();

        void OnPaintToolChosen(RetouchTool tool)
        {
            // Choosing a paint tool unchecks the four pointing tools and turns off the view's
            // sizing, ruler and arcs.
            PointerTool.IsChecked = false;
            FrameTool.IsChecked = false;
            RulerTool.IsChecked = false;
            RotateTool.IsChecked = false;
            _measuring = _rotating = _framing = false;
            View.Sizing = View.DrawsFrames = false;
            View.Measuring = false;
            View.Arcs = false;
            View.ArcTool = false;
            ShowTurnBar();
            if (_painting) return; // switching between the paint tools keeps the panel
            _painting = true;
            ShowAgain();
        }

        /// <summary>
        /// Tool keys for the whole view. Escape goes to the retouch first and
        /// otherwise drops the ruler.
        /// </summary>
        void OnKeyDown(object sender, KeyEventArgs e)
        {
            // While a TextBox has focus, keys stay with the text.
            if (Keyboard.FocusedElement is TextBox) return;
            if (ToolKey(e)) { e.Handled = true; return; }
            if (Keyboard.Modifiers != ModifierKeys.None) return;
            if (e.Key == Key.Escape)
            {
                // Escape is offered to the retouch first. Only if it does not take the key is the
                // ruler dropped, and the key is handled either way.
                if (_retouch?.KeyDown(e) != true) View.GiveUpRuler();
                e.Handled = true;
            }
        }

        /// <summary>
        /// True when the key was one of this screen's own, so a watch on the window
        /// can tell which handler ran without keeping its own list of chords.
        /// </summary>
        public bool ToolKey(KeyEventArgs e)
        {
            if (RetouchChrome.HandleKey(e)) return true;
            // V with no modifiers returns to the pointer. Other keys not taken by the retouch
            // chrome report false.
            if (Keyboard.Modifiers != ModifierKeys.None || e.Key != Key.V) return false;
            Point();
            return true;
        }

        void OnPictureMenu(object sender, ContextMenuEventArgs e)
        {
            List<PictureItem> chosen = PictureList.SelectedItems.Cast<PictureItem>().ToList();
            // With nothing selected the menu is suppressed by marking the event handled. Otherwise
            // its items are rebuilt each time, so their handlers hold the current selection.
            if (chosen.Count == 0 || (PictureList.ContextMenu is not { } menu)) { e.Handled = true; return; }
            menu.Items.Clear();
            var find = new MenuItem { Header = "Find again" };
            find.Click += (_, _) => FindAgain(chosen);
            menu.Items.Add(find);
            menu.Items.Add(new Separator());
            // Marking sets what the pictures are by hand; As read drops the mark.
            foreach (var (header, mark) in new (string, PictureMark?)[] { ("Disks", PictureMark.Disks), ("A label", PictureMark.Label),
                ("A sleeve", PictureMark.Sleeve), ("Not a disk", PictureMark.None), ("As read", null) })
            {
                var item = new MenuItem { Header = "Mark: " + header };
                // A null mark, from the As read item, removes the hand mark from the chosen
                // pictures.
                item.Click += (_, _) => Shell.MarkPictures([.. chosen.Select(p => p.Name)], mark);
                menu.Items.Add(item);
            }
            menu.Items.Add(new Separator());
            var remove = new MenuItem { Header = "Remove from project", InputGestureText = "Del" };
            remove.Click += (_, _) => RemovePickedPictures();
            menu.Items.Add(remove);
        }

        void OnPictureKey(object sender, KeyEventArgs e)
        {
            // Only a bare Delete removes pictures; Delete with any modifier passes through.
            if (e.Key != Key.Delete || Keyboard.Modifiers != ModifierKeys.None) return;
            RemovePickedPictures();
            e.Handled = true;
        }
    }
}
