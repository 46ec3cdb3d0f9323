using Elvoro.VisualCore.Effects;

namespace Elvoro.AvaloniaUI.Effects;

/// <summary>
/// The read-only environment of the scene behind an ambient effect: which
/// effect and how intense it is (Library / Ambient effects settings) and
/// whether the scene is dark or light. The site-owned layer renders this.
/// </summary>
public interface IAmbientEnvironment
{
    /// <summary>
    /// Change fires Changed, so the rendering layer redraws when effect, intensity or darkness
    /// changes.
    /// </summary>
    AmbientEffectType Effect { get; }
    float Intensity { get; }
    bool IsDark { get; }
    event Action Changed;
}
