using Elvoro.VisualCore.Color;

namespace Elvoro.AvaloniaUI.Analytics.Canvas.Composition.Messages;

/// <summary>
/// Background fill spanning the full canvas. Rendered first by the
/// scene renderer (after the clear, before all other primitives) so
/// it behaves as a base layer that subsequent primitives paint over.
/// One <see cref="ChartSurfaceMsg"/> per scene is sufficient; multiple
/// draws simply over-paint with the last one in add order winning at
/// each pixel (standard Skia painter's algorithm on the same canvas).
///
/// <para>
/// The Color value is the fill; Hue / Saturation / Luminosity fields
/// are ignored for this primitive.
/// </para>
/// </summary>
public sealed record ChartSurfaceMsg(RgbaColor Background);
