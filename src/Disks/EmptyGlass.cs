using System.Collections.Concurrent;
using System.IO;
using System.Text.Json;
using ArchiveTools.Shared.Infrastructure;
using ArchiveTools.Shared.Processing;
using ArchiveTools.Shared.Processing.Imaging;
using ArchiveTools.Shared.Scanning;
using Serilog;

namespace DiskScan.Disks;

/// <summary>
/// <para>
/// <b>The scanner's <b>empty glasses</b> —<br />
/// the lid open and the lid closed, each scanned as-is.</b>
/// </para>
/// <para>
/// They are kept per scanner, beside any other background kept under a name, and <see cref="For" /> picks the one whose lid colour is closest to a picture's.
/// </para>
/// </summary>
public static class EmptyGlass
{
	/// <summary>
	/// The least resolution an empty glass is scanned at.
	/// </summary>
	public const int Dpi = 150;

	/// <summary>
	/// <para>
	/// <b>The folder the empty glasses are kept in.</b>
	/// </para>
	/// </summary>
	public static string ProfileFolder => Path.Combine(AppPaths.Root, "glass");

	/// <summary>
	/// <para>
	/// <b>The scanner's empty glass for this lid, if it has one.</b>
	/// </para>
	/// </summary>
	/// <param name="scannerId">The scanner, by its TWAIN name.</param>
	/// <param name="lid">Which lid.</param>
	public static string? Profile(string scannerId, Lid lid) =>
		scannerId.Length > 0 ? Existing(ProfileFolder, ProfileName(scannerId, LidName(lid))) : null;

	/// <summary>
	/// <para>
	/// <b>The paths of the scanner's empty glasses.</b>
	/// </para>
	/// <para>
	/// In the order of <see cref="List" />: the lid open, the lid closed, then the others.
	/// </para>
	/// </summary>
	/// <param name="scannerId">The scanner, by its TWAIN name.</param>
	public static IReadOnlyList<string> Profiles(string scannerId)
	{
		var all = new List<string>();

		all.AddRange(List(scannerId).Select(p => p.Path));

		return all.AsReadOnly();
	}

	/// <summary>
	/// <para>
	/// <b>Every empty glass the scanner has, by name.</b>
	/// </para>
	/// <para>
	/// The lid open first, then the lid closed, then the other backgrounds by when they were scanned.
	/// </para>
	/// </summary>
	/// <param name="scannerId">The scanner, by its TWAIN name.</param>
	public static IReadOnlyList<GlassProfile> List(string scannerId)
	{
		// Kept profiles are ordered by their shown name, so a lid's name is compared in its shown
		// form, capital and all.
		int Order(GlassProfile p) => p.Name == Shown(LidName(Lid.Open)) ? 0
			: p.Name == Shown(LidName(Lid.Closed)) ? 1 : 2;

		// No scanner name, or no folder yet, means no profiles: an empty list, not an error.
		if (scannerId.Length == 0 || !Directory.Exists(ProfileFolder))
			return [];

		// The space ends the scanner's part of a file name; the files of a known scanner whose name
		// starts with this one's and a space ("Scanner" and "Scanner V2") are that scanner's own.
		var prefix = SafeId(scannerId) + " ";
		var longer = Names().Keys.Select(k => SafeId(k) + " ")
			.Where(p => p.Length > prefix.Length && p.StartsWith(prefix, StringComparison.Ordinal)).ToList();
		var found = new List<GlassProfile>();

		foreach (var path in Directory.EnumerateFiles(ProfileFolder))
		{
			var stem = Path.GetFileNameWithoutExtension(path);
			// Only pictures are kept as profiles: the names file and any half-written ".new" file
			// in the same folder are passed over.
			if (stem.StartsWith(prefix, StringComparison.Ordinal)
				&& !longer.Any(p => stem.StartsWith(p, StringComparison.Ordinal))
				&& Originals.IsImage(path))
				found.Add(new GlassProfile(path, Shown(stem[prefix.Length..]), File.GetLastWriteTime(path)));
		}
		var all = new List<GlassProfile>();

		// Lid open sorts as 0, lid closed as 1, every other name as 2; within 2 the oldest file
		// write comes first.
		all.AddRange(found.OrderBy(Order)
			.ThenBy(p => p.Scanned));

		return all.AsReadOnly();
	}

