using System.Globalization;
using System.Windows;
using DiskScan.Disks;

namespace DiskScan.Dialogs;

/// <summary>
/// The program's settings, on the pages of <see cref="ArchiveTools.Shared.Views.SettingsPages"/>. Nothing is written to
/// <see cref="App.Settings"/> until every value has been checked, and then they are saved; a bad value shows its page,
/// says why it cannot be kept, and is selected for correcting.
/// </summary>
public partial class SettingsWindow : Window
{
    public SettingsWindow()
    {
        InitializeComponent();
        var settings = App.Settings;
        PauseBox.Text = settings.ContinuousPause.ToString(CultureInfo.CurrentCulture);
        TempBox.Text = settings.TempFolder;
        // Memory for pictures in GB: the saved limit, or the default worked out from this PC.
        _memoryShown = MemoryBox.Text = Gb(settings.MemoryMb ?? (int)(ScanMemory.DefaultBudget >> 20));
        MemoryHint.Text = "The pictures read, the items cut and the stitches joined are kept in memory within this, so they are not made again. When it is full, what was used longest ago is let go of, and made again from the scan when it is asked for. Worked out the first time DiskScan started: " +
            "a quarter of this PC's memory, at most 4 GB — " + Gb((int)(ScanMemory.DefaultBudget >> 20)) +
            " GB. This PC has " + Gb((int)(PcMemory >> 20)) + " GB.";
        ShowOcr();
        GlassProfiles.Show(settings.ScannerId, settings.ScannerName);
    }

    /// <summary>
    /// Whether the text on a piece can be read, and in which languages. Read again each time this opens,
    /// as what Windows finds installed can change without DiskScan starting again.
    /// </summary>
    private void ShowOcr()
    {
        // This is read again on every opening rather than cached, because OCR languages can be
        // installed while DiskScan runs.
        var languages = DiskText.Languages;
        var copy = DiskText.InstallCommand();
        OcrState.Text = languages.Count > 0
            ? "Installed: labels and sleeves are turned upright by their text."
            : "Not installed: labels and sleeves are not turned by their text, and are turned by hand.";
        OcrLanguages.Text = languages.Count > 0 ? string.Join(", ", languages) : "None";
        OcrState.Foreground = (System.Windows.Media.Brush)FindResource(
            languages.Count > 0 ? "TextPrimaryBrush" : "WarningBrush");

        OcrHint.Text = "DiskScan reads the text on labels and sleeves with Windows' own OCR, to turn " +
            "them upright. Windows has it for each language whose OCR is installed: under Settings, Time & " +
            "language, Language & region, or with this in PowerShell as administrator — click to copy it: " + copy;
        OcrHint.Copy = copy;
    }

    /// <summary>Shows the page the value is on and says why it cannot be kept, where it can be corrected, and leaves the cursor there.</summary>
    private void Refuse(ArchiveTools.Shared.Views.SettingsPage page, System.Windows.Controls.TextBox box, string heading, string text)
    {
        Pages.Show(page);
        ArchiveTools.Shared.Dialogs.MessageDialog.Show(this, "Settings", heading, text);
        box.Focus();
        box.SelectAll();
    }

    private void OnSave(object sender, RoutedEventArgs e)
    {
        var settings = App.Settings;
        // Each value is read and either kept on the settings or refused with what it must be instead.
        // Nothing is handed out to the settings object until every value has been read, so a refusal
        // leaves the settings exactly as they were.
        var tempFolder = TempBox.Text.Trim();
        // The checks run in page order: folders, then pause, then memory. Only the first bad value
        // is refused.
        if (!TempStore.IsFolderName(tempFolder))
        {
            Refuse(FoldersPage, TempBox, "The temp folder must be a folder within the project folder",
                "Give a name such as temp, or a path under the project folder such as work\\temp.");
            return;
        }
        // The pause is in seconds, from 0 to 600 with both ends allowed. Fractions such as 2,5 are
        // accepted as 2.5.
        if (!TryNumber(PauseBox.Text, out var pause) || pause is < 0 or > 600)
        {
            Refuse(ScanningPage, PauseBox, "The pause must be a number of seconds from 0 to 600",
                "Continuous pause reads \"" + PauseBox.Text.Trim() + "\". Give the seconds alone, such as 10.");
            return;
        }
        // The box's text is compared with the text shown on opening. An untouched box leaves
        // settings.MemoryMb as it was, null included, so a default limit keeps following this PC.
        var memoryChanged = MemoryBox.Text.Trim() != _memoryShown;
        var pcGb = Gb((int)(PcMemory >> 20));
        var memoryMb = 0;
        if (memoryChanged)
        {
            // The amount is compared in whole MB after rounding. The least is 512 MB, so 0.5 GB
            // passes. The most is this PC's memory, taken as bytes >> 20.
            if (!TryNumber(MemoryBox.Text, out var memoryGb)
                || Math.Round(memoryGb * 1024) is < 512 || Math.Round(memoryGb * 1024) > (PcMemory >> 20))
            {
                Refuse(MemoryPage, MemoryBox,
                    $"Memory for pictures must be from {Gb(512)} to {pcGb} GB",
                    $"Memory for pictures reads \"{MemoryBox.Text.Trim()}\". Give the GB alone, such as {Gb(2048)}; this PC has {pcGb} GB.");
                return;
            }
            memoryMb = (int)Math.Round(memoryGb * 1024);
        }

        // Writing starts only here, after every check has passed, so a refusal above changes
        // nothing.
        settings.TempFolder = tempFolder;
        GlassProfiles.RemoveMarked();
        settings.ContinuousPause = pause;
        ScanCompressionCard.Keep();
        if (memoryChanged)
        {
            // Applied now as well as saved.
            settings.MemoryMb = memoryMb;
            // The new limit takes effect on the picture memory now, not only at the next start.
            ScanMemory.FromSettings(settings);
        }
        Pages.Keep();
        App.SaveSettings();
        DialogResult = true;
    }

    /// <summary>
    /// The memory value shown when this opened, so saving changes the limit only when it was edited.
    /// </summary>
    private readonly string _memoryShown;

    // Read each time: the memory this PC has.
    private static long PcMemory => GC.GetGCMemoryInfo().TotalAvailableMemoryBytes;

    /// <summary>
    /// A comma is read as a decimal point, so "1,024" gives 1.024, not 1024. NaN and infinities are
    /// refused.
    /// </summary>
    private static bool TryNumber(string text, out double value) =>
        double.TryParse(text.Trim().Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out value) && double.IsFinite(value);

    /// <summary>An amount in MB, shown as GB.</summary>
    private static string Gb(int mb) => (mb / 1024d).ToString("0.##", CultureInfo.CurrentCulture);
}
