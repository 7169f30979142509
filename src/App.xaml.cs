using System.Text.Json;
using System.Windows;
using ArchiveTools.Shared.Infrastructure;
using DiskScan.Disks;
using DiskScan.Infrastructure;
using Serilog;

namespace DiskScan;

/// <summary>The program's start: the settings, the log and the picture memory, then the window.</summary>
public partial class App : Application
{
    /// <summary>False until start-up is done; settings, placement and save prompts wait for it.</summary>
    public static bool Started { get; private set; }

    /// <summary>The settings, read at start, saved by <see cref="SaveSettings"/>.</summary>
    public static AppSettings Settings { get; private set; } = new();

    private static string SettingsFile => Path.Combine(AppPaths.Root, "settings.json");

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        Log.Logger = new LoggerConfiguration()
            .WriteTo.File(Path.Combine(AppPaths.Root, "logs", "DiskScan-.log"), rollingInterval: RollingInterval.Day)
            .CreateLogger();
        // A missing file gives the defaults.
        if (File.Exists(SettingsFile))
            Settings = JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(SettingsFile), SettingsStore.Options) ?? new();
        ScanMemory.FromSettings(Settings);
        Log.Information("DiskScan started");

        var window = new MainWindow();
        Started = true;
        MainWindow = window;
        window.Show();
        window.OpenFromCommandLine(e.Args);
    }

    public static void SaveSettings()
    {
        Directory.CreateDirectory(AppPaths.Root);
        File.WriteAllText(SettingsFile, JsonSerializer.Serialize(Settings, SettingsStore.Options));
    }

    protected override void OnExit(ExitEventArgs e)
    {
        Log.CloseAndFlush();
        base.OnExit(e);
    }
}
