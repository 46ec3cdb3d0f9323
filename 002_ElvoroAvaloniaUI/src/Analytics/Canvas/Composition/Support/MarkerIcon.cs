using SkiaSharp;

using Elvoro.Rendering.Media.Phosphor;
using Elvoro.VisualCore.Color;

namespace Elvoro.AvaloniaUI.Analytics.Canvas.Composition.Support;

/// <summary>
/// Immutable icon payload for a <c>LineVerticalMarker</c>. It holds either an <see cref="SKImage"/>
/// (custom asset) or a Phosphor <see cref="Glyph"/> with its weight. It also carries the resolved
/// <see cref="Tint"/>.
/// </summary>
internal readonly record struct MarkerIcon(
    SKImage? AssetImage,
    string? Glyph,
    PhosphorWeight GlyphWeight,
    RgbaColor Tint)
{
    /// <summary>True when this resolves to an icon (asset image or known glyph).</summary>
    public bool HasIcon => AssetImage != null || Glyph != null;
}
