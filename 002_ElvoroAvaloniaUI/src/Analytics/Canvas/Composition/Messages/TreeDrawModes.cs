namespace Elvoro.AvaloniaUI.Analytics.Canvas.Composition.Messages;

/// <summary>
/// The glyph drawn at a tree node's leading edge; <see cref="None"/> draws nothing and reserves no
/// room for it.
/// </summary>
public enum TreeNodeMarker
{
    None,

    /// <summary>A plain ring.</summary>
    Circle,

    /// <summary>A passage found in the manuscript (pen stroke).</summary>
    Manuscript,

    /// <summary>A planned shift (filled diamond).</summary>
    PlanShift,

    /// <summary>A planned beat (outlined diamond).</summary>
    PlanBeat,

    /// <summary>A consequence grounded in a scene (filled dot).</summary>
    SceneConsequence,

    /// <summary>A consequence of a choice (fork).</summary>
    ChoiceConsequence,
}

/// <summary>
/// How a tree node card is drawn.
/// </summary>
public enum TreeNodePresentation
{
    /// <summary>A full focus card with its leading glyph and terminal flag.</summary>
    FocusCard,

    /// <summary>A compact chip sized to its text, in the smaller type.</summary>
    ConnectorChip,
}

/// <summary>
/// How an edge between two tree nodes is routed and drawn.
/// </summary>
public enum TreeEdgeStyle
{
    /// <summary>A forward edge along the laid-out route.</summary>
    Forward,

    /// <summary>An edge back to an earlier node, drawn dashed on a synthetic arc.</summary>
    Loopback,

    /// <summary>A four-point route that turns past the end of a row into the next one, drawn as one curve.</summary>
    RightSibling,

    /// <summary>Attaches at the side mid-heights, for a left-to-right spine.</summary>
    Orthogonal,
}
