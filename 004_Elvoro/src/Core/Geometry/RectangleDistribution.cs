namespace Elvoro.Core.Geometry;

/// <summary>
/// Axis along which rectangles are spaced.
/// </summary>
public enum RectangleDistribution
{
    /// <summary>Distribute rectangles horizontally.</summary>
    Horizontal,

    /// <summary>Distribute rectangles vertically.</summary>
    Vertical
}