	/// <summary>
	/// <para>
	/// <b>Both lids' empty glasses are already there.</b>
	/// </para>
	/// </summary>
	/// <param name="scannerId">The scanner, by its TWAIN name.</param>
	public static bool HasProfiles(string scannerId) =>
		Profile(scannerId, Lid.Open) is not null && Profile(scannerId, Lid.Closed) is not null;

	/// <summary>
	/// <para>
	/// <b>An empty glass saved as the scanner's, of the lid's name.</b>
	/// </para>
	/// <para>
	/// Overwrites them: at most one per scanner for each lid.
	/// </para>
	/// </summary>
	/// <param name="scanner">The scanner it is the profile of.</param>
	/// <param name="lid">Which part of the scanner it is the profile of.</param>
	/// <param name="picture">The empty glass, as a scanner scans it, at its resolution.</param>
	public static string SaveProfile(ScannerInfo scanner, Lid lid, ScannedPicture picture)
		=> SaveProfile(scanner, LidName(lid), picture);

	/// <summary>
	/// <para>
	/// <b>An empty glass saved as the scanner's, of this name.</b>
	/// </para>
	/// <para>
	/// A repeat of a name is taken over.
	/// </para>
	/// </summary>
	/// <param name="scanner">The scanner it is the profile of.</param>
	/// <param name="name">The name it is kept under.</param>
	/// <param name="picture">The empty glass, as a scanner scans it, at its resolution.</param>
	public static string SaveProfile(ScannerInfo scanner, string name, ScannedPicture picture)
	{
		// The name is trimmed here as in NameRefused, so the name checked is the name saved.
		var path = Save(ProfileFolder, ProfileName(scanner.Id, name.Trim()), picture);

		// A profile scanned again is measured again.
		Lids.TryRemove(path, out _);

		// The scanner's own name is written beside its TWAIN name, so Scanners can show it.
		KeepName(scanner);

		return path;
	}

	/// <summary>
	/// <para>
	/// <b>Keeps both lids' new empty glasses in place of all the scanner had.</b>
	/// </para>
	/// <para>
	/// Both lids are saved afresh and every other profile of the scanner is removed.
	/// </para>
	/// </summary>
	/// <param name="scanner">The scanner to start over for.</param>
	/// <param name="open">The empty glass with the lid open.</param>
	/// <param name="closed">The empty glass with the lid closed.</param>
	public static void StartOver(ScannerInfo scanner, ScannedPicture open, ScannedPicture closed)
	{
		// Both lids are saved before anything is removed, so a failure part way leaves the old
		// profiles and never none.
		var kept = new[] { SaveProfile(scanner, Lid.Open, open), SaveProfile(scanner, Lid.Closed, closed) };

		// Comparison ignores case, as the folder's paths do, so the two just saved are never
		// removed.
		foreach (var profile in List(scanner.Id)
			.Where(p => !kept.Contains(p.Path, StringComparer.OrdinalIgnoreCase)))
			Remove(profile.Path);
	}

	/// <summary>
	/// <para>
	/// <b>Takes an empty glass back.</b>
	/// </para>
	/// </summary>
	/// <param name="path">Which: one of the folder's own.</param>
	public static void Remove(string path)
	{
		// Only our own folder's.
		if (!Path.GetFullPath(path)
			.StartsWith(Path.GetFullPath(ProfileFolder) + Path.DirectorySeparatorChar,
				StringComparison.OrdinalIgnoreCase))
			return;

		// File.Delete does nothing on a file already gone, so a second Remove of one path is
		// harmless.
		File.Delete(path);

		// The measured lid colour goes with the file, so a later file of the same path is measured
		// afresh.
		Lids.TryRemove(path, out _);
	}

