using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Serilog;
using Windows.Graphics.Imaging;
using Windows.Media.Ocr;

namespace DiskScan.Disks;

/// <summary>
/// Reads the words on a disk's label with the OCR engine Windows already carries, to tell which
/// way up the label lies: the turn that reads as the most words wins, if it wins clearly.
/// </summary>
public static class DiskText
{
    // A disk's letters are stroked thin, and the engine loses thin strokes when the image is
    // shrunk at all, so the label is read at very nearly the size it was scanned at.
    private const int ReadAt = 1600;

    // A reading that found this few letters found nothing that anyone would say out loud.
    private const int LeastLetters = 12;

    // The reading has to win by this much over the next turn before the turn gets written
    // down; a reading of many letters needs to win by less.
    private const double Over = 2;
    /// <summary>
    /// Past this many letters, a lead of half again over the next turn is enough: 300 letters
    /// against 190 is written down, though it falls short of twice.
    /// </summary>
    private const int ManyLetters = 200;
    private const double OverMuch = 1.5;

    // A bar of a stretched strip is lit between these shares of its shades.
    private const double SpineMiddle = 0.76;
    /// <summary>
    /// The darkest 2 per cent of the strip's shades set the ink and the lightest 40 per cent are
    /// taken as paper.
    /// </summary>
    private const double SpineInk = 0.02;
    private const double SpinePaper = 0.6;

    /// <summary>
    /// the languages the engine carries, by name — empty where it carries none or cannot be
    /// asked
    /// </summary>
    public static IReadOnlyList<string> Languages
    {
        get
        {
            try
            {
                // The names are sorted by the user's culture so the list reads in the order the
                // user expects.
                return [.. OcrEngine.AvailableRecognizerLanguages.Select(l => l.DisplayName)
                    .OrderBy(n => n, StringComparer.CurrentCulture)];
            }
            catch (Exception failure)
            {
                Log.Warning(failure, "Windows OCR could not be asked for its languages");
                return Array.Empty<string>();
            }
        }
    }

    /// <summary>
    /// the command that fetches one that is not there, named for the language the user's
    /// interface runs in
    /// </summary>
    public static string InstallCommand()
    {
        string culture = System.Globalization.CultureInfo.CurrentUICulture.Name;
        // An invariant culture has an empty name, and no language pack is named by it, so the
        // command falls back to one that exists.
        if (culture.Length == 0) culture = "en-US";
        return "Add-WindowsCapability -Online -Name \"Language.OCR~~~" + culture + "~0.0.1.0\"";
    }

    /// <summary>which way up the words on the label lie, read off the cut as it stands</summary>
    public static int? Upright(CutOut cut) => Reads(cut, [0, 1, 2, 3]);

    // the same judgement, made only of the two turns that leave the cut lying along its
    // long side.
    /// <summary>which way up the words along it lie, read off the cut as it stands</summary>
    public static int? UprightLong(CutOut cut) => Reads(cut, cut.Width >= cut.Height ? [0, 2] : [1, 3]);

    /// <summary>
    /// which way up what is long along it lies, read off the strip between its edges once
    /// that has been stretched to black on white.
    /// </summary>
    public static int? UprightAlong(CutOut cut)
    {
        if (cut.Width < 8 || cut.Height < 8) return null;

        return Reads(Stretched(cut), cut.Width >= cut.Height ? [0, 2] : [1, 3]);
    }

