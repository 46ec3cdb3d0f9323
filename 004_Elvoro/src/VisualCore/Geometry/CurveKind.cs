namespace Elvoro.VisualCore.Geometry;

/// <summary>
/// How a transition moves from its start to its end. The first four are the curves the renderer
/// evaluates; Standard, Ease and Reveal are the planner's names for two of them.
/// </summary>
public enum CurveKind
{
    /// <summary>Constant speed.</summary>
    Linear,

    /// <summary>Ease-out cubic: fast start, gentle landing.</summary>
    Cubic,

    /// <summary>Ease-in-out cubic: gentle start and landing.</summary>
    EaseInOutCubic,

    /// <summary>A spring chase whose duration is its derived settle time.</summary>
    Spring,

    /// <summary>The standard move, eased in and out.</summary>
    Standard = EaseInOutCubic,

    /// <summary>A plain ease-out.</summary>
    Ease = Cubic,

    /// <summary>An entrance: it decelerates into place.</summary>
    Reveal = Cubic,
}
