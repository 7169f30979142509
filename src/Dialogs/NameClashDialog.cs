using System.IO;
using System.Windows;
using System.Windows.Controls;
using ArchiveTools.Shared.Dialogs;
using DiskScan.Processing;

namespace DiskScan.Dialogs;

/// <summary>
/// Asks what to do when a picture with the name of the file that is coming in is
/// already in the project's folder: give the new one another name, or overwrite the one
/// there.
/// </summary>
public partial class NameClashDialog : Window
    {
        private readonly string _folder;
        private Answer _answer = Answer.Cancel;

        private NameClashDialog(string folder, string name)
        {
            InitializeComponent();
            _folder = folder;

            HeadingText.Text = name + " is already there";
            MessageText.Text = "A file of that name is already in " + Path.GetFileName(folder) +
                ". Give the picture another name, or overwrite the one there.";

            // Starts with a free name, so Rename can be pressed at once.
            NameBox.Text = FreeName(folder, name);
            Loaded += (_, _) =>
            {
                NameBox.Focus();
                // Selects only the stem, so typing replaces the name but keeps the extension.
                NameBox.Select(0, Path.GetFileNameWithoutExtension(NameBox.Text).Length);
            };
        }

        public static (Answer Answer, string Name) Ask(Window? owner, string folder, string name)
        {
            var dialog = new NameClashDialog(folder, name);
            if (owner is { IsLoaded: true })
                dialog.Owner = owner;
            else
                dialog.WindowStartupLocation = WindowStartupLocation.CenterScreen;

            dialog.ShowDialog();
            return dialog._answer switch
            {
                Answer.Yes => (Answer.Yes, dialog.NameBox.Text.Trim()),
                Answer.No => (Answer.No, name),
                _ => (Answer.Cancel, name)
            };
        }

        /// <summary>
        /// The name with a (2), then with a (3), and so on: the first of these that is
        /// not there already.
        /// </summary>
        public static string FreeName(string folder, string name)
        {
            var stem = Path.GetFileNameWithoutExtension(name);
            var extension = Path.GetExtension(name);

            // Counts up with no limit until a name is free; "scan.png" gives "scan (2).png", then
            // "scan (3).png" if that is there.
            for (int i = 2; ; i++)
            {
                var candidate = $"{stem} ({i}){extension}";
                if (!File.Exists(Path.Combine(folder, candidate)))
                    return candidate;
            }
        }

        private void OnNameChanged(object sender, TextChangedEventArgs e)
        {
            var name = NameBox.Text.Trim();
            // Rename is allowed only for a non-empty name with no invalid characters, that is a
            // picture and is not already in the folder.
            RenameButton.IsEnabled = name.Length > 0 &&
                name.IndexOfAny(Path.GetInvalidFileNameChars()) < 0 &&
                RootPictures.IsPicture(name) &&
                !File.Exists(Path.Combine(_folder, name));
        }

        private void OnRename(object sender, RoutedEventArgs e)
        {
            _answer = Answer.Yes;
            Close();
        }

        private void OnOverwrite(object sender, RoutedEventArgs e)
        {
            _answer = Answer.No;
            Close();
        }
    }
