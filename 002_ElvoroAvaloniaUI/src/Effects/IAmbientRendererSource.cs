using Elvoro.VisualCore.Effects;

namespace Elvoro.AvaloniaUI.Effects;

/// <summary>
/// The narrow read any window gets of the shell's ambient renderer.
/// </summary>
public interface IAmbientRendererSource
{
    /// <summary>
    /// Shared renderer instance; windows read it rather than creating their own.
    /// </summary>
    AmbientRenderer AmbientRenderer { get; }

}
