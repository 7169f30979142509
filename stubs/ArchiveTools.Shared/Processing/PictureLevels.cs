// Stand-in for ArchiveTools.Shared (the maker's library): the levels curve, written from DiskScan's calls.
using System.Text.Json.Serialization;
using ArchiveTools.Shared.Processing.Imaging;

namespace ArchiveTools.Shared.Processing;

/// <summary>A levels curve: black and white points in percent of the range, and the gamma of the middle (above 1 lightens).</summary>
public sealed record PictureLevels(double BlackPoint, double WhitePoint, double Gamma)
{
    [JsonIgnore] public bool IsNone => BlackPoint == 0 && WhitePoint == 100 && Gamma == 1;

    public Bgr Levelled(Bgr colour) => new(Apply(colour.B, BlackPoint, WhitePoint, Gamma), Apply(colour.G, BlackPoint, WhitePoint, Gamma), Apply(colour.R, BlackPoint, WhitePoint, Gamma));

    /// <summary>The colour that the curve makes into <paramref name="colour"/>; values the curve clips come back at its ends.</summary>
    public Bgr Unlevelled(Bgr colour) => new(Undo(colour.B), Undo(colour.G), Undo(colour.R));

    byte Undo(byte value)
    {
        double t = Math.Pow(value / 255.0, Gamma);
        return ToByte((BlackPoint + t * (WhitePoint - BlackPoint)) / 100 * 255);
    }

    /// <summary>One 0..255 value through the curve.</summary>
    internal static byte Apply(int value, double black, double white, double gamma)
    {
        double low = black / 100 * 255, high = white / 100 * 255;
        double t = high > low ? Math.Clamp((value - low) / (high - low), 0, 1) : value >= high ? 1 : 0;
        return ToByte(255 * Math.Pow(t, 1 / gamma));
    }

    static byte ToByte(double v) => (byte)Math.Clamp(Math.Round(v), 0, 255);
}
