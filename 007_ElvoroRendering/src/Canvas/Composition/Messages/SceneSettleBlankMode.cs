namespace Elvoro.Rendering.Canvas.Composition.Messages;

/// <summary>
/// How a blank region animates during a scene settle.
/// </summary>
public enum SceneSettleBlankMode
{
    /// <summary>Moves from its snapshot rect to its committed rect.</summary>
    Move,
    /// <summary>Shrinks from its snapshot rect to a zero-width rect at its centre.</summary>
    Collapse,
    /// <summary>Grows from a zero-width rect at its centre to its committed rect.</summary>
    Grow,
}