    /// <summary>the stretched form, opened up the way the two-sided labels are read</summary>
    private static CutOut Stretched(CutOut cut)
    {
        bool wide = cut.Width >= cut.Height;
        int length = wide ? cut.Width : cut.Height;
        // About 12 per cent of the length is dropped at each end: a 1000-pixel strip keeps pixels
        // 120 to 879, 760 in all.
        int edge = (int)(length * 0.24 / 2);
        int end = length - edge;
        int width = wide ? end - edge : cut.Width, height = wide ? cut.Height : end - edge;
        byte ink, paper;

        byte[] shades = new byte[width * height];

        for (int y = 0; y < height; y++) for (int x = 0; x < width; x++)
        {
            // Four bytes to a pixel, the fourth being alpha; the edge is stepped over only along
            // the long side.
            int source = ((wide ? y : y + edge) * cut.Width + (wide ? x + edge : x)) * 4;

            // a single rule tells a bar of paper from one of ink, on a sleeve as on a
            // disk's cut: floppy sleeves are white, so a fixed one called their ink paper.
            // A cell the disk did not fill is not dark.
            shades[y * width + x] = cut.Pixels[source + 3] < 128 ? (byte)255
                : Math.Min(cut.Pixels[source], Math.Min(cut.Pixels[source + 1], cut.Pixels[source + 2]));
        }

        int[] counts = new int[256];
        foreach (byte shade in shades) counts[shade]++;

        // What lights a rule is not something to guess: it is read off the label's own
        // shades, as the shade below which the given share of them lies.
        byte Share(double share)
        {
            int counted = 0;
            for (int shade = 0; shade < 256; shade++)
                if ((counted += counts[shade]) > share * shades.Length) return (byte)shade;
            // Reached only when the share is at or above one, and the constants here never ask for
            // that.
            return 255;
        }

        ink = Share(SpineInk);
        paper = Share(SpinePaper);

        // Bar by bar from ink to paper: what is darker than the ink goes black, what is lighter
        // than the paper goes white.
        byte[] stretched = new byte[shades.Length * 4];
        for (int index = 0; index < shades.Length; index++)
        {
            // With ink at 40 and paper at 200, a shade of 120 comes out as 127. The floor of one
            // keeps a strip of a single shade from dividing by zero.
            byte shade = (byte)Math.Clamp(255.0 * (shades[index] - ink) / Math.Max(1, paper - ink), 0, 255);
            stretched[index * 4] = stretched[index * 4 + 1] = stretched[index * 4 + 2] = shade;
            stretched[index * 4 + 3] = 255;
        }

        return new(stretched, width, height, cut.Dpi);
    }

    /// <summary>
    /// reads the cut at each of the turns asked for, and which of them, if any, reads clearly
    /// best.
    /// </summary>
    private static int? Reads(CutOut cut, int[] tried)
    {
        if (cut.Width < 8 || cut.Height < 8) return null;

        // The key covers the pixels, the size and the turns tried, so the same cut asked by
        // Upright and by UprightLong is read and remembered apart.
        string key = Convert.ToHexString(SHA256.HashData(cut.Pixels)) + $"{cut.Width}x{cut.Height}" + string.Concat(tried);
        if (Read.TryGetValue(key, out int? remembered)) return remembered;

        int? won = null;
        try
        {
            // Nothing to say when there is no engine to read with; that is not remembered, so
            // a language installed later is read with.
            if (CreateEngine() is null) return null;

            // The engine refuses images past its own longest side, so the lower of the two limits
            // is used.
            int at = Math.Min(ReadAt, (int)OcrEngine.MaxImageDimension);
            var (pixels, width, height) = OnWhite(cut, at);
            // The array is indexed by turn and not by task, so tasks write to their own slots and
            // no lock is needed; turns left untried stay at zero.
            int[] scores = new int[4];

            Parallel.ForEach(tried, t =>
            {
                // One engine is not to be asked of twice at once, so each task asks one of its
                // own, of a turned copy of the cut.
                OcrEngine engine = CreateEngine();
                var (bytes, w, h) = Quartered(pixels, width, height, t);
                using SoftwareBitmap bitmap = SoftwareBitmap.CreateCopyFromBuffer(bytes.AsBuffer(),
                    BitmapPixelFormat.Bgra8, w, h, BitmapAlphaMode.Premultiplied);

                // This blocks inside the parallel task, which is already off the caller's thread,
                // so the scores are filled by the time ForEach returns.
                var result = engine.RecognizeAsync(bitmap).AsTask().GetAwaiter().GetResult();

                // counted of the letters in the words themselves rather than of the whole
                // lines.
                scores[t] = Score(result.Lines.SelectMany(l => l.Words).Select(w => w.Text));
            });

            // Every list of turns passed in has at least two entries, so the next-best Max always
            // has something to take.
            int best = tried.MaxBy(t => scores[t]);
            int next = tried.Where(t => t != best).Max(t => scores[t]);

            // what it said has to be worth the name of words at all, and then to beat the next
            // of them by far enough, before the turn is carried back.
            won = scores[best] >= LeastLetters
                && scores[best] >= (scores[best] >= ManyLetters ? OverMuch : Over) * next ? best : null;

            Log.Debug("Text read {Scores}: {Turns}", scores, won);
        }
        catch (Exception failure)
        {
            Log.Warning(failure, "Reading which way up the text lies failed");
            return null;
        }

        // Only a finished reading is remembered, whether it won or not; a failure or a missing
        // engine is tried again next time.
        Read[key] = won;
        return won;
    }

