// Stand-in for ArchiveTools.Shared (the maker's library): what shared code reads of a tool's settings, written from DiskScan's calls.
using ArchiveTools.Shared.Scanning;

namespace ArchiveTools.Shared.Infrastructure;

/// <summary>The colour scheme of windows: as the system is set.</summary>
public enum ColorScheme { System }

/// <summary>The settings every tool has.</summary>
public interface IToolSettings;

/// <summary>The settings of a tool that scans.</summary>
public interface IScanSettings
{
    /// <summary>The compression a scan is saved with, as the settings choose it.</summary>
    ScanCompression ScanCompression { get; set; }
}
