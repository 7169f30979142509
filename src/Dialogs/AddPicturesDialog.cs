/*
 * Lets the user move pictures from a folder into a list to add, and returns that list when the
 * dialog is accepted. A PicturePick holds the state: the folder's pictures are on the left and the
 * chosen ones on the right. Both grids are bound to its collections, so any change reruns Update.
 * A folder is read off the UI thread through RootPictures.Under. A generation counter and a
 * cancellation source make sure only the latest read is shown, and closing the window cancels a
 * read in flight.
 */
using System.Collections.Specialized;
using System.Windows;
using System.Windows.Input;
using Serilog;
using DiskScan.Processing;

namespace DiskScan.Dialogs;

/// <summary>
/// Chooses which pictures to add to the project.
/// </summary>
public partial class AddPicturesDialog : Window
    {
        private readonly string _temp;
        /// <summary>
        /// Generation of the folder read. LookAsync and ShowFolder both raise it, and a finished
        /// read whose number no longer matches is thrown away.
        /// </summary>
        private int _look;
        /// <summary>
        /// Cancels the read in flight. It is replaced for each new read and cancelled when the
        /// window closes.
        /// </summary>
        private CancellationTokenSource? _stop;
        /// <summary>
        /// The folder being read, or null once a folder's pictures are shown. While it is set, the
        /// left list shows a reading message and no count.
        /// </summary>
        private string? _looking;

        public PicturePick Pick { get; }

        public AddPicturesDialog(string root, IEnumerable<string> listed, IEnumerable<string> start, string? temp = null)
        {
            InitializeComponent();
            Pick = new PicturePick(root, listed, start);
            _temp = temp;

            InFolderGrid.ItemsSource = Pick.InFolder;
            ToAddGrid.ItemsSource = Pick.ToAdd;

            // One handler serves both collections, so rows moving on either side update the counts
            // and buttons.
            NotifyCollectionChangedEventHandler update = (_, _) => Update();
            Pick.InFolder.CollectionChanged += update;
            Pick.ToAdd.CollectionChanged += update;

            Closed += (_, _) => _stop?.Cancel();

            // Shows the project folder empty at once, then marks it as being read. The left list
            // then reads "Looking through" until OnLoaded starts the real read.
            ShowFolder(root, Array.Empty<string>());
            _looking = Pick.Root;
            Update();
        }

        /// <returns>Paths of the chosen pictures. null if the dialog was
        /// cancelled.</returns>
        public static IReadOnlyList<string>? Ask(
            Window? owner, string root, IEnumerable<string> listed, IEnumerable<string> start, string? temp)
        {
            var dialog = new AddPicturesDialog(root, listed, start, temp);
            if (owner is { IsLoaded: true })
                dialog.Owner = owner;
            else
                dialog.WindowStartupLocation = WindowStartupLocation.CenterScreen;

            // ShowDialog returns true only after OnAdd sets DialogResult, so closing any other way
            // gives null.
            return dialog.ShowDialog() == true ? dialog.Pick.Chosen : null;
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            InFolderGrid.Focus();
            // Not awaited: LookAsync handles its own failures and puts its result on screen
            // itself.
            _ = LookAsync(Pick.Root);
        }

        private async Task LookAsync(string folder)
        {
            // Example: a read of A takes number 3, then the user browses to B, which takes 4. When
            // A finishes, 3 differs from 4, so A's result is dropped.
            var look = ++_look;
            _stop?.Cancel();
            _stop = new CancellationTokenSource();
            var stop = _stop.Token;

            // Copied to locals so the background read does not touch the dialog's members.
            var root = Pick.Root;
            var temp = _temp;
            _looking = folder;
            FolderText.Text = folder;
            FolderText.ToolTip = folder;
            // Empties the left list while the folder is read, so pictures of the previous folder
            // cannot be picked.
            Pick.Show(folder, Array.Empty<string>());
            Update();

            IReadOnlyList<string> found;
            try
            {
                found = await Task.Run(() => RootPictures.Under(folder, root, temp, stop), stop);
            }
            catch (OperationCanceledException)
            {
                // A cancelled read belongs to a folder that was left or to a closed window, so
                // nothing is shown.
                return;
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Could not look through {Folder}", folder);
                // Any other failure is logged, and the folder is shown with no pictures.
                found = Array.Empty<string>();
            }

            if (look != _look || !IsLoaded)
                return; // the folder was changed while this one was still being read

            ShowFolder(folder, found);
        }

        /// <summary>
        /// A folder whose pictures are already known. For the dialog's first folder, and
        /// for a folder that has been looked through.
        /// </summary>
        internal void ShowFolder(string folder, IReadOnlyList<string> pictures)
        {
            // Raising the generation here makes any read still in flight be dropped when it
            // returns.
            _look++;
            _looking = null;
            Pick.Show(folder, pictures);
            FolderText.Text = Pick.LookIn;
            FolderText.ToolTip = Pick.LookIn;
            Update();
        }

        private void Update()
        {
            var n = Pick.InFolder.Count;
            var chosen = Pick.ToAdd.Count;
            var left = InFolderGrid.SelectedItems.Count;
            var right = ToAddGrid.SelectedItems.Count;

            // Blank while a folder is read, so the zero of the emptied list is not shown as a
            // count.
            InFolderCount.Text = _looking is null ? n.ToString() : "";
            ToAddCount.Text = chosen.ToString();
            InFolderPicked.Text = left > 0 ? $"{left} picked" : "";
            ToAddPicked.Text = right > 0 ? $"{right} picked" : "";

            // One text serves as the reading message or, once reading is done, as the note that
            // nothing is left to pick. It is visible only when the left list has no rows.
            InFolderEmpty.Text = _looking is { } looked
                ? "Looking through " + looked + "…"
                : "Every picture here is in the project already, or on the right.";
            InFolderEmpty.Visibility = n == 0 ? Visibility.Visible : Visibility.Collapsed;
            ToAddEmpty.Visibility = chosen == 0 ? Visibility.Visible : Visibility.Collapsed;

            // Disabled while the project folder is already shown, compared without regard to case.
            ProjectFolderButton.IsEnabled = !string.Equals(Pick.LookIn, Pick.Root, StringComparison.OrdinalIgnoreCase);
            AddSelectedButton.IsEnabled = left > 0;
            AddAllButton.IsEnabled = n > 0;
            RemoveSelectedButton.IsEnabled = right > 0;
            RemoveAllButton.IsEnabled = chosen > 0;

            AddButton.IsEnabled = chosen > 0;
            // Example: 1 chosen gives "Add 1 picture", 3 give "Add 3 pictures".
            AddButton.Content = chosen == 1 ? "Add 1 picture" : $"Add {chosen} pictures";
        }

        private void OnBrowse(object sender, RoutedEventArgs e)
        {
            // Opens in the folder now shown; a read starts only if a folder was chosen.
            var browse = new Microsoft.Win32.OpenFolderDialog { Title = "Look in", InitialDirectory = Pick.LookIn };
            if (browse.ShowDialog(this) == true)
                _ = LookAsync(browse.FolderName);
        }

        private void OnProjectFolder(object sender, RoutedEventArgs e) => _ = LookAsync(Pick.Root);

        private void OnPicked(object sender, System.Windows.Controls.SelectionChangedEventArgs e) => Update();

        /// <summary>
        /// Gives a list the keyboard focus when it is clicked, because a grid does not
        /// always.
        /// </summary>
        private void OnListPressed(object sender, MouseButtonEventArgs e)
        {
            if (sender is System.Windows.Controls.DataGrid grid && !grid.IsKeyboardFocusWithin)
                grid.Focus();
        }

        /// <summary>
        /// Marks the grid holding keyboard focus with the accent border. ClearValue lets the
        /// style's border come back.
        /// </summary>
        private void OnListFocus(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (sender is not System.Windows.Controls.DataGrid grid)
                return;

            if (grid.IsKeyboardFocusWithin)
                grid.SetResourceReference(System.Windows.Controls.Control.BorderBrushProperty, "AccentBrush");
            else
                grid.ClearValue(System.Windows.Controls.Control.BorderBrushProperty);
        }

        private void OnAddSelected(object sender, RoutedEventArgs e) =>
            Pick.Add(InFolderGrid.SelectedItems.Cast<PictureRow>());

        private void OnAddAll(object sender, RoutedEventArgs e) => Pick.AddAll();

        private void OnRemoveSelected(object sender, RoutedEventArgs e) =>
            Pick.Remove(ToAddGrid.SelectedItems.Cast<PictureRow>());

        private void OnRemoveAll(object sender, RoutedEventArgs e) => Pick.RemoveAll();

        private void OnInFolderDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (RowUnder(e) is { } row)
                Pick.Add(new[] { row });
        }

        private void OnToAddDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (RowUnder(e) is { } row)
                Pick.Remove(new[] { row });
        }

        /// <summary>
        /// Walks up the visual tree from the clicked element to the first row holding a PictureRow.
        /// Reaching the top without finding a row gives null, as for a click on empty space.
        /// </summary>
        private static PictureRow? RowUnder(MouseButtonEventArgs e)
        {
            for (DependencyObject? element = e.OriginalSource as DependencyObject; element != null; element = System.Windows.Media.VisualTreeHelper.GetParent(element))
            {
                if (element is System.Windows.Controls.Primitives.DataGridColumnHeader)
                    return null; // a column sorts, it does not move a picture

                if (element is System.Windows.Controls.DataGridRow { Item: PictureRow row })
                    return row;
            }
            return null;
        }

        private void OnAdd(object sender, RoutedEventArgs e)
        {
            // Keeps the dialog from being accepted with nothing chosen.
            if (Pick.ToAdd.Count == 0)
                return;
            // Setting DialogResult closes the window and makes ShowDialog return true.
            DialogResult = true;
        }
    }
