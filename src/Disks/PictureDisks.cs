using System.Text.Json.Serialization;

namespace DiskScan.Disks;

public sealed class PictureDisks
{
    public string ScannerId { get; set; } = "";
    public ArchiveTools.Shared.Scanning.ScanArea? Glass { get; set; }

    public List<DiskFrame> Frames { get; set; }
}

public sealed class DiskEntry
{
    public DiskKind? Kind { get; set; }
    
    /// <summary>
    /// Whether the entry has a front frame.
    /// </summary>
    [JsonIgnore] public bool HasFront => Front.Scan.Length > 0;

    public FrameRef Front { get; set; } = new("", 0);
    public string Id { get; set; }
    public List<string> FinishedPieces { get; set; } = [];
    public FrameRef Label { get; set; }
    public FrameRef LabelSpine { get; set; }
    public FrameRef LabelBack { get; set; }
    public LabelPieces LabelIs { get; set; }
    public FrameRef Back { get; set; }
    public FrameRef Spine { get; set; }
    public FrameRef SleeveFront { get; set; }
    public FrameRef SleeveBack { get; set; }
    public StitchJoin Stitch { get; set; }
    public bool Finished { get; set; }

    public DiskEntry Copy()
    {
        var copy = (DiskEntry)MemberwiseClone();
        copy.FinishedPieces = [.. FinishedPieces];
        return copy;
    }

    /// <summary>
    /// The same entry with every reference moved through <paramref name="map"/>
    /// (faces, pages, sleeves). Null when the entry loses its front and has no id.
    /// An empty front stays empty.
    /// </summary>
    public DiskEntry? Mapped(Func<FrameRef, FrameRef> map)
    {
        var front = HasFront ? map(Front) : null;
        if (HasFront && front == null && Id == null)
        {
            return null;
        }
        var entry = Copy();
        entry.Front = front ?? new FrameRef("", 0);
        entry.Back = map(Back);
        entry.Spine = map(Spine);
        entry.SleeveFront = map(SleeveFront);
        entry.SleeveBack = map(SleeveBack);
        entry.Label = map(Label);
        entry.LabelSpine = map(LabelSpine);
        entry.LabelBack = map(LabelBack);
        return entry;
    }
}

/// <summary>
/// A found frame, cut out of a scan: where it was on the glass,
/// how rotated, and which way it reads.
///
/// The corners are the disk's measured outline. Null for frames without them;
/// the rectangle then stands in.
/// </summary>
public sealed class DiskFrame : IJsonOnDeserialized
{
    [JsonInclude]
    [JsonPropertyName(nameof(Kind))]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    private DiskKind? _kind;
    
    public double X { get; set; }
    public double Y { get; set; }
    public double Width { get; set; }
    public double Height { get; set; }
    public double Angle { get; set; }
    public int Turns { get; set; }
    public List<MmPoint>? Corners { get; set; }
    
    [JsonIgnore] public DiskKind Kind
    {
        // When no kind was set or read, the kind comes from the current size, so it follows later
        // changes to Width and Height.
        get => _kind ?? DiskSizes.Kind(Width, Height); 
        set => _kind = value;
    }

    void IJsonOnDeserialized.OnDeserialized()
    {
        // Fixes the kind at load time, so later size changes no longer alter the kind of a frame
        // read from JSON.
        _kind ??= DiskSizes.Kind(Width, Height);
    }
    /// <summary>The operator framed this bit of the glass by hand.</summary>
    [JsonIgnore] public bool ByHand { get; set; }
    /// <summary>
    /// A second disk sitting on this one, kept alongside the frame.
    /// </summary>
    [JsonIgnore] public DiskFrame? Holds { get; set; }

    /// <summary>
    /// Whether the background around the disk is kept with the cut.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool KeepBackground { get; set; }

    public DiskFrame Copy()
    {
        // MemberwiseClone shares the list and the held frame, so both are copied again below to
        // keep edits off the original.
        var copy = (DiskFrame)MemberwiseClone();
        copy.Corners = Corners?.ToList();
        copy.Holds = Holds?.Copy();
        return copy;
    }

    /// <summary>
    /// The disk's outline in scan pixels — its real edges where measured, the
    /// rectangle's where not.
    /// </summary>
    public MmPoint[] FourCorners()
    {
        // Only a full set of four measured corners counts as an outline; any other count falls
        // back to the rectangle.
        if (Corners is { Count: 4 } measured)
        {
            return [.. measured];
        }
        var mapping = Mapping();
        var halfWidth = Width / 2;
        var halfHeight = Height / 2;
        // Corners run top-left, top-right, bottom-right, bottom-left about the centre, the order
        // SetCorners and the homography expect.
        var mm = new (double X, double Y)[]
        {
            mapping.ToScan(-halfWidth, -halfHeight),
            mapping.ToScan(+halfWidth, -halfHeight),
            mapping.ToScan(+halfWidth, +halfHeight),
            mapping.ToScan(-halfWidth, +halfHeight),
        };
        return mm.Select(p => new MmPoint(p.X, p.Y)).ToArray();
    }

