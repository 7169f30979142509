// Stand-in for ArchiveTools.Shared (the maker's library): choosing a picture's colours, written from DiskScan's calls.
using ArchiveTools.Shared.Processing.Imaging;

namespace ArchiveTools.Shared.Processing;

/// <summary>Median cut over the picture's colours, refined by a few k-means passes, with the locked colours held fixed.</summary>
public static class Quantizer
{
    const int Sampled = 250_000, Passes = 4;

    /// <summary>At most <paramref name="count"/> colours that stand for the raster: the locked ones first (all of them, even past the count), then the rest most used first.</summary>
    public static IReadOnlyList<Bgr> ColoursOf(Raster raster, int count, IReadOnlyList<Bgr>? locked)
    {
        var held = (locked ?? []).Distinct().ToList();
        var points = Histogram(raster).Where(p => !held.Contains(p.Colour)).ToList();
        int free = count - held.Count;
        if (free <= 0 || points.Count == 0) return held;
        // Few enough colours: they are the answer as they are.
        if (points.Count <= free)
            return [.. held.Concat(points.OrderByDescending(p => p.Weight).Select(p => p.Colour))];
        var centres = held.Select(c => (B: (double)c.B, G: (double)c.G, R: (double)c.R)).Concat(MedianCut(points, free)).ToArray();
        var weights = new double[centres.Length];
        for (int pass = 0; pass <= Passes; pass++)
        {
            var sums = new (double B, double G, double R)[centres.Length];
            Array.Clear(weights);
            foreach (var p in points)
            {
                int best = Nearest(centres, p.Colour);
                sums[best] = (sums[best].B + p.Colour.B * p.Weight, sums[best].G + p.Colour.G * p.Weight, sums[best].R + p.Colour.R * p.Weight);
                weights[best] += p.Weight;
            }
            if (pass == Passes) break;
            for (int k = held.Count; k < centres.Length; k++)
                if (weights[k] > 0) centres[k] = (sums[k].B / weights[k], sums[k].G / weights[k], sums[k].R / weights[k]);
        }
        var made = Enumerable.Range(held.Count, centres.Length - held.Count).Where(k => weights[k] > 0).OrderByDescending(k => weights[k])
            .Select(k => new Bgr(ToByte(centres[k].B), ToByte(centres[k].G), ToByte(centres[k].R)));
        return [.. held.Concat(made).Distinct()];
    }

    /// <summary>The distinct colours of the raster (grey read as equal channels) with how often they occur, from an even sample of a large one.</summary>
    static IEnumerable<(Bgr Colour, int Weight)> Histogram(Raster raster)
    {
        int n = raster.Width * raster.Height, c = raster.Channels, stride = Math.Max(1, n / Sampled);
        var counts = new Dictionary<Bgr, int>();
        for (int i = 0; i < n; i += stride)
        {
            var colour = c == 1 ? new Bgr(raster.Pixels[i], raster.Pixels[i], raster.Pixels[i])
                : new Bgr(raster.Pixels[i * c], raster.Pixels[i * c + 1], raster.Pixels[i * c + 2]);
            counts[colour] = counts.GetValueOrDefault(colour) + 1;
        }
        return counts.Select(p => (p.Key, p.Value));
    }

    /// <summary>Splits the colours into <paramref name="boxes"/> boxes, always the one with the widest weighted spread across its longest side at its weighted median, and gives each box's mean.</summary>
    static IEnumerable<(double B, double G, double R)> MedianCut(List<(Bgr Colour, int Weight)> points, int boxes)
    {
        var all = new List<List<(Bgr Colour, int Weight)>> { points };
        while (all.Count < boxes)
        {
            var (box, channel, spread) = all.Where(b => b.Count > 1).Select(b => Widest(b)).DefaultIfEmpty().MaxBy(w => w.Spread);
            if (box is null || spread <= 0) break;
            box.Sort((a, b) => Channel(a.Colour, channel).CompareTo(Channel(b.Colour, channel)));
            long half = box.Sum(p => (long)p.Weight) / 2, run = 0;
            int cut = 1;
            while (cut < box.Count - 1 && (run += box[cut - 1].Weight) < half) cut++;
            all.Remove(box);
            all.Add(box[..cut]);
            all.Add(box[cut..]);
        }
        return all.Select(b =>
        {
            double w = b.Sum(p => (double)p.Weight);
            return (b.Sum(p => p.Colour.B * (double)p.Weight) / w, b.Sum(p => p.Colour.G * (double)p.Weight) / w, b.Sum(p => p.Colour.R * (double)p.Weight) / w);
        });
    }

    static (List<(Bgr Colour, int Weight)> Box, int Channel, double Spread) Widest(List<(Bgr Colour, int Weight)> box)
    {
        var ranges = Enumerable.Range(0, 3).Select(ch => box.Max(p => Channel(p.Colour, ch)) - box.Min(p => Channel(p.Colour, ch))).ToArray();
        int channel = Array.IndexOf(ranges, ranges.Max());
        return (box, channel, ranges[channel] * Math.Sqrt(box.Sum(p => (double)p.Weight)));
    }

    static int Channel(Bgr colour, int channel) => channel switch { 0 => colour.B, 1 => colour.G, _ => colour.R };

    static int Nearest((double B, double G, double R)[] centres, Bgr colour)
    {
        int best = 0;
        double least = double.MaxValue;
        for (int k = 0; k < centres.Length; k++)
        {
            double db = centres[k].B - colour.B, dg = centres[k].G - colour.G, dr = centres[k].R - colour.R, d = db * db + dg * dg + dr * dr;
            if (d < least) (least, best) = (d, k);
        }
        return best;
    }

    static byte ToByte(double v) => (byte)Math.Clamp(Math.Round(v), 0, 255);
}
