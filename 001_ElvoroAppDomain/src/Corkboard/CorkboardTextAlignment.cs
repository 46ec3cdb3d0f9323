namespace Elvoro.AppDomain.Corkboard;

/// <summary>Horizontal alignment of text on the corkboard.</summary>
public enum CorkboardTextAlignment
{
    /// <summary>Aligned to the left.</summary>
    Left,

    /// <summary>Centered.</summary>
    Center,

    /// <summary>Aligned to the right.</summary>
    Right,

    /// <summary>Justified.</summary>
    Justify,
}
