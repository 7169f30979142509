/*
 * Keeps values made from scans as files in a temp folder under a root, so they can be read back
 * instead of made again. Open sets the root and folder under a lock. PathOf turns a kind, version
 * and key into a hashed file path. ReadOrMake reads that path through a Stored's Read, or makes
 * the value and queues a background write through Save. Pending holds one write task per path, so
 * Flush can wait for them before the folder is read or moved, as Rename does. Cut, Screen, Small
 * and Reading keep pixels as PNG beside a JSON file of numbers, and every file goes through
 * Written.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Serilog;

namespace DiskScan.Disks;

public static partial class TempStore
{
    /// <summary>
    /// Guards _root, _folder and _unwritableSaid, which write tasks on pool threads read as well as
    /// callers.
    /// </summary>
    private static readonly object Gate = new();

    /// <summary>
    /// One write task per path, with paths compared ignoring case, so two paths differing only in
    /// case count as one write.
    /// </summary>
    private static readonly ConcurrentDictionary<string, Task> Pending =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Full path of the root with no trailing separator, so PathOf can strip root plus exactly one
    /// separator from keys.
    /// </summary>
    private static string? _root;
    /// <summary>
    /// Null while the store is closed; PathOf then gives null, and nothing is read or saved.
    /// </summary>
    private static string? _folder;
    /// <summary>
    /// Set by the first failed write, so Unwritable is raised at most once per Open.
    /// </summary>
    private static bool _unwritableSaid;

    public static string? Folder { get { lock (Gate) return _folder; } }

    /// <summary>
    /// Raised from the thread-pool thread that ran the failed write, not from the caller's thread.
    /// </summary>
    public static event Action<string>? Unwritable;

    /// <summary>
    /// "C:\scans\" and "C:\scans" give the same root here. Resetting _unwritableSaid lets a newly
    /// opened folder report its own write failure.
    /// </summary>
    public static void Open(string root, string name)
    {
        lock (Gate)
        {
            _root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root));
            _folder = FolderOf(_root, name);
            _unwritableSaid = false;
        }
    }

    /// <summary>
    /// Writes already queued still run, because each task holds its own path; only new reads and
    /// saves stop.
    /// </summary>
    public static void Close()
    {
        lock (Gate) { _folder = null; _root = null; }
    }

    /// <summary>Closes the store and waits for its pending writes, so the folder left holds only whole files.</summary>
    public static void CloseAndClean() { Close(); Flush(); }

    /// <summary>
    /// Move the temp folder named <paramref name="from"/> to <paramref name="to"/>.
    /// Gives null when there was nothing to move or the move worked, otherwise a
    /// message saying the folder stayed where it was.
    ///
    /// The store is closed and every pending write finished before the move.
    /// </summary>
    public static string? Rename(string root, string from, string to)
    {
        // Nothing is moved when either name gives no folder or the old folder does not exist.
        if (FolderOf(root, from) is not { } was
            || FolderOf(root, to) is not { } now
            || !Directory.Exists(was)) return null;

        // The added separator stops "C:\t\temp2" from counting as inside "C:\t\temp": it starts
        // with "C:\t\temp" but not with "C:\t\temp\".
        var underWas = was + Path.DirectorySeparatorChar;
        var underNow = now + Path.DirectorySeparatorChar;

        // Directory.Move cannot move a folder into itself or over an existing folder, so those
        // cases are refused with a message before anything is closed.
        if (Directory.Exists(now) || now.StartsWith(underWas, StringComparison.OrdinalIgnoreCase) || was.StartsWith(underNow, StringComparison.OrdinalIgnoreCase))
            return "Settings saved; the temp folder " + Path.GetRelativePath(root, was) + " is left where it is";

        // Close comes before Flush: once closed, PathOf gives null, so ReadOrMake queues no new
        // writes under the old folder while Flush waits.
        Close();
        Flush();

        // The store stays closed whether or not the move works; Open has to be called again to use
        // it.
        try
        {
            // The new folder's parent may not exist yet.
            Directory.CreateDirectory(Path.GetDirectoryName(now)!);
            Directory.Move(was, now);
            Log.Information("Temp folder {From} moved to {To}", was, now);
            return null;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            Log.Warning(e, "Temp folder {From} could not be moved to {To}", was, now);
            return "Settings saved; the temp folder " + Path.GetRelativePath(root, was) + " could not be moved: " + e.Message;
        }
    }

    /// <summary>
    /// Reads the stored value when its JSON file exists, or else calls make. Any read failure
    /// deletes every file of that path, so the value is made and saved fresh. When the store is
    /// closed, at is null and the made value is returned unsaved. The save is only queued, so this
    /// returns before the files exist.
    /// </summary>
    internal static T ReadOrMake<T>(Stored<T> stored, string key, Func<T> make) where T : class
    {
        var at = PathOf(stored, key);

        if (at is not null && File.Exists(at + ".json"))
        {
            try { return stored.Read(at); }
            catch (Exception e) { Log.Warning(e, "{File} in temp could not be read: made again", at); Forget(at); }
        }

        var value = make();

        // A store closed or moved while the value was made no longer holds this path.
        if (at is not null && at == PathOf(stored, key)) Save(stored, at, value);

        return value;
    }

    /// <summary>
    /// Example: with root "C:\scans", key "C:\scans\a\b.tif" is hashed as "a\b.tif" together with
    /// kind and version, so the same scan under another root gives the same name, and a new version
    /// gives new files. The name is the first 16 bytes of SHA-256 as 32 lowercase hex digits.
    /// </summary>
    internal static string? PathOf<T>(Stored<T> stored, string key)
    {
        string? root, folder;

        // Both are read in one lock so they come from the same Open.
        lock (Gate) { root = _root; folder = _folder; }

        if (root is null || folder is null) return null;

        // Keys are hashed relative to the root.
        var relative = key.Replace(root + Path.DirectorySeparatorChar, "", StringComparison.OrdinalIgnoreCase);

        var hash = System.Security.Cryptography.SHA256.HashData(
            Encoding.UTF8.GetBytes($"{stored.Kind}|{stored.Version}|{relative}"));

        // The path has no extension; each Stored adds its own, such as ".json" or ".mask.png".
        return Path.Combine(folder, stored.Kind, Convert.ToHexString(hash, 0, 16).ToLowerInvariant());
    }

    /// <summary>
    /// The task is made unstarted and only started if TryAdd wins, so a second save of a path that
    /// is still being written is dropped rather than writing the same files at once.
    /// </summary>
    private static void Save<T>(Stored<T> stored, string at, T value)
    {
        var writing = new Task(() =>
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(at)!);
                stored.Write(value, at);
            }
            catch (Exception e)
            {
                // Deleting every file of the path stops a later ReadOrMake from finding a JSON
                // file whose PNG is missing or old.
                Forget(at);
                Log.Warning(e, "{File} could not be written to temp", at);

                bool tell;
                // Test and set in one lock, so only one failing write raises the event.
                lock (Gate) { tell = !_unwritableSaid; _unwritableSaid = true; }

                if (tell) Unwritable?.Invoke("The temp folder could not be written, so DiskScan works from memory: " + e.Message);
            }
            finally
            {
                // Removed whether or not the write worked, so a later Save of this path can start
                // again.
                Pending.TryRemove(at, out _);
            }
        });

        // TaskScheduler.Default runs the write on the thread pool, whatever scheduler the caller
        // runs on.
        if (Pending.TryAdd(at, writing)) writing.Start(TaskScheduler.Default);
    }

    /// <summary>
    /// Wait until every file put in the temp folder is written: everything that
    /// reads the folder back, and everything about to clear it away, needs it.
    /// </summary>
    public static void Flush()
    {
        // Takes the tasks pending when called; writes queued after this are not waited for. A
        // task's failure is ignored here: Flush only needs it finished.
        foreach (var writing in Pending.Values.ToList())
        {
            try { writing.Wait(); } catch (AggregateException) { }
        }
    }

    /// <summary>
    /// Deletes every file named at plus a suffix, such as x.json, x.png, x.mask.png and drafts left
    /// by Written. Failures are logged, never thrown.
    /// </summary>
    private static void Forget(string at)
    {
        try
        {
            var folder = Path.GetDirectoryName(at);
            if (!Directory.Exists(folder)) return;

            foreach (var file in Directory.EnumerateFiles(folder, Path.GetFileName(at) + ".*"))
                File.Delete(file);
        }
        catch (Exception e)
        {
            Log.Warning(e, "{File} could not be deleted from temp", at);
        }
    }

    /// <summary>
    /// Writes pixels of the given format as a PNG.
    /// </summary>
    internal static void WritePng(string path, byte[] pixels, int width, int height, PixelFormat format, double dpi)
    {
        // Bits are rounded up to whole bytes: width 10 in Bgr24 gives (240 + 7) / 8 = 30, in Gray8
        // gives 10.
        var stride = (width * format.BitsPerPixel + 7) / 8;

        var image = BitmapSource.Create(width, height,
            dpi > 0 ? dpi : 96, dpi > 0 ? dpi : 96,
            format, null, pixels, stride);

        var encoder = new PngBitmapEncoder { Interlace = PngInterlaceOption.Off };
        encoder.Frames.Add(BitmapFrame.Create(image));

        Written(path, file => encoder.Save(file));
    }

    /// <summary>
    /// Reads a PNG into the pixel format asked for.
    /// </summary>
    internal static (byte[] Pixels, int Width, int Height) ReadPng(string path, PixelFormat format)
    {
        BitmapSource image;

        // OnLoad decodes the whole image before the stream closes at the end of the using.
        // IgnoreColorProfile keeps the stored pixel values.
        using (var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            image = BitmapDecoder.Create(file, BitmapCreateOptions.PreservePixelFormat | BitmapCreateOptions.IgnoreColorProfile, BitmapCacheOption.OnLoad).Frames[0];

        // Converted only when the file's format differs from the one asked for.
        var converted = image.Format == format ? image : new FormatConvertedBitmap(image, format, null, 0);
        var stride = (converted.PixelWidth * format.BitsPerPixel + 7) / 8;

        var pixels = new byte[stride * converted.PixelHeight];
        converted.CopyPixels(pixels, stride, 0);

        return (pixels, converted.PixelWidth, converted.PixelHeight);
    }

    /// <summary>
    /// Writes the numbers kept beside a picture as JSON.
    /// </summary>
    internal static void WriteJson<TNumbers>(string at, TNumbers numbers)
        => Written(at + ".json", file => JsonSerializer.Serialize(file, numbers));

    /// <summary>
    /// A file holding JSON null throws as well, so ReadOrMake handles it like any unreadable file.
    /// </summary>
    internal static TNumbers ReadJson<TNumbers>(string at)
        => JsonSerializer.Deserialize<TNumbers>(File.ReadAllBytes(at + ".json"))
           ?? throw new InvalidDataException(at + ".json is empty");

    /// <summary>
    /// A kept file has to be a complete one: a file half written when the program
    /// stops would be read as if it were whole, so it is written where it is not
    /// kept and then given its name.
    /// </summary>
    private static void Written(string path, Action<Stream> write)
    {
        // The Guid makes each draft name unique, so two writers of one path never share a draft,
        // and CreateNew fails rather than write into an existing file.
        var draft = $"{path}.{Guid.NewGuid():N}.writing";

        try
        {
            using (var file = new FileStream(draft, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                write(file);

            // Replaces any older file at path.
            File.Move(draft, path, overwrite: true);
        }
        finally
        {
            // After a successful move the draft is gone; it is only still there when writing or
            // moving failed.
            if (File.Exists(draft)) File.Delete(draft);
        }
    }

    /// <summary>
    /// part is added before ".png": part ".b" writes at + ".b.png".
    /// </summary>
    internal static void WriteCut(CutOut cut, string at, string part = "")
        => WritePng(at + part + ".png", cut.Pixels, cut.Width, cut.Height,
            PixelFormats.Bgra32, cut.Dpi);

    /// <summary>
    /// dpi is taken from the caller, not read from the PNG.
    /// </summary>
    internal static CutOut ReadCut(string at, double dpi, string part = "")
    {
        var (pixels, width, height) = ReadPng(at + part + ".png", PixelFormats.Bgra32);

        return new CutOut(pixels, width, height, dpi);
    }

    /// <summary>
    /// Write puts the PNG first and the JSON last, and ReadOrMake only reads when the JSON exists.
    /// A PNG whose size differs from the JSON throws, and ReadOrMake then makes the cut again.
    /// </summary>
    internal static Stored<CutOut> Cut(string kind, int version)
        => new(kind, version,
            Read: at =>
            {
                var numbers = ReadJson<CutNumbers>(at);
                var cut = ReadCut(at, numbers.Dpi);

                return cut.Width == numbers.Width && cut.Height == numbers.Height
                    ? cut
                    : throw new InvalidDataException(at + ".png is not the size kept");
            },
            Write: (cut, at) =>
            {
                WriteCut(cut, at);
                WriteJson(at, new CutNumbers(cut.Width, cut.Height, cut.Dpi));
            });

    internal static Stored<BitmapSource> Screen(int version)
        => new("screen", version,
            Read: at =>
            {
                // Any format name other than "Gray8" is read as Bgr24.
                var format = ReadJson<ScreenNumbers>(at).Format == "Gray8" ? PixelFormats.Gray8 : PixelFormats.Bgr24;
                var (pixels, width, height) = ReadPng(at + ".png", format);
                var image = BitmapSource.Create(width, height, 96, 96, format, null, pixels, (width * format.BitsPerPixel + 7) / 8);

                // A frozen BitmapSource can be used from threads other than the one that made it.
                image.Freeze();
                return image;
            },
            Write: (picture, at) =>
            {
                // Every format other than Gray8 is converted to Bgr24, so a Bgra32 picture loses
                // its alpha.
                var format = picture.Format == PixelFormats.Gray8 ? PixelFormats.Gray8 : PixelFormats.Bgr24;
                var image = picture.Format == format ? picture : new FormatConvertedBitmap(picture, format, null, 0);
                var stride = (image.PixelWidth * format.BitsPerPixel + 7) / 8;

                var pixels = new byte[stride * image.PixelHeight];
                image.CopyPixels(pixels, stride, 0);

                WritePng(at + ".png", pixels, image.PixelWidth, image.PixelHeight, format, 96);
                WriteJson(at, new ScreenNumbers(image.PixelWidth, image.PixelHeight,
                    format == PixelFormats.Gray8 ? "Gray8" : "Bgr24"));
            });

    /// <summary>
    /// Pixels are kept as Bgr24; Dpi is read back from the JSON, not the PNG.
    /// </summary>
    internal static Stored<DiskFinder.Picture> Small(int version)
        => new("small", version,
            Read: at =>
            {
                var numbers = ReadJson<SmallNumbers>(at);
                var (pixels, width, height) = ReadPng(at + ".png", PixelFormats.Bgr24);

                return width == numbers.Width && height == numbers.Height
                    ? new DiskFinder.Picture(pixels, width, height, numbers.Dpi)
                    : throw new InvalidDataException(at + ".png is not the size kept");
            },
            Write: (picture, at) =>
            {
                WritePng(at + ".png", picture.Pixels, picture.Width, picture.Height,
                    PixelFormats.Bgr24, picture.Dpi);

                WriteJson(at, new SmallNumbers(picture.Width, picture.Height, picture.Dpi));
            });

    /// <summary>
    /// scan is not written to the files; Read sets Scan from this argument.
    /// </summary>
    internal static Stored<DiskFinder.Reading> Reading(int version, string scan)
        => new("reading", version,
            Read: at =>
            {
                var numbers = ReadJson<ReadingNumbers>(at);
                var difference = ReadPng(at + ".difference.png", PixelFormats.Gray8);
                var mask = ReadPng(at + ".mask.png", PixelFormats.Gray8);
                var colour = ReadPng(at + ".colour.png", PixelFormats.Bgr24);

                // All three pictures must have the width and height kept in the JSON.
                if (difference.Width != numbers.Width || difference.Height != numbers.Height
                    || mask.Width != numbers.Width || mask.Height != numbers.Height
                    || colour.Width != numbers.Width || colour.Height != numbers.Height)
                    throw new InvalidDataException(at + " is not the size kept");

                return new DiskFinder.Reading
                {
                    Difference = difference.Pixels,

                    Mask = Array.ConvertAll(mask.Pixels, p => p != 0),

                    Width = numbers.Width,
                    Height = numbers.Height,
                    Dpi = numbers.Dpi,
                    Scan = scan,

                    Colour = colour.Pixels,

                    Strip = new DiskFinder.Blank(numbers.Left, numbers.Top, numbers.Right, numbers.Bottom),

                    AgainstGlass = numbers.AgainstGlass,
                };
            },
            Write: (reading, at) =>
            {
                // Difference and mask hold one byte per pixel, colour three: a 4 by 3 reading
                // needs 12, 12 and 36. The throw reaches Save's catch, which deletes the path's
                // files and raises Unwritable.
                var pixels = reading.Width * reading.Height;

                if (reading.Difference.Length != pixels
                    || reading.Mask.Length != pixels
                    || reading.Colour.Length != pixels * 3)
                    throw new InvalidDataException("A reading whose parts are not one size is not kept");

                WritePng(at + ".difference.png", reading.Difference, reading.Width, reading.Height,
                    PixelFormats.Gray8, reading.Dpi);

                // Any true mask value is written as 255, false as 0; Read takes any nonzero byte
                // as true.
                WritePng(at + ".mask.png", Array.ConvertAll(reading.Mask, m => m ? (byte)255 : (byte)0),
                    reading.Width, reading.Height, PixelFormats.Gray8, reading.Dpi);

                WritePng(at + ".colour.png", reading.Colour, reading.Width, reading.Height,
                    PixelFormats.Bgr24, reading.Dpi);

                // The JSON is written last, after all three PNGs.
                WriteJson(at, new ReadingNumbers(reading.Width, reading.Height, reading.Dpi,
                    reading.Strip.Left, reading.Strip.Top, reading.Strip.Right, reading.Strip.Bottom,
                    reading.AgainstGlass));
            });

    /// <summary>
    /// These records' property names are the JSON keys in kept files.
    /// </summary>
    private sealed record CutNumbers(int Width, int Height, double Dpi);

    private sealed record ScreenNumbers(int Width, int Height, string Format);

    private sealed record SmallNumbers(int Width, int Height, double Dpi);

    private sealed record ReadingNumbers(int Width, int Height, double Dpi,
        int Left, int Top, int Right, int Bottom, bool AgainstGlass);
}