    /// <summary>
    /// the cut laid over white, shrunk where its longer side is longer than the longest asked
    /// for
    /// </summary>
    private static (byte[] pixels, int width, int height) OnWhite(CutOut cut, int longest)
    {
        // The scale never goes above one, so a small cut is never enlarged; a 3200 by 1600 cut
        // asked for 1600 is halved to 1600 by 800.
        double scale = Math.Min(1, (double)longest / Math.Max(cut.Width, cut.Height));
        int width = Math.Max(1, (int)(cut.Width * scale));
        int height = Math.Max(1, (int)(cut.Height * scale));
        byte[] pixels = new byte[width * height * 4];

        for (int y = 0; y < height; y++)
        {
            // Nearest-neighbour sampling; the clamp keeps rounding at the far edge inside the
            // source.
            int fromY = Math.Min(cut.Height - 1, (int)(y / scale));
            for (int x = 0; x < width; x++)
            {
                int fromX = Math.Min(cut.Width - 1, (int)(x / scale));
                int source = (fromY * cut.Width + fromX) * 4;
                int target = (y * width + x) * 4;
                byte alpha = cut.Pixels[source + 3];

                for (int channel = 0; channel < 3; channel++)
                    pixels[target + channel] = (byte)((cut.Pixels[source + channel] * alpha + 255 * (255 - alpha)) / 255);

                pixels[target + 3] = 255;
            }
        }

        return (pixels, width, height);
    }

    /// <summary>the pixels turned a quarter the given number of times</summary>
    private static (byte[] pixels, int width, int height) Quartered(byte[] pixels, int width, int height, int turns)
    {
        // With no turn asked for, the buffer handed in is returned as it is, not copied.
        if (turns == 0) return (pixels, width, height);

        int turnedWidth = turns % 2 == 1 ? height : width;
        int turnedHeight = turns % 2 == 1 ? width : height;
        byte[] turned = new byte[pixels.Length];

        for (int y = 0; y < height; y++) for (int x = 0; x < width; x++)
        {
            var (toX, toY) = turns switch
            {
                1 => (height - 1 - y, x),
                2 => (width - 1 - x, height - 1 - y),
                _ => (y, width - 1 - x),
            };

            Buffer.BlockCopy(pixels, (y * width + x) * 4, turned, (toY * turnedWidth + toX) * 4, 4);
        }

        return (turned, turnedWidth, turnedHeight);
    }

    /// <summary>
    /// letters read as words — not as whatever a marking left among them — counted across
    /// the lot, so that the turn that reads best is the one with the most of them.
    /// </summary>
    private static int Score(IEnumerable<string> words)
    {
        int letters = 0;

        foreach (string word in words)
        {
            char[] chars = word.Where(char.IsLetter).ToArray();

            // At least three letters, and letters for most of the word, cased as words are:
            // what is left of a guess that found a line where there is none is a stray mark
            // or two.
            if (chars.Length >= 3 && chars.Length >= 0.75 * word.Length
                && (chars.All(char.IsLower) || chars.All(char.IsUpper)
                    || (char.IsUpper(chars[0]) && chars.Skip(1).All(char.IsLower))))
            {
                letters += chars.Length;
            }
        }

        return letters;
    }

    private static readonly ConcurrentDictionary<string, int?> Read = new();

    /// <summary>
    /// the engine for the languages of the user's profile, or else for the first language
    /// the engine carries
    /// </summary>
    internal static OcrEngine? CreateEngine()
    {
        // Asked anew on every call, and each parallel task calls it, so every task gets its own
        // engine.
        OcrEngine? result = OcrEngine.TryCreateFromUserProfileLanguages();

        if (result is null)
        {
            var first = OcrEngine.AvailableRecognizerLanguages.FirstOrDefault();
            if (first is null) return null;   // no languages at all: nothing is read

            result = OcrEngine.TryCreateFromLanguage(first);
        }

        return result;
    }
}
