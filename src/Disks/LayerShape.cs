namespace DiskScan.Disks;

/// <summary>
/// Where a layer's own picture lies over the cut it is made from (its base): the base placed
/// at (<see cref="Left"/>, <see cref="Top"/>) on a canvas <see cref="Width"/> × <see cref="Height"/>,
/// in pixels. Laying the base's pixels on it is in LayerShape.Cut.cs.
/// </summary>
public sealed partial record LayerShape(int Width, int Height, int Left, int Top, int BaseWidth, int BaseHeight)
{
    /// <summary>The base itself, <paramref name="width"/> × <paramref name="height"/>.</summary>
    public static LayerShape Whole(int width, int height) => new(width, height, 0, 0, width, height);

    /// <summary>Whether the layer is its base as it is.</summary>
    public bool IsWhole => Left == 0 && Top == 0 && Width == BaseWidth && Height == BaseHeight;

    /// <summary>A point of the layer, in its pixels, on the base.</summary>
    public (double X, double Y) ToBase((double X, double Y) onLayer) => (onLayer.X - Left, onLayer.Y - Top);

    /// <summary>A point of the base, in its pixels, on the layer.</summary>
    public (double X, double Y) FromBase((double X, double Y) onBase) => (onBase.X + Left, onBase.Y + Top);

    /// <summary>This layer placed at (<paramref name="left"/>, <paramref name="top"/>) on a canvas <paramref name="width"/> × <paramref name="height"/>.</summary>
    public LayerShape Padded(int left, int top, int width, int height)
        => this with { Left = Left + left, Top = Top + top, Width = width, Height = height };
}
