// Stand-in for ArchiveTools.Shared (the maker's library): the retouch model (tools, pens, selections, strokes), written from DiskScan's calls.
using ArchiveTools.Shared.Processing.Imaging;

namespace ArchiveTools.Shared.Processing;

public enum RetouchTool { Brush, Eraser, Clone, Heal, Fill, Lasso, Rectangle, Ellipse, MagicWand, SimilarColours, ColourPicker, Levels }

/// <summary>What a fill covers: the selection (or the whole part), or the colours like the one clicked.</summary>
public enum FillArea { Selection, SimilarColours }

public enum SelectionOp { Add, Subtract, Intersect }

/// <summary>How the eyedropper turns the colours in its circle into one.</summary>
public enum ColourSampling { Average, Median }

/// <summary>A pen: size in picture pixels, hardness and opacity 0..1.</summary>
public sealed class RetouchPen
{
    public double Size { get; set; } = 20;
    public double Hardness { get; set; } = 0.5;
    public double Opacity { get; set; } = 1;
}

public sealed class SelectOptions
{
    public bool Antialias { get; set; } = true;
    /// <summary>The feather given to the next selection, in pixels.</summary>
    public double FeatherNow { get; set; }
}

/// <summary>The retouch tools' state: the tool, pens, colours, fill and selection options.</summary>
public sealed class RetouchSettings
{
    public RetouchTool Tool { get; set; }
    public Bgr Foreground { get; set; }
    public Bgr Background { get; set; } = new(255, 255, 255);
    /// <summary>The colour is "transparent": painting with it clears.</summary>
    public bool ForegroundClear { get; set; }
    public bool BackgroundClear { get; set; }
    public bool FillBackground { get; set; }
    public bool FillAntialias { get; set; } = true;
    public FillArea FillArea { get; set; }
    public double FillOpacity { get; set; } = 1;
    /// <summary>How far a colour may be from the one clicked (0..255) and still be filled.</summary>
    public double FillThreshold { get; set; } = 32;
    public double WandThreshold { get; set; } = 32;
    public double ByColourThreshold { get; set; } = 32;
    public bool WandDiagonal { get; set; }
    public SelectOptions Lasso { get; set; } = new();
    public SelectOptions Wand { get; set; } = new();
    public SelectOptions ByColour { get; set; } = new();
    public ColourSampling Sampling { get; set; }
    /// <summary>The colours chosen last, the latest first.</summary>
    public List<Bgr?> Recent { get; set; } = [];
    public Dictionary<RetouchTool, RetouchPen> Pens { get; set; } = [];

    /// <summary>The tool's own pen, made when first asked for.</summary>
    public RetouchPen PenOf(RetouchTool tool)
    {
        if (!Pens.TryGetValue(tool, out var pen)) Pens[tool] = pen = new();
        return pen;
    }

    public SelectOptions SelectOptionsOf(RetouchTool tool) => tool switch
    {
        RetouchTool.MagicWand => Wand,
        RetouchTool.SimilarColours => ByColour,
        _ => Lasso,
    };

    public double ThresholdOf(RetouchTool tool) => tool switch
    {
        RetouchTool.MagicWand => WandThreshold,
        RetouchTool.SimilarColours => ByColourThreshold,
        _ => FillThreshold,
    };

    public void SetThreshold(RetouchTool tool, double threshold)
    {
        if (tool == RetouchTool.MagicWand) WandThreshold = threshold;
        else if (tool == RetouchTool.SimilarColours) ByColourThreshold = threshold;
        else FillThreshold = threshold;
    }

    /// <summary>Whether the background (or foreground) colour clears.</summary>
    public bool ClearOf(bool background) => background ? BackgroundClear : ForegroundClear;
}

/// <summary>A selection polygon (its rings) in 0..1 of the picture, and how it joins the selection before it.</summary>
public sealed record SelectionShape(IReadOnlyList<IReadOnlyList<NormPoint>> Rings, SelectionOp Op, bool Antialias, double Feather)
{
    public SelectionShape Mapped(Func<NormPoint, NormPoint> map)
        => this with { Rings = [.. Rings.Select(r => (IReadOnlyList<NormPoint>)[.. r.Select(map)])] };
}

/// <summary>One recorded stroke or fill, replayable: points in 0..1 of the picture, pen size in pixels at <paramref name="Dpi"/>.</summary>
public sealed record RetouchStroke(RetouchTool Tool, List<NormPoint> Points, double Size, double Hardness, double Opacity, Bgr Colour,
    double Dpi, NormPoint? Source, List<SelectionShape>? Region, bool Clearing, bool Shows)
{
    public RetouchStroke Mapped(Func<NormPoint, NormPoint> map) => this with
    {
        Points = [.. Points.Select(map)],
        Source = Source is { } source ? map(source) : null,
        Region = Region?.Select(s => s.Mapped(map)).ToList(),
    };
}

/// <summary>Sampled colours made into one.</summary>
public static class ColourSample
{
    /// <summary>The average or the per-channel median of the samples, or null when there are none.</summary>
    public static Bgr? Of(IReadOnlyList<Bgr> samples, ColourSampling how)
    {
        if (samples.Count == 0) return null;
        if (how == ColourSampling.Average)
            return new((byte)Math.Round(samples.Average(c => c.B)), (byte)Math.Round(samples.Average(c => c.G)), (byte)Math.Round(samples.Average(c => c.R)));
        static byte Median(IEnumerable<byte> values) => values.Order().ElementAt(values.Count() / 2);
        return new(Median(samples.Select(c => c.B)), Median(samples.Select(c => c.G)), Median(samples.Select(c => c.R)));
    }
}
