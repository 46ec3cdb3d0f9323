using Elvoro.AppDomain.Beats;
using Elvoro.AvaloniaUI.Analytics.Canvas.Composition.Messages;
using Elvoro.AvaloniaUI.Shared.Media;
using Elvoro.AvaloniaUI.Workspace.Rendering.Core;
using Elvoro.VisualCore.Color;
using Media = Avalonia.Media;

namespace Elvoro.AvaloniaUI.Analytics.ViewModels.Choices;

/// <summary>
/// Builds a chart-side <see cref="LineVerticalMarker"/> (which carries the resolved Skia icon directly)
/// from a marker chosen in the picker. The icon asset, glyph, weight and glyph colour are resolved
/// through MarkerIconLadder.
/// </summary>
internal static class MarkerChartIconFactory
{
  /// <summary>
  /// Uses the marker's own colour hex for the line, falling back to the given colour when it does
  /// not parse; the glyph colour is resolved separately from the ladder's effective hex with the
  /// same fallback.
  /// </summary>
  internal static LineVerticalMarker Build(int index, Marker marker, Media.Color fallbackColor)
  {
    RgbaColor color = BrushCache.ParseColor(marker.ColorHex, fallbackColor).ToRgbaColor();
    // The image may be null when the ladder's asset does not resolve; the glyph and colours are
    // still passed so the marker can draw without it.
    SkiaSharp.SKImage? image = MarkerChartIconSource.Resolve(MarkerIconLadder.Asset(marker));
    string? glyph = MarkerIconLadder.Glyph(marker);
    RgbaColor glyphColor = BrushCache.ParseColor(MarkerIconLadder.EffectiveColorHex(marker), fallbackColor).ToRgbaColor();
    return new LineVerticalMarker(index, marker.Name, color, glyph, MarkerIconLadder.Weight(marker), glyphColor, image);
  }
}