	/// <summary>
	/// <para>
	/// <b>The reason a new profile's name is not fit for it.</b>
	/// </para>
	/// <para>
	/// Null, if it is fit: not empty, free of the characters a file name cannot hold, and not the name of another of the scanner's profiles — two of which would be kept under one name.
	/// </para>
	/// </summary>
	/// <param name="scannerId">The scanner.</param>
	/// <param name="name">The name, as it stands.</param>
	public static string? NameRefused(string scannerId, string name)
	{
		name = name.Trim();

		if (name.Length == 0) return "Give the background a name.";

		// A trailing full stop is refused as well, since a file name cannot end in one.
		if (name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || name.EndsWith('.'))
			return "A name cannot hold \\ / : * ? \" < > | or end with a full stop.";

		// Names are compared in their shown form and without case, so "lid open" and "Lid Open"
		// both clash with the lid open.
		if (List(scannerId)
			.Any(p => string.Equals(p.Name, Shown(name), StringComparison.OrdinalIgnoreCase)))
			return $"This scanner has a profile called {Shown(name)} already: give another name.";

		return null;
	}

	/// <summary>
	/// <para>
	/// <b>A name for a new empty glass, that nothing has.</b>
	/// </para>
	/// </summary>
	/// <param name="scannerId">The scanner.</param>
	public static string SuggestedName(string scannerId)
	{
		// Counting starts one past the profiles there are: with three kept, "Background 4" is
		// tried first, then 5, 6 and on until one is free.
		var number = List(scannerId).Count + 1;

		while (NameRefused(scannerId, "Background " + number) is not null)
			number++;

		return "Background " + number;
	}

	/// <summary>
	/// <para>
	/// <b>Every scanner that has an empty glass, by its TWAIN name and its own.</b>
	/// </para>
	/// </summary>
	public static IReadOnlyDictionary<string, string> Scanners()
		=> Names().Where(n => List(n.Key).Count > 0)
			.ToDictionary(n => n.Key, n => n.Value);

	/// <summary>
	/// <para>
	/// <b>The file the scanners' names are kept in, keyed by their TWAIN names.</b>
	/// </para>
	/// </summary>
	static string NamesFile => Path.Combine(ProfileFolder, "scanners.json");

	/// <summary>
	/// A names file that is missing, unreadable or holds JSON null gives an empty map, so a bad
	/// file only loses the shown names.
	/// </summary>
	static Dictionary<string, string> Names()
	{
		try
		{
			if (File.Exists(NamesFile))
				return JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(NamesFile))
					?? new();
		}
		catch (Exception err)
		{
			Log.Warning(err, "The glass profiles' scanner names could not be read");
		}

