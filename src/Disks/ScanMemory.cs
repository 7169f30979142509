using System.Text.Json;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using ArchiveTools.Shared.Processing.Imaging;
using ArchiveTools.Shared.Scanning;
using DiskScan.Infrastructure;

namespace DiskScan.Disks;

/// <summary>
/// The scans read and what is made of them (pictures for the screen, readings, cuts, joins),
/// kept in memory within a budget. When it is full, what was used longest ago is let go of,
/// the scan on screen's last; it is then read back from the temp folder, or made again.
/// </summary>
public static class ScanMemory
{
    private const int ScreenVersion = 1, SmallVersion = 1, ReadingVersion = 1;

    /// <summary>A quarter of this PC's memory, at most 4 GB.</summary>
    public static long DefaultBudget { get; } = Math.Min(4L << 30, GC.GetGCMemoryInfo().TotalAvailableMemoryBytes / 4);

    private static readonly object Gate = new();
    private static readonly Dictionary<string, Entry> Kept = [];
    private static long _budget = DefaultBudget, _used, _clock;
    private static string? _onScreen;

    private sealed class Entry(Lazy<object> value, string scan)
    {
        public Lazy<object> Value { get; } = value;
        public string Scan { get; } = scan;
        public long Size { get; set; }
        public long Used { get; set; }
    }

    /// <summary>The budget the settings give (their MemoryMb), or the default; what no longer fits is let go of now.</summary>
    public static void FromSettings(AppSettings settings)
    {
        lock (Gate)
        {
            _budget = settings.MemoryMb is { } mb ? (long)mb << 20 : DefaultBudget;
            Trim();
        }
    }

    /// <summary>The scan on screen: what is kept of it is let go of last.</summary>
    public static string? OnScreen { set { lock (Gate) _onScreen = value; } }

    /// <summary>Lets go of everything: the scans now read are another folder's.</summary>
    public static void Clear()
    {
        lock (Gate) { Kept.Clear(); _used = 0; }
    }

    /// <summary>A path and when it was last written, so that a file written again is read again.</summary>
    internal static string Stamp(string? path)
        => path is null ? "" : $"{path}@{File.GetLastWriteTimeUtc(path):O}";

    /// <summary>
    /// The value kept under <paramref name="key"/>; else read from the temp folder through
    /// <paramref name="stored"/>, else made (and written there). Asked for twice at once, it is made once.
    /// </summary>
    /// <param name="size">Its size in bytes, for the budget.</param>
    /// <param name="scan">The scan it belongs to, "" for none: kept longer while that scan is on screen.</param>
    internal static T Remember<T>(string key, Func<T> make, Func<T, long> size, string scan, Stored<T>? stored) where T : class
    {
        Entry entry;
        lock (Gate)
        {
            if (!Kept.TryGetValue(key, out entry!))
                Kept[key] = entry = new Entry(new Lazy<object>(() => stored is null ? make() : TempStore.ReadOrMake(stored, key, make)), scan);
            entry.Used = ++_clock;
        }
        object value;
        try { value = entry.Value.Value; }
        catch
        {
            // A failed make is not kept, so the next ask makes it again.
            lock (Gate) if (Kept.TryGetValue(key, out var now) && now == entry) Kept.Remove(key);
            throw;
        }
        lock (Gate)
        {
            if (entry.Size == 0 && Kept.TryGetValue(key, out var now) && now == entry)
            {
                entry.Size = Math.Max(1, size((T)value));
                _used += entry.Size;
                Trim();
            }
        }
        return (T)value;
    }

    /// <summary>Lets go of what was used longest ago until the rest fits, the scan on screen's last.</summary>
    private static void Trim()
    {
        while (_used > _budget)
        {
            var oldest = Kept.Where(k => k.Value.Size > 0)
                .OrderBy(k => _onScreen is not null && string.Equals(k.Value.Scan, _onScreen, StringComparison.OrdinalIgnoreCase))
                .ThenBy(k => k.Value.Used)
                .Select(k => k.Key).FirstOrDefault();
            if (oldest is null) return;
            _used -= Kept[oldest].Size;
            Kept.Remove(oldest);
        }
    }