    /// <summary>
    /// Take the outline from four corners, and keep everything else in step with it —
    /// a replaced outline must not leave the position and size the old one had.
    /// They go in drawing order, as FourCorners returned them.
    /// </summary>
    public void SetCorners(IReadOnlyList<MmPoint> corners)
    {
        if (corners.Count != 4)
        {
            throw new ArgumentException("A frame has four corners.", nameof(corners));
        }
        var (a, b, c, d) = (corners[0], corners[1], corners[2], corners[3]);
        Corners = [.. corners];

        // The centre and the size agree with the outline now — the rectangle is drawn
        // about the centre, so left alone it would sit offset from the disk it belongs
        // to.
        static double Length(MmPoint m, MmPoint n)
        {
            return Math.Sqrt((n.X - m.X) * (n.X - m.X) + (n.Y - m.Y) * (n.Y - m.Y));
        }
        // The centre is the mean of the four corners; for a 100 by 60 square at the origin it
        // comes out at (50, 30).
        X = (a.X + b.X + c.X + d.X) / 4;
        Y = (a.Y + b.Y + c.Y + d.Y) / 4;
        // Opposite edges are averaged, so a slightly skewed outline gets one width and one height
        // rather than two.
        Width = (Length(a, b) + Length(d, c)) / 2; // along a→b and d→c
        Height = (Length(a, d) + Length(b, c)) / 2;

        // The rotation follows the top edge too, and is kept in (-180, 180].
        var topLength = Length(a, b);
        var bottomLength = Length(d, c);
        // Unit directions of the top and bottom edges are summed, so a longer edge carries no more
        // weight; a zero-length edge adds nothing.
        var along = (topLength > 0 ? (b.X - a.X) / topLength : 0)
                    + (bottomLength > 0 ? (c.X - d.X) / bottomLength : 0);
        var across = (topLength > 0 ? (b.Y - a.Y) / topLength : 0)
                     + (bottomLength > 0 ? (c.Y - d.Y) / bottomLength : 0);
        // Atan2 yields (-180, 180]; edges pointing straight along +X give 0.
        Angle = Math.Atan2(across, along) * 180 / Math.PI;
    }

    public void Rotate(double degrees)
    {
        Rotate(degrees, X, Y);
    }
    
    public void Quarter(bool clockwise)
    {
        if (Corners is { Count: 4 })
        {
            // Shifting the corner list by one moves which corner counts as top-left, so the
            // outline turns a quarter without moving a single point.
            IReadOnlyList<MmPoint> four = !clockwise 
                ? [Corners[1], Corners[2], Corners[3], Corners[0]] 
                : [Corners[3], Corners[0], Corners[1], Corners[2]];
            SetCorners(four);
        }
        else
        {
            // Without corners, a quarter turn is a plain rotation by 90 about the centre, with the
            // width and height swapped after it.
            Rotate(clockwise ? -90 : 90);
            // With exact corners the 90 is not a swap — the edges are where the
            // disk really is, a tilted one included.
            (Width, Height) = (Height, Width);
        }
    }

    /// <summary>
    /// Turn about a scan point, so anything carrying pixels about the disk can be
    /// turned with exactly the disk's own points.
    /// </summary>
    public void Rotate(double degrees, double aboutX, double aboutY)
    {
        if (Corners is { Count: 4 } measured)
        {
            // A measured outline turns point by point, and SetCorners then derives the centre,
            // size and angle again from the turned points.
            var radians = degrees * Math.PI / 180;
            var sin = Math.Sin(radians);
            var cos = Math.Cos(radians);

            MmPoint Turn(MmPoint p) => new(
                aboutX + (p.X - aboutX) * cos - (p.Y - aboutY) * sin,
                aboutY + (p.X - aboutX) * sin + (p.Y - aboutY) * cos);
            List<MmPoint> turned = [];
            
            turned.AddRange(measured.Select(Turn));
            SetCorners(turned); // the centre it turns about turns with the disk
            return;
        }
        // The centre turns about the point, through the same angle the outline
        // does — so the same point of paper keeps coming back to the same place
        // whichever way the two are measured.
        MmPoint Turned(double x, double y) => new(
            aboutX + (x - aboutX) * Math.Cos(degrees * Math.PI / 180) - (y - aboutY) * Math.Sin(degrees * Math.PI / 180),
            aboutY + (x - aboutX) * Math.Sin(degrees * Math.PI / 180) + (y - aboutY) * Math.Cos(degrees * Math.PI / 180));
        var centre = Turned(X, Y);

        // The remainder keeps the sign of the sum, so the line below folds it into (-180, 180];
        // 170 + 30 gives 200, stored as -160.
        var angle = (Angle + degrees) % 360;
        (X, Y) = (centre.X, centre.Y);
        Angle = angle > 180 ? angle - 360 : angle <= -180 ? angle + 360 : angle;
    }

