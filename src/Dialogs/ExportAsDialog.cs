/*
 * Asks for an export format, with one radio choice per format, starting on the format passed in.
 * It returns the choice, or null.
 */
using System.Windows;
using DiskScan.Disks;

namespace DiskScan.Dialogs;

/// <summary>
/// Which format to save the picture as.
/// </summary>
public partial class ExportAsDialog : Window
    {
        /// <summary>
        /// Stays null unless Export is pressed, which is how a cancel is told apart.
        /// </summary>
        private ExportFormat? _chosen;

        private ExportAsDialog(ExportFormat format)
        {
            // The choices exist only after InitializeComponent. The passed format's choice is then
            // checked, and any format without its own choice falls back to PNG.
            InitializeComponent();
            (format switch
            {
                ExportFormat.Tiff => TiffChoice,
                ExportFormat.Jpg => JpgChoice,
                ExportFormat.Pdf => PdfChoice,
                _ => PngChoice
            }).IsChecked = true;
        }

        /// <returns>The chosen format, or null if the dialog was cancelled.</returns>
        public static ExportFormat? Ask(Window? owner, ExportFormat format)
        {
            var dialog = new ExportAsDialog(format);
            if (owner is { IsLoaded: true })
                dialog.Owner = owner;
            else
                dialog.WindowStartupLocation = WindowStartupLocation.CenterScreen;

            dialog.ShowDialog();
            return dialog._chosen;
        }

        private void OnExport(object sender, RoutedEventArgs e)
        {
            // If no choice is checked, PNG is returned.
            _chosen = TiffChoice.IsChecked == true ? ExportFormat.Tiff :
                JpgChoice.IsChecked == true ? ExportFormat.Jpg :
                PdfChoice.IsChecked == true ? ExportFormat.Pdf :
                ExportFormat.Png;
            Close();
        }
    }
