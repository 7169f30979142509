using ArchiveTools.Shared.Dialogs;
using ArchiveTools.Shared.Infrastructure.Tool;
using ArchiveTools.Shared.Processing;
using ArchiveTools.Shared.Processing.Pdf;
using Serilog;

namespace DiskScan.Disks;

/// <summary>One file to write; <see cref="Sleeve"/> marks a sleeve, which also gets a printable PDF.</summary>
public sealed record ExportJob(string Name, Func<CutOut> Make, bool Sleeve = false);

/// <summary>What a write produced: the file names, and the jobs that could not be made.</summary>
public sealed record ExportResult(IReadOnlySet<string> Written, IReadOnlyList<string> Failed, bool Cancelled);

/// <summary>
/// Batch exporting: the name each disk of each kind carries, which disks are chosen, which
/// strokes apply to a cut, and the writing of the files.
/// </summary>
public static class DiskExport
{
    /// <summary>What a single disk of each kind is saved as, the number following its kind.</summary>
    public static string Stem(DiskKind kind, int number)
    {
        return kind switch
        {
            DiskKind.Tape => $"tape {number}",
            DiskKind.Cartridge => $"cartridge {number}",
            DiskKind.Generic => $"generic {number}",
            DiskKind.CassetteCase => $"case {number}",
            DiskKind.LabelFront or DiskKind.LabelBack or DiskKind.CartridgeLabel => $"label {number}",
            DiskKind.Spine => $"spine {number}",
            DiskKind.Sleeve or DiskKind.SleeveBack => $"sleeve {number}",
            _ => $"disk {number}"
        };
    }

    /// <summary>What a joined image is saved as, with its number.</summary>
    public static string StitchStem(int number) => $"stitch {number}";

    /// <summary>The disks to write with their numbers: all of them, or only the picked ones, each with the number it carries in that list.</summary>
    public static List<(T Item, int Number)> Numbered<T>(IReadOnlyList<T> items, IReadOnlyCollection<T>? picked)
    {
        // Numbers are assigned before filtering, so a picked disk keeps its place in the full
        // list; picking the second and fourth of four gives 2 and 4, not 1 and 2.
        return items.Select((item, i) => (item, i + 1)).Where(n => picked is null || picked.Contains(n.item)).ToList();
    }

    /// <summary>
    /// The strokes to paint onto a cut: the held ones when they belong to it and nothing is
    /// being written, otherwise the kept ones.
    /// </summary>
    public static IReadOnlyList<RetouchStroke> CurrentStrokes(
        string key, IReadOnlyList<RetouchStroke> kept, (string Key, List<RetouchStroke> Strokes)? held, bool writing)
    {
        // While a batch is being written only the kept strokes are used, so strokes still held for
        // editing never reach a file.
        return !writing && held is (var heldKey, var strokes) && heldKey == key ? strokes : kept;
    }

    /// <summary>
    /// The pieces joined into one cut, with the retouching painted over it.
    /// </summary>
    public static CutOut Joined(IReadOnlyList<(CutOut Cut, StitchPiece Piece)> pieces, StitchMode? mode, IReadOnlyList<RetouchStroke> strokes, PictureLevels levels, ColourSettings? colours = null)
    {
        // A null mode falls back to the enum's default value, and only the joined cut from the
        // join's result is kept.
        return DiskStrokes.Painted(DiskStitch.Join(pieces, mode.GetValueOrDefault()).Join, CutMapping.Itself, strokes, levels, colours);
    }

    /// <summary>
    /// Writes each job under <paramref name="folder"/>: the picture in <paramref name="format"/>,
    /// plus a sleeve's printable A4 PDF. One failing does not abandon the rest.
    /// </summary>
    public static async Task<ExportResult> WriteAsync(IReadOnlyList<ExportJob> jobs, string folder, ExportFormat format, IProgress<ProgressReport>? progress, CancellationToken token)
    {
        var written = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var failed = new List<string>();
        var extension = DiskFiles.Extension(format);
        Directory.CreateDirectory(folder);
        for (var i = 0; i < jobs.Count; i++)
        {
            // Cancellation is checked only between jobs, so a job already running finishes and its
            // files are counted before the cancelled result returns.
            if (token.IsCancellationRequested) return new ExportResult(written, failed, true);
            var job = jobs[i];
            // Percent is the share done before this job starts, so the last job reports less than
            // 100; with four jobs it reports 0, 25, 50 and 75.
            progress?.Report(new ProgressReport($"{(job.Sleeve ? job.Name : Path.GetFileNameWithoutExtension(job.Name))}, {i + 1} of {jobs.Count}", i * 100.0 / jobs.Count));
            try
            {
                // Names are gathered case-insensitively, matching the way Windows file names
                // compare, so two jobs differing only in case count once.
                written.UnionWith(await Task.Run(() => Write(job, folder, format, extension)));
            }
            catch (Exception e)
            {
                Log.Error(e, "Exporting {Name} failed", job.Name);
                // A failure is logged and recorded by name, and the loop moves on to the next job.
                failed.Add(job.Name + ": " + e.Message);
            }
        }

        return new ExportResult(written, failed, false);
    }

    /// <summary>
    /// One job on disk: its picture with the soft edge applied, and for a sleeve a printable PDF
    /// as well; when the batch format is PDF, that page is the sleeve's only file.
    /// </summary>
    private static string[] Write(ExportJob job, string folder, ExportFormat format, string extension)
    {
        var made = job.Make();
        // A job that makes nothing is skipped without an entry in either the written or the failed
        // list.
        if (made is null) return [];
        var cut = SoftEdge.Applied(made);
        if (!job.Sleeve)
        {
            // Non-sleeve names are used as given, so they are expected to already carry the
            // extension.
            DiskFiles.Write(cut, Path.Combine(folder, job.Name), format);
            return [job.Name];
        }

        DiskFiles.SleevePdf(cut, Path.Combine(folder, job.Name + ".pdf"));
        // The printable page already is the PDF, so no second PDF is written under the same name.
        if (format == ExportFormat.Pdf) return [job.Name + ".pdf"];
        DiskFiles.Write(cut, Path.Combine(folder, job.Name + extension), format);
        return [job.Name + ".pdf", job.Name + extension];
    }
}
