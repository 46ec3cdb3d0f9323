namespace Elvoro.Rendering.Canvas.Composition.Support;

/// <summary>
/// Where an item lands when its transition is cancelled.
/// </summary>
public enum SnapMode
{
    /// <summary>Jumps to the end of the transition.</summary>
    ToEnd,
    /// <summary>Stays where the transition has brought it so far.</summary>
    InPlace,
}