		return new();
	}

	static void KeepName(ScannerInfo scanner)
	{
		var names = Names();

		// Only a change is written.
		if (names.TryGetValue(scanner.Id, out var known) && known == scanner.Name) return;

		names[scanner.Id] = scanner.Name;

		// Written whole to a side file and then moved over the old one, so a failure mid-write
		// leaves the old file as it was.
		var part = NamesFile + ".new";
		File.WriteAllText(part, JsonSerializer.Serialize(names, Indented));
		File.Move(part, NamesFile, true);
	}

	/// <summary>
	/// <para>
	/// <b>How a profile's name is shown to the person.</b>
	/// </para>
	/// <para>
	/// A lid's name is shown with a capital; any other name as it is kept.
	/// </para>
	/// </summary>
	/// <param name="name">The name, as it is kept.</param>
	static string Shown(string name)
		=> name.StartsWith("lid ", StringComparison.Ordinal) ? "L" + name[1..] : name;

	/// <summary>
	/// Any lid but Closed is kept as the lid open.
	/// </summary>
	static string LidName(Lid lid) => lid switch
	{
		Lid.Closed => "lid closed",
		_          => "lid open",
	};

	/// <summary>
	/// <para>
	/// <b>The profile to judge <c>picture</c> against.</b>
	/// </para>
	/// <para>
	/// Null with none of the scanner's empty glasses kept yet.
	/// </para>
	/// </summary>
	/// <param name="picture">The picture.</param>
	/// <param name="scannerId">The scanner that scanned it, by its TWAIN name.</param>
	public static string? For(string picture, string scannerId)
	{
		var all = Profiles(scannerId);

		// With none kept this is null, and with one it is that one: nothing to measure.
		if (all.Count < 2)
			return all.FirstOrDefault();

		// The key holds the picture's and every profile's last write time, in UTC round-trip form,
		// so a change to any of them means choosing again.
		var stamp = $"{picture}|{File.GetLastWriteTimeUtc(picture):O}"
			+ $"|{string.Join("|", all.Select(p => File.GetLastWriteTimeUtc(p).ToString("O")))}";

		// Kept while neither the picture nor the profiles have changed.
		if (Chosen.TryGetValue(picture, out var kept) && kept.Stamp == stamp)
			return kept.Profile;

		var lid = DiskFinder.LidOf(picture, sheet: false);

		// Distance is the largest of the three channel gaps: (100,120,140) against (110,118,100)
		// gives max(10,2,40) = 40.
		var chosen = all.MinBy(p => Distance(lid, LidOf(p)))!;

		Chosen[picture] = (stamp, chosen);

		return chosen;
	}

	static Bgr LidOf(string profile)
		=> Lids.GetOrAdd(profile, p => DiskFinder.LidOf(p, sheet: true));

	/// <summary>
	/// A single channel far off outweighs small gaps in all three, which a sum would not.
	/// </summary>
	static int Distance(Bgr a, Bgr b)
		=> Math.Max(Math.Abs(a.R - b.R), Math.Max(Math.Abs(a.G - b.G), Math.Abs(a.B - b.B)));

	/// <summary>
	/// <para>
	/// <b>Scans the scanner's glass, to save as its empty glass.</b>
	/// </para>
	/// </summary>
	/// <param name="scannerId">The scanner, by its TWAIN name.</param>
	/// <param name="progress">Tells of the scan by the percent of it.</param>
	/// <param name="cancel">To stop the scan by.</param>
	public static async Task<ScannedPicture> ScanAsync(string scannerId,
		IProgress<ScanProgress>? progress, CancellationToken cancel)
	{
		var bed = (await ArchiveTools.Shared.Scanning.Scanners.AbilitiesAsync(scannerId))?.Flatbed
			?? throw new InvalidOperationException("The scanner has no flatbed.");

		// The least from Dpi up, else the most there is.
		var dpi = bed.Resolutions.Where(d => d >= Dpi)
			.DefaultIfEmpty(bed.Resolutions.DefaultIfEmpty(Dpi).Max())
			.Min();

		var colour = bed.Colour ? ScanColour.Colour : ScanColour.Greyscale;
		var format = bed.Formats.Contains(ScanFormat.Png) ? ScanFormat.Png : ScanFormat.Jpeg;

		return await ArchiveTools.Shared.Scanning.Scanners.ScanBedAsync(scannerId,
			new ScanSettings(dpi, colour, format), null, progress, cancel);
	}

	static string ProfileName(string scannerId, string name) => SafeId(scannerId) + " " + name;

	static string SafeId(string scannerId)
	{
		var invalid = Path.GetInvalidFileNameChars();

		// Each character a file name cannot hold becomes "_", so two scanner names that differ
		// only in those characters share their profiles.
		return new(scannerId.Select(c => invalid.Contains(c) ? '_' : c)
			.ToArray());
	}

	static string? Existing(string folder, string name)
	{
		if (!Directory.Exists(folder))
			return null;

		// The extension is the format's, so the name is searched for among its files.
		return Directory.EnumerateFiles(folder, name + ".*")
			.FirstOrDefault(p => Path.GetFileNameWithoutExtension(p) == name
				&& Originals.IsImage(p));
	}

	static string Save(string folder, string name, ScannedPicture picture)
	{
		Directory.CreateDirectory(folder);

		var path = Path.Combine(folder, name + picture.Extension);

		// Taken over whole, only once it has been written.
		var part = path + ".new";

		// The new picture is written first, so the old one is deleted only once its replacement is
		// on disk.
		File.WriteAllBytes(part, picture.Data);

		// One per name: a new empty glass is the old one redone.
		if (Existing(folder, name) is { } taken) File.Delete(taken);

		File.Move(part, path, true);

		return path;
	}

	static readonly JsonSerializerOptions Indented = new()
	{
		WriteIndented = true,
	};

	// The profile chosen for each picture, with what it was chosen on.
	static readonly ConcurrentDictionary<string, (string Stamp, string Profile)> Chosen = new(StringComparer.OrdinalIgnoreCase);

	// Each profile's lid colour, measured once.
	static readonly ConcurrentDictionary<string, Bgr> Lids = new(StringComparer.OrdinalIgnoreCase);
}
