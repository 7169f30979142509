using System.Collections.ObjectModel;
using ArchiveTools.Shared.Processing;
namespace DiskScan.Processing;

/// <summary>A picture on either list: its full path, its file name, the folder it is shown under, its size as text, and its place in the folder it was read from.</summary>
public sealed record PictureRow(string Full, string Name, string Folder, string Size, int Order);

/// <summary>The two lists a picture can be on, with movement between them, kept here so the form holds none of it.</summary>
public sealed class PicturePick
{
    public string Root { get; }
    public string LookIn { get; private set; }
    /// <summary>
    /// Each path the folder shown holds, with its place in the order it was read, kept for every
    /// picture even when it is on no list, so a removed row can go back to its place.
    /// </summary>
    readonly Dictionary<string, int> _here = new(StringComparer.OrdinalIgnoreCase);
    readonly HashSet<string> _listed;

    public ObservableCollection<PictureRow> InFolder { get; } = new();
    public ObservableCollection<PictureRow> ToAdd { get; } = new();

    public PicturePick(string root, IEnumerable<string> listed, IEnumerable<string> start)
    {
        Root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root));
        LookIn = Root;
        _listed = new(listed, StringComparer.OrdinalIgnoreCase);
        foreach (var path in start) Insert(ToAdd, RowOf(RootPictures.Full(Root, path), 0));
    }

    /// <summary>Whether the project keeps the picture, whichever folder holds it: inside the root is the relative path, outside is <c>imported/{name}</c>.</summary>
    public bool InProject(string full) => _listed.Contains(RootPictures.IsUnder(Root, full) ? RootPictures.Relative(Root, full) : RootPictures.ImportedFolder + "/" + Path.GetFileName(full));

    /// <summary>Take a folder's pictures to choose from, dropping any the project keeps or the list already holds, so the two never hold one.</summary>
    public void Show(string folder, IReadOnlyList<string> pictures)
    {
        LookIn = Path.TrimEndingDirectorySeparator(Path.GetFullPath(folder));
        _here.Clear();
        InFolder.Clear();
        // Taken before the folder's rows are made, so a picture already waiting to be added is
        // never shown on both lists.
        var queued = new HashSet<string>(ToAdd.Select(r => r.Full), StringComparer.OrdinalIgnoreCase);
        for (var i = 0; i < pictures.Count; i++)
        {
            _here[pictures[i]] = i;
            if (!InProject(pictures[i]) && !queued.Contains(pictures[i])) InFolder.Add(RowOf(pictures[i], i));
        }
    }

    public IReadOnlyList<string> Chosen
    {
        get
        {
            return ToAdd.Select(r => r.Full).ToList();
        }
    }

    public void Add(IEnumerable<PictureRow> rows)
    {
        // A row is moved only when it leaves the folder's list, so a row not there, or given
        // twice, is never added twice.
        foreach (var row in rows.ToList()) if (InFolder.Remove(row)) Insert(ToAdd, row);
    }

    public void Remove(IEnumerable<PictureRow> rows)
    {
        foreach (var row in rows.ToList())
        {
            if (!ToAdd.Remove(row)) continue;
            // Back to the folder it came from, in its own place rather than at the end, doing nothing when the folder shown does not hold it.
            if (_here.TryGetValue(row.Full, out var at)) Insert(InFolder, row with { Order = at });
        }
    }

    public void AddAll() => Add(InFolder.ToArray());
    public void RemoveAll() => Remove(ToAdd.ToArray());

    /// <summary>A row in its place, by the order the folder was read in, or by name on the list to add.</summary>
    void Insert(ObservableCollection<PictureRow> to, PictureRow row)
    {
        var i = 0;
        // The list to add is sorted by full path in natural order, and the folder's list by the
        // order it was read in; a new row goes before the first row that sorts after it.
        if (!ReferenceEquals(to, InFolder)) while (i < to.Count && NaturalComparer.Instance.Compare(to[i].Full, row.Full) < 0) i++;
        else while (i < to.Count && to[i].Order < row.Order) i++;
        to.Insert(i, row);
    }

    PictureRow RowOf(string full, int order)
    {
        var file = new FileInfo(full);
        // Under the root a row is named by its folder relative to the root, or by the root's own name at the top; outside the root by the whole folder path.
        string folder;
        if (RootPictures.IsUnder(Root, full))
        {
            // The relative path is turned to this machine's separators to take its folder, then
            // back to forward slashes; a picture at the top gives an empty folder.
            var own = Path.GetDirectoryName(RootPictures.Relative(Root, full).Replace('/', Path.DirectorySeparatorChar))?.Replace('\\', '/');
            folder = string.IsNullOrEmpty(own) ? Path.GetFileName(Root) : own;
        }
        else folder = Path.GetDirectoryName(full) ?? "";
        return new(full, file.Name, folder, file.Exists ? ArchiveTools.Shared.Infrastructure.AppLogs.Describe(file.Length) : "", order);
    }
}
