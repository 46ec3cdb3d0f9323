using Elvoro.Rendering.Effects;
using Elvoro.VisualCore.Effects;

namespace Elvoro.AvaloniaUI.Effects;

/// <summary>
/// What an <see cref="AmbientPlacement"/> needs of the site that claims it: the
/// layer it occupies, an identity key (OS windows are distinct, everything else
/// is one window), and whether it may claim the flow at all. Only the authority
/// (<see cref="AmbientRenderer"/>) implements it.
/// </summary>
internal interface IAmbientPlacement
{
    /// <summary>
    /// The effect layer this placement occupies.
    /// </summary>
    EffectLayer Layer { get; }
    /// <summary>
    /// Placements with equal keys count as the same window; only OS windows get distinct keys.
    /// </summary>
    object WindowKey { get; }

    /// Let an overlay toggle keep running while the shell suspends its effects.
    bool IgnoreGlobalSuspend { get; }

    /// True for the one viewport that own-geometry sites *share* rather than
    /// *occupy* (wallpaper, and the view-mode node-canvas viewport). The
    /// authority records an intended claim instead of shrinking the flow, so
    /// position keeps tracking the viewport and View mode inherits the rain.
    bool SharedFieldViewport { get; }

    /// A per-site effect override; null follows the global choice.
    AmbientEffectType? EffectOverride { get; }

    /// <summary>
    /// Whether a resolved effect is active, either the override or the global choice.
    /// </summary>
    bool HasEffect { get; }

    /// Whether this placement is currently rendered (it rendered the last frame
    /// and isn't suspended). An overlay toggle remembered from last session
    /// isn't: a sibling's claim wins until the local placement is actually shown.
    bool Visible { get; }

    /// <summary>
    /// These set the resolved environment pushed from the authority, not user preferences.
    /// </summary>
    void SetEffect(AmbientEffectType type);
    void SetIntensity(float intensity);
    void SetDark(bool isDark);
    /// <summary>
    /// Activate lets the placement claim the flow; Deactivate releases it so a sibling can claim
    /// it.
    /// </summary>
    void Activate();
    void Deactivate();
}
