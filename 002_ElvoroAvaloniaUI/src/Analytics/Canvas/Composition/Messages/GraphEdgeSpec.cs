using Elvoro.VisualCore.Color;

namespace Elvoro.AvaloniaUI.Analytics.Canvas.Composition.Messages;

/// <summary>
/// One edge in a spring-graph layout. Added to the scene automatically
/// as <see cref="LineMsg"/> when its parent <see cref="GraphMsg"/> is
/// processed.
///
/// <para>
/// Edge <b>weight</b> drives spring strength — higher weight pulls the
/// two endpoints closer. Edge stroke properties (color, thickness) are
/// separate fields so the caller can decouple visual weight from
/// spring strength (e.g. a faint thick aesthetic line vs. a strong
/// spring pin).
/// </para>
/// </summary>
/// <param name="StrokeToColor">
/// Optional gradient target. When non-null, the line interpolates
/// from <see cref="StrokeColor"/> at the <see cref="FromIndex"/> end
/// to <see cref="StrokeToColor"/> at the <see cref="ToIndex"/> end.
/// Replaces the older Force2 dir-arrow directional coloring — one
/// line, two colors, no degenerate-arrowhead artifacts when source
/// and target nodes coincide.
/// </param>
public readonly record struct GraphEdgeSpec(
    int FromIndex,
    int ToIndex,
    double Weight,
    RgbaColor StrokeColor,
    double Thickness,
    double Opacity,
    RgbaColor? StrokeToColor = null);
