namespace Elvoro.AppDomain.Corkboard;

/// <summary>Kind of a background element on the corkboard.</summary>
public enum CorkboardBackgroundElementKind
{
    /// <summary>A frame.</summary>
    Frame,

    /// <summary>A text label.</summary>
    Label,
}
