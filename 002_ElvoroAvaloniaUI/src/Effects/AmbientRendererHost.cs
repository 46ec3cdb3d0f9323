using System;

namespace Elvoro.AvaloniaUI.Effects;

/// <summary>
/// A headless-capable renderer host: visual slices, backdrops and other content-visual
/// providers that may not carry the shell's <see cref="IAmbientRendererSource"/> expose
/// their renderer through this, so their effect placements join one coherent field instead
/// of each starting their own clock.
/// </summary>
public sealed class AmbientRendererHost : IAmbientRendererSource
{
    /// <summary>
    /// Only wraps an existing renderer; it subscribes nothing and never creates its own clock.
    /// </summary>
    public AmbientRendererHost(AmbientRenderer renderer)
        => AmbientRenderer = renderer ?? throw new ArgumentNullException(nameof(renderer));

    public AmbientRenderer AmbientRenderer { get; }
}
