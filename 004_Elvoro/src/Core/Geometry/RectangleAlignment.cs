namespace Elvoro.Core.Geometry;

/// <summary>
/// Which edge or center is shared by all rectangles.
/// </summary>
public enum RectangleAlignment
{
    /// <summary>Align lefts of rectangles.</summary>
    Left,

    /// <summary>Align horizontal centers of rectangles.</summary>
    HorizontalCenter,

    /// <summary>Align rights of rectangles.</summary>
    Right,

    /// <summary>Align tops of rectangles.</summary>
    Top,

    /// <summary>Align vertical centers of rectangles.</summary>
    VerticalCenter,

    /// <summary>Align bottoms of rectangles.</summary>
    Bottom
}