    public FrameMapping Mapping()
    {
        return new FrameMapping(this);
    }

    public static DiskFrame Of(FoundDisk found)
    {
        var frame = new DiskFrame
        {
            X = found.CentreX,
            Y = found.CentreY,
            Width = found.Width,
            Height = found.Height,
            Angle = found.Angle,
            Turns = found.Turns,
            Kind = found.Kind,
        };
        if (found.Corners is { Count: 4 } corners)
        {
            frame.SetCorners(corners);
        }
        return frame;
    }
}

/// <summary>
/// Maps the operator's frame — centre, size, angle, turns — to scan pixels.
/// One home for all those conversions, so every caller agrees about where a frame is.
///
/// When the frame has real corners, the mapping is that four-cornered square's
/// homography instead of the rectangle's affine — every conversion follows the
/// disk's actual outline.
/// </summary>
public readonly struct FrameMapping
{
    private readonly double _ux, _uy, _vx, _vy;
    private readonly double _x, _y, _width, _height;
    private readonly int _turns;
    private readonly Homography? _toScan, _fromScan;

    public FrameMapping(DiskFrame frame)
    {
        _x = frame.X;
        _y = frame.Y;
        _width = frame.Width;
        _height = frame.Height;
        _turns = frame.Turns;
        var radians = frame.Angle * Math.PI / 180;
        _ux = Math.Cos(radians);
        _uy = Math.Sin(radians);
        _vx = -Math.Sin(radians);
        _vy = Math.Cos(radians);
        // A zero width or height would divide by zero in ToScan, so such frames keep the
        // rectangle's affine even when they have corners.
        if (frame.Corners is { Count: 4 } corners && _width > 0 && _height > 0)
        {
            _toScan = Homography.FromUnitSquare(corners);
            // The inverse is made once here, so FromScan agrees with ToScan without building it
            // again for each point.
            _fromScan = _toScan.Inverse();
        }
    }

    /// <summary>A point on the disk, in mm from its centre & upright, to scan pixels.</summary>
    public (double X, double Y) ToScan(double x, double y)
    {
        // Mm from the centre becomes a unit-square point: -Width/2 gives 0 and +Width/2 gives 1,
        // the square's corners.
        return _toScan is { } h
            ? h.Map(x / _width + 0.5, y / _height + 0.5)
            : (_x + _ux * x + _vx * y, _y + _uy * x + _vy * y);
    }

    /// <summary>A scan pixel to the frame's mm-from-centre-upright coordinates.</summary>
    public (double X, double Y) FromScan(double x, double y)
    {
        if (_fromScan is { } h)
        {
            var (u, v) = h.Map(x, y);
            return ((u - 0.5) * _width, (v - 0.5) * _height);
        }
        var relativeX = x - _x;
        var relativeY = y - _y;
        // Projects onto the rotated axes, the transpose of the rotation ToScan uses.
        return (relativeX * _ux + relativeY * _uy, relativeX * _vx + relativeY * _vy);
    }

    /// <summary>An upright-display mm point (shown with <paramref name="more"/> quarters added) to scan pixels.</summary>
    public (double X, double Y) UprightToScan(double x, double y, int more = 0)
    {
        // Turns may be negative or above 3; the double modulo brings it into 0 to 3, so -1 becomes
        // 3.
        var quarters = ((this._turns + more) % 4 + 4) % 4;
        for (var i = 0; i < quarters; i++)
        {
            (x, y) = (y, -x);
        }
        return ToScan(x, y);
    }

    /// <summary>A scan pixel to upright-display mm coordinates, with <paramref name="more"/> quarters added.</summary>
    public (double X, double Y) ScanToUpright(double x, double y, int more = 0)
    {
        var quarters = ((this._turns + more) % 4 + 4) % 4;
        (x, y) = FromScan(x, y);
        for (var i = 0; i < quarters; i++)
        {
            (x, y) = (-y, x);
        }
        return (x, y);
    }
}