    /// <summary>A scan, all of it, as B, G, R at its resolution (600 where its file gives none).</summary>
    public static Raster Full(string path) => Remember("full|" + Stamp(path), () =>
    {
        var frame = Decoded(path, null);
        var picture = frame.Format == PixelFormats.Bgr24 ? frame : new FormatConvertedBitmap(frame, PixelFormats.Bgr24, null, 0);
        var pixels = new byte[picture.PixelWidth * picture.PixelHeight * 3];
        picture.CopyPixels(pixels, picture.PixelWidth * 3, 0);
        var dpi = ImageFile.Header(path).DpiX;
        if (dpi <= 1) dpi = 600;
        return new Raster(picture.PixelWidth, picture.PixelHeight, 3, pixels, dpi, dpi);
    }, r => r.Pixels.Length, path, null);

    /// <summary>A scan as a cut, all of it opaque.</summary>
    public static CutOut Open(string path)
    {
        var raster = Full(path);
        var alpha = new byte[raster.Width * raster.Height];
        Array.Fill(alpha, (byte)255);
        return DiskCutter.Join(raster.Pixels, alpha, raster.Width, raster.Height, raster.Dpi);
    }

    /// <summary>A scan brought down to the finder's resolution.</summary>
    internal static DiskFinder.Picture Small(string path)
        => Remember("small|" + Stamp(path), () => DiskFinder.Reduced(Full(path)), p => p.Pixels.Length, path, TempStore.Small(SmallVersion));

    /// <summary>A scan read against its glass, kept under the scan and <paramref name="key"/> (what it was read against).</summary>
    public static DiskFinder.Reading Reading(string path, string key, Func<DiskFinder.Reading> make)
        => Remember($"reading|{Stamp(path)}|{key}", make, r => r.Difference.Length * 5L, path, TempStore.Reading(ReadingVersion, path));

    /// <summary>A label cut off its disk, kept under everything it is cut from.</summary>
    public static CutOut Label(string scan, string? glass, ScanArea? area, DiskFrame disk, DiskFrame label, DiskLabels.Body body, Func<CutOut> make)
        => Remember($"label|{Stamp(scan)}|{Stamp(glass)}|{area}|{JsonSerializer.Serialize(disk)}|{JsonSerializer.Serialize(label)}|{label.ByHand}|{body}",
            make, c => c.Pixels.Length, scan, TempStore.Cut("label", DiskLabels.CutVersion));

    /// <summary>A scan for the screen, its longer side at most <paramref name="longest"/> pixels.</summary>
    public static BitmapSource Screen(string path, int longest)
        => Remember(ScreenKey(path, longest), () => Decoded(path, longest), ScreenSize, path, TempStore.Screen(ScreenVersion));

    /// <summary>A scan for the screen if it is kept, in memory or in the temp folder; else null.</summary>
    public static BitmapSource? ScreenIfKept(string path, int longest)
    {
        var key = ScreenKey(path, longest);
        var stored = TempStore.Screen(ScreenVersion);
        lock (Gate)
            if (Kept.TryGetValue(key, out var entry) && entry.Size > 0) return (BitmapSource)entry.Value.Value;
        return TempStore.PathOf(stored, key) is { } at && File.Exists(at + ".json")
            ? Remember(key, () => stored.Read(at), ScreenSize, path, null)
            : null;
    }

    private static string ScreenKey(string path, int longest) => $"screen|{Stamp(path)}|{longest}";

    private static long ScreenSize(BitmapSource picture) => (long)picture.PixelWidth * picture.PixelHeight * picture.Format.BitsPerPixel / 8;

    /// <summary>A scan decoded by WPF, brought down to <paramref name="longest"/> pixels on its longer side if given, frozen.</summary>
    private static BitmapSource Decoded(string path, int? longest)
    {
        BitmapSource picture;
        using (var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            picture = BitmapDecoder.Create(file, BitmapCreateOptions.PreservePixelFormat | BitmapCreateOptions.IgnoreColorProfile, BitmapCacheOption.OnLoad).Frames[0];
        // Grey scans stay grey; every other kind is brought to B, G, R.
        var grey = new[] { PixelFormats.BlackWhite, PixelFormats.Gray2, PixelFormats.Gray4, PixelFormats.Gray8, PixelFormats.Gray16, PixelFormats.Gray32Float }.Contains(picture.Format);
        var format = grey ? PixelFormats.Gray8 : PixelFormats.Bgr24;
        if (picture.Format != format) picture = new FormatConvertedBitmap(picture, format, null, 0);
        var scale = longest is { } most ? Math.Min(1, (double)most / Math.Max(picture.PixelWidth, picture.PixelHeight)) : 1;
        if (scale < 1) picture = new TransformedBitmap(picture, new ScaleTransform(scale, scale));
        // Copied out once, so the picture kept holds its pixels and not the chain that makes them.
        var copy = new WriteableBitmap(picture);
        copy.Freeze();
        return copy;
    }
}
