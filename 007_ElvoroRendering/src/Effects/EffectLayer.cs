namespace Elvoro.Rendering.Effects;

/// <summary>
/// The layer an ambient effect draws into. Only <see cref="Background"/> takes an effect's
/// background shader in a dual-layer effect; every other layer takes its foreground shader, and
/// background-only effects skip <see cref="Foreground"/>.
/// </summary>
public enum EffectLayer
{
    /// <summary>Behind the content of a view or window.</summary>
    Background,
    /// <summary>Over the content, above everything else in the window.</summary>
    Foreground,
    /// <summary>A canvas pane (a chart) claiming the effect for its own scene.</summary>
    Scene,
    /// <summary>Drawn inside a chart surface, under the chart body.</summary>
    Backdrop,
    /// <summary>A view's main field, spanning all of its columns.</summary>
    Main,
}
