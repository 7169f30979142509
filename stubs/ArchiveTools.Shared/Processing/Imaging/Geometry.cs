// Stand-in for ArchiveTools.Shared (the maker's library): points and lines in pixels, written from DiskScan's calls.
namespace ArchiveTools.Shared.Processing.Imaging;

/// <summary>A point in pixels.</summary>
public readonly record struct Point2(double X, double Y)
{
    public static Point2 operator +(Point2 a, Point2 b) => new(a.X + b.X, a.Y + b.Y);
    public static Point2 operator -(Point2 a, Point2 b) => new(a.X - b.X, a.Y - b.Y);
    public static Point2 operator *(Point2 a, double k) => new(a.X * k, a.Y * k);

    public static double Distance(Point2 a, Point2 b) => Math.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y));
}

/// <summary>A line in normal form: x·cos θ + y·sin θ = ρ.</summary>
public readonly record struct Line(double Theta, double Rho)
{
    /// <summary>The signed distance of a point from the line.</summary>
    public double Distance(double x, double y) => x * Math.Cos(Theta) + y * Math.Sin(Theta) - Rho;

    /// <summary>Where two lines cross, or null when they are parallel.</summary>
    public static Point2? Cross(Line a, Line b)
    {
        double ca = Math.Cos(a.Theta), sa = Math.Sin(a.Theta), cb = Math.Cos(b.Theta), sb = Math.Sin(b.Theta);
        double det = ca * sb - sa * cb;
        if (Math.Abs(det) < 1e-9) return null;
        return new Point2((a.Rho * sb - b.Rho * sa) / det, (ca * b.Rho - cb * a.Rho) / det);
    }
}

/// <summary>A point with double coordinates, as a transform gives it.</summary>
public readonly record struct PointD(double X, double Y);

/// <summary>The four corners of a face found on a picture, and how sure the finding is (0..1).</summary>
public sealed record FaceFinding(Point2[] Corners, double Confidence);
