namespace DiskScan.Disks;

/// <summary>
/// A projective map between the upright unit square and a frame's measured
/// outline, and back.
/// </summary>
internal sealed class Homography
{
    private readonly double[] _h;

    private Homography(double[] h) => _h = h;

    /// <summary>The homography taking the unit square's corners onto the four given,
    /// in drawing order: top-left, top-right, bottom-right, bottom-left.</summary>
    public static Homography FromUnitSquare(IReadOnlyList<MmPoint> to)
    {
        var (x0, y0) = (to[0].X, to[0].Y);
        var (x1, y1) = (to[1].X, to[1].Y);
        var (x2, y2) = (to[2].X, to[2].Y);
        var (x3, y3) = (to[3].X, to[3].Y);
        var dx1 = x1 - x2;
        var dx2 = x3 - x2;
        // px and py are zero exactly when the four points form a parallelogram.
        var px = x0 - x1 + x2 - x3;
        var dy1 = y1 - y2;
        var dy2 = y3 - y2;
        var py = y0 - y1 + y2 - y3;
        double g, hh;
        // A parallelogram has no perspective part; the tolerance keeps the division below away
        // from a near-zero projective term.
        if (Math.Abs(px) < 1e-12 && Math.Abs(py) < 1e-12)
        {
            g = 0;
            hh = 0; // a parallelogram — the affine case
        }
        else
        {
            // den is zero when the edges from the third corner are parallel, as in a degenerate
            // outline.
            var den = dx1 * dy2 - dx2 * dy1;
            g = (px * dy2 - dx2 * py) / den;
            hh = (dx1 * py - px * dy1) / den;
        }
        return new Homography([
            x1 - x0 + g * x1, x3 - x0 + hh * x3, x0,
            y1 - y0 + g * y1, y3 - y0 + hh * y3, y0,
            g, hh, 1,
        ]);
    }

    /// <summary>The inverse map, for scan pixels to unit-square points.</summary>
    public Homography Inverse()
    {
        var m = _h;
        var (a, b, c, d, e, f, g, h, i) = (m[0], m[1], m[2], m[3], m[4], m[5], m[6], m[7], m[8]);
        var cofA = e * i - f * h;
        var cofB = -(d * i - f * g);
        var cofC = d * h - e * g;
        var det = a * cofA + b * cofB + c * cofC;
        // A near-singular matrix gets a floor on its determinant rather than a division by zero,
        // so the inverse stays finite.
        if (Math.Abs(det) < 1e-18)
        {
            det = 1e-18;
        }
        return new Homography([
            cofA / det, -(b * i - c * h) / det, (b * f - c * e) / det,
            cofB / det, (a * i - c * g) / det, -(a * f - c * d) / det,
            cofC / det, -(a * h - b * g) / det, (a * e - b * d) / det,
        ]);
    }

    public (double X, double Y) Map(double u, double v)
    {
        var h = _h;
        // The third row gives the projective divisor; for an affine map it stays 1.
        var s = h[6] * u + h[7] * v + h[8];
        return ((h[0] * u + h[1] * v + h[2]) / s, (h[3] * u + h[4] * v + h[5]) / s);
    }
}
