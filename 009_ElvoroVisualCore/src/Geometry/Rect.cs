namespace Elvoro.VisualCore.Geometry;

/// <summary>
/// Integer pixel/cell rectangle in world space (top-left origin, Y-down). All four edges are
/// inclusive, so a rect with Left equal to Right is one cell wide: <c>new Rect(0, 0, 151, 87)</c>
/// is 152 wide and 88 tall.
/// </summary>
public readonly record struct Rect(int Left, int Top, int Right, int Bottom)
{
    /// <summary>A rect of the given size whose top-left cell is <paramref name="topLeft"/>.</summary>
    public Rect((int X, int Y) topLeft, int width, int height)
        : this(topLeft.X, topLeft.Y, topLeft.X + width - 1, topLeft.Y + height - 1)
    {
    }

    /// <summary>Cell count from Left to Right, both included.</summary>
    public int Width => Right - Left + 1;

    /// <summary>Cell count from Top to Bottom, both included.</summary>
    public int Height => Bottom - Top + 1;

    /// <summary>Smallest rect holding both.</summary>
    public Rect Union(Rect other) => new(
        Math.Min(Left, other.Left),
        Math.Min(Top, other.Top),
        Math.Max(Right, other.Right),
        Math.Max(Bottom, other.Bottom));

    /// <summary>
    /// True when the two rects share at least one cell. Edges are inclusive, so rects that meet
    /// on the same row or column overlap.
    /// </summary>
    public bool Overlaps(Rect other) =>
        Left <= other.Right && other.Left <= Right && Top <= other.Bottom && other.Top <= Bottom;

    /// <summary>True when the cell lies on or inside the inclusive edges.</summary>
    public bool Contains(int x, int y) => x >= Left && x <= Right && y >= Top && y <= Bottom;

    /// <summary>True when every cell of <paramref name="other"/> lies inside this rect; shared edges count.</summary>
    public bool Contains(Rect other) =>
        other.Left >= Left && other.Right <= Right && other.Top >= Top && other.Bottom <= Bottom;

    /// <summary>True when both rects have the same width and height, wherever they sit.</summary>
    public bool EqualSize(Rect other) => Width == other.Width && Height == other.Height;
}
