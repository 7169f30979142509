using System.Text.Json;
using DiskScan.Disks;
using ArchiveTools.Shared.Infrastructure;
using ArchiveTools.Shared.Processing;
using ArchiveTools.Shared.Scanning;
using Serilog;
namespace DiskScan.Processing;

/// <summary>Reads and writes a project's working file.</summary>
public static class ProjectStore
{
    /// <summary>The extension a working file is written under, including the dot.</summary>
    public const string Extension = ".DiskScan";

    /// <summary>The working file a folder keeps for a project of that name, which is where Disk Scan keeps its own.</summary>
    public static string NamedFor(string root) => Path.Combine(root, Path.GetFileName(Path.TrimEndingDirectorySeparator(root)) + Extension);

    /// <summary>Where the folder's working file is, the one named for it when that exists, failing that the folder's only <c>.DiskScan</c> file, so a renamed folder still opens the project it held.</summary>
    public static string PathFor(string root)
    {
        var named = NamedFor(root);
        if (File.Exists(named)) return named;
        // Two or more such files give the named one, even though it is not there, rather than
        // guessing among them.
        var any = Directory.Exists(root) ? Directory.GetFiles(root, "*" + Extension) : [];
        return any.Length == 1 ? any[0] : named;
    }

    /// <summary>Whatever is saved in a file, the project and how it stood: a new project for a missing file, the project for one that reads, and a new project said to be unreadable for one that does not.</summary>
    public static (Project Project, ProjectFileState State) Load(string file)
    {
        if (!File.Exists(file)) return (new Project(), ProjectFileState.Missing);
        try
        {
            var project = JsonSerializer.Deserialize<Project>(File.ReadAllText(file), SettingsStore.Options);
            if (project is null) return (new Project(), ProjectFileState.Unreadable);
            // The dictionaries are built again with a case-blind comparer, as the reader makes
            // them with its default one, and the picture keys are matched whatever their case.
            project.Pictures = new(project.Pictures, StringComparer.OrdinalIgnoreCase);
            project.Disks.Scans = new(project.Disks.Scans, StringComparer.OrdinalIgnoreCase);
            project.Disks.PictureStrokes = new(project.Disks.PictureStrokes, StringComparer.OrdinalIgnoreCase);
            project.Disks.OwnLabelStrokes();
            if (project.Disks.Found is { } found) found.Frames = new(found.Frames, StringComparer.OrdinalIgnoreCase);
            return (project, ProjectFileState.Read);
        }
        catch (Exception e)
        {
            Log.Warning(e, "Project file {File} could not be read", file);
            return (new Project(), ProjectFileState.Unreadable);
        }
    }

    /// <summary>The file's text as it would be written now, so an unchanged project can be told apart from a changed one.</summary>
    public static string Serialize(Project project)
    {
        // Taken under the lock so the found frames cannot change while they are being written out.
        lock (DiskFound.Gate) return JsonSerializer.Serialize(project, SettingsStore.Options);
    }

    /// <summary>Write it beside the file and move that over it, so a failed write leaves the project as it was rather than half written.</summary>
    public static void Save(string file, Project project)
    {
        // The temporary file sits beside the working file so the move stays on one drive and
        // replaces it whole.
        var temp = file + ".tmp";
        File.WriteAllText(temp, Serialize(project));
        File.Move(temp, file, overwrite: true);
    }

    /// <summary>Whether what the project holds is how the file on disk says it, an empty project counting as saved where no file was read.</summary>
    public static bool IsSaved(string file, Project project, ProjectFileState state)
    {
        // With no file read, or the file gone, only an empty project counts as saved.
        if (state != ProjectFileState.Read || !File.Exists(file)) return project.IsEmpty;
        // Compared as text, so this holds only while serializing the same project gives the same
        // text.
        try { return File.ReadAllText(file) == Serialize(project); }
        catch (IOException) { return false; }
    }
}
