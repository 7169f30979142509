using ArchiveTools.Shared.Processing;
using ArchiveTools.Shared.Processing.Imaging;

namespace DiskScan.Disks;

/// <summary>
/// Converts a point on a disk cut into the scan it was cut from, and back. The whole disk went through one
/// straighten/rotate/flip/crop/resize on its way out, so the mapping is fully determined by the frame and the requested size -
/// and since it lives in the session, beside the scan it describes, it can never be read against the wrong one (storing it in
/// the cut meant the cut had to be left as it was made, so swapping the session's scan left the stroke mask pointing into the
/// old one).
/// </summary>
public readonly struct CutMapping
{
    /// <summary>The cut is the scan itself (the strokes were edited against the scan, or they are only being taken as data).</summary>
    public static CutMapping Itself { get; } = new(true);

    private readonly FrameMapping _frame;
    private readonly double _widthMm, _heightMm, _perMm;
    private readonly int _cutWidth, _cutHeight, _scanWidth, _scanHeight;
    private readonly bool _itself;
    private readonly LayerOf? _layer;

    private CutMapping(bool itself)
    {
        _frame = default;
        _widthMm = _heightMm = _perMm = 0;
        _cutWidth = _cutHeight = _scanWidth = _scanHeight = 0;
        _layer = null;
        _itself = itself;
    }

    private CutMapping(LayerOf layer)
    {
        _frame = default;
        _widthMm = _heightMm = _perMm = 0;
        _cutWidth = _cutHeight = _scanWidth = _scanHeight = 0;
        _itself = false;
        _layer = layer;
    }

    private sealed record LayerOf(CutMapping Base, int BaseWidth, int BaseHeight, LayerShape Shape);

    /// <summary>
    /// Extends the mapping with a layer's branded shape: points now map through the shape's inverse on to <paramref name="base"/>'s
    /// cut first. <paramref name="baseWidth"/> and <paramref name="baseHeight"/> are the layer's own cut's size - the dimensions
    /// the shape's <em>normalised</em> points are expressed in, which the (absolute, mm-mapped) base can't stand in for.
    /// </summary>
    public static CutMapping Layered(CutMapping @base, int baseWidth, int baseHeight, LayerShape shape) =>
        new(new LayerOf(@base, Math.Max(1, baseWidth), Math.Max(1, baseHeight), shape));

    /// <summary>
    /// The maps the cut would be made with (<paramref name="frame"/> through <see cref="DiskCutter.Cut"/>, then
    /// cropped and resized to <paramref name="cutWidth"/>x<paramref name="cutHeight"/>); the scan's own size comes with the scan.
    /// </summary>
    public CutMapping(DiskFrame frame, double margin, int cutWidth, int cutHeight, double dpi, int scanWidth, int scanHeight)
    {
        // Not the scan itself and not layered, so both ToScan and FromScan take the frame path
        // below.
        _itself = false;
        _layer = null;
        // An odd number of quarter turns stands the frame on its side, so its width and height
        // swap in the cut. For example, a 100x60 mm frame with Turns = 1 and a 2 mm margin gives a
        // cut 64 mm wide and 104 mm tall.
        var sideways = frame.Turns % 2 == 1;
        _frame = frame.Mapping();
        _widthMm = (sideways ? frame.Height : frame.Width) + 2 * margin;
        _heightMm = (sideways ? frame.Width : frame.Height) + 2 * margin;
        // Pixels per millimetre at the cut's resolution. For example, 300 dpi gives about 11.81.
        _perMm = dpi / 25.4;
        // The pixel sizes are held at 1 or more because both directions divide by them.
        _cutWidth = Math.Max(1, cutWidth);
        _cutHeight = Math.Max(1, cutHeight);
        _scanWidth = Math.Max(1, scanWidth);
        _scanHeight = Math.Max(1, scanHeight);
    }

    /// <summary>The mapping a scan's recorded cut specifies; the scan's own header supplies the size it was made from.</summary>
    public static CutMapping Of(string scan, DiskFrame frame, double margin, CutOut cut)
    {
        var header = ImageFile.Header(scan);
        return new CutMapping(frame, margin, cut.Width, cut.Height, cut.Dpi, header.Width, header.Height);
    }

    /// <summary>A point on the cut (0..1 in each axis) on to the scan.</summary>
    public NormPoint ToScan(NormPoint onCut)
    {
        // The "itself" mapping is the identity both ways, so strokes edited on the scan pass
        // through unchanged.
        if (_itself) return onCut;
        if (_layer is { } layer)
        {
            // The branded shape first: where on the layer's own cut the point lands, then the layer's own cut on to the scan.
            var (lx, ly) = layer.Shape.ToBase((onCut.X * layer.Shape.Width, onCut.Y * layer.Shape.Height));
            // The layer's own cut size turns the shape's absolute result back into 0..1 before the
            // base mapping takes over.
            return layer.Base.ToScan(new NormPoint(lx / layer.BaseWidth, ly / layer.BaseHeight));
        }
        // The upright frame is centred on the disk, so cut pixels become millimetres and are
        // shifted by half the cut's size. The cut's corner (0,0) therefore lands at (-width/2,
        // -height/2) mm.
        var (x, y) = _frame.UprightToScan(onCut.X * _cutWidth / _perMm - _widthMm / 2, onCut.Y * _cutHeight / _perMm - _heightMm / 2);
        // The frame's millimetres are scaled back to scan pixels and then normalised by the scan's
        // size.
        return new NormPoint(x * _perMm / _scanWidth, y * _perMm / _scanHeight);
    }

    /// <summary>A point on the scan (0..1 in each axis) on to the cut.</summary>
    public NormPoint FromScan(NormPoint onScan)
    {
        if (_itself) return onScan;
        if (_layer is { } layer)
        {
            // This is the exact reverse of ToScan: the base cut is taken from the scan first, and
            // the layer's shape is applied after it.
            var onBase = layer.Base.FromScan(onScan);
            var (sx, sy) = layer.Shape.FromBase((onBase.X * layer.BaseWidth, onBase.Y * layer.BaseHeight));
            return new NormPoint(sx / layer.Shape.Width, sy / layer.Shape.Height);
        }
        // Scan millimetres are measured from the scan's origin, whereas ToScan works from the
        // cut's centre.
        var (x, y) = _frame.ScanToUpright(onScan.X * _scanWidth / _perMm, onScan.Y * _scanHeight / _perMm);
        return new NormPoint((x + _widthMm / 2) * _perMm / _cutWidth, (y + _heightMm / 2) * _perMm / _cutHeight);
    }
}
