using Elvoro.AppDomain.GlobalSupport.Structures;
using Elvoro.Rendering.Media.Phosphor;

namespace Elvoro.AvaloniaUI.SceneReading;

/// <summary>A scene marker's assigned plot colors and per-marker icon, for a
/// scene's content and presentation: static derived data, no per-render resolution.</summary>
public interface ISceneMarkerReadPresentation
{
    string Name { get; }
    /// <summary>
    /// An image icon, when present, is shown instead of the glyph.
    /// </summary>
    ImageAsset? IconImage { get; }
    string IconGlyph { get; }
    PhosphorWeight IconWeight { get; }
    string ColorHex { get; }
    /// <summary>
    /// Null uses the default icon color.
    /// </summary>
    string? IconColorHex { get; }
}
