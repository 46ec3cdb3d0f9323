namespace Elvoro.AvaloniaUI.Analytics.Canvas.Composition.Messages;

using System.Collections.Generic;

using SkiaSharp;

using Elvoro.Rendering.Media.Phosphor;
using Elvoro.VisualCore.Color;
using Elvoro.VisualCore.Geometry;

/// <summary>Immutable per-entry vertical marker spec for line charts.</summary>
/// <param name="Index">Point index the marker sits at.</param>
/// <param name="Name">Entry label rendered on the legend row.</param>
/// <param name="Color">Marker + legend-swatch color for this entry.</param>
/// <param name="IconGlyph">Optional Phosphor icon codepoint rendered in place of the colored circle swatch; <c>null</c> preserves the circle.</param>
/// <param name="IconGlyphWeight">Optional Phosphor weight override; defaults to <see cref="PhosphorWeight.Bold"/>.</param>
/// <param name="IconTint">Optional tint applied to <paramref name="IconGlyph"/>; when <c>null</c> the renderer falls back to <paramref name="Color"/>.</param>
/// <param name="IconAssetImage">Optional pre-decoded image asset; when non-null takes precedence over <paramref name="IconGlyph"/>.</param>
public readonly record struct LineVerticalMarker(
    int Index,
    string Name,
    RgbaColor Color,
    string? IconGlyph = null,
    PhosphorWeight IconGlyphWeight = PhosphorWeight.Bold,
    RgbaColor? IconTint = null,
    SKImage? IconAssetImage = null);

/// <summary>One datum cell within a <see cref="LineSeriesSpec"/>.</summary>
/// <param name="Value">Nullable series value; <c>null</c> renders a gap break.</param>
/// <param name="Label">Optional per-datum label rendered on the cell (above the marker).</param>
/// <param name="DetailLabel">Optional secondary label; surfaced verbatim on the datum for hover/inspect surfaces.</param>
/// <param name="MarkerColor">Optional per-datum marker color override; null inherits the series stroke.</param>
/// <param name="ShowMarker">Whether to draw the per-datum marker on this cell.</param>
/// <param name="XOffset">Optional per-datum additive world-space x-axis centroid offset.</param>
public readonly record struct LineDatumSpec(
    double? Value,
    string? Label = null,
    string? DetailLabel = null,
    RgbaColor? MarkerColor = null,
    bool ShowMarker = true,
    double XOffset = 0d);

/// <summary>One series within a multi-series line composite.</summary>
/// <param name="Points">Ordered per-datum list; <see cref="LineDatumSpec.Value"/> <c>null</c> renders gap breaks.</param>
/// <param name="StrokeColor">Series stroke color (also seeds the default legend swatch + marker tint).</param>
/// <param name="FillColor">Optional area fill color under the line curve (top color when paired with <paramref name="FillToColor"/>).</param>
/// <param name="FillToColor">Optional bottom color for a vertical gradient fill beneath the line curve; pair with <paramref name="FillColor"/> as the top color.</param>
/// <param name="Dashed">True to render the whole line as dashes (default solid).</param>
/// <param name="ShowLine">True to draw the connecting line curve for this series.</param>
/// <param name="ShowMarkers">True to draw per-datum markers across this series.</param>
/// <param name="XOffset">Optional whole-series additive world-space x-axis offset; composes with each <see cref="LineDatumSpec.XOffset"/>.</param>
/// <param name="ShowGapMarkers">True to draw gap markers (square + spine) at each null-Value datum on this series. Default <c>true</c>.</param>
public sealed record LineSeriesSpec(
    IReadOnlyList<LineDatumSpec> Points,
    RgbaColor StrokeColor,
    RgbaColor? FillColor = null,
    RgbaColor? FillToColor = null,
    bool Dashed = false,
    bool ShowLine = true,
    bool ShowMarkers = true,
    double XOffset = 0d,
    bool ShowGapMarkers = true);

/// <summary>Immutable datum-callout chip spec for line charts.</summary>
/// <param name="Index">Datum index the callout anchors to.</param>
/// <param name="Label">Chip text.</param>
/// <param name="ChipWorldRect">World-space bounding rect for the chip.</param>
/// <param name="LeaderStartX">World-space X of the leader line origin (datum center).</param>
/// <param name="LeaderStartY">World-space Y of the leader line origin.</param>
/// <param name="LeaderEndX">World-space X of the leader line terminus (chip edge).</param>
/// <param name="LeaderEndY">World-space Y of the leader line terminus.</param>
public readonly record struct LineCalloutChipSpec(
    int Index,
    string Label,
    Rect ChipWorldRect,
    double LeaderStartX,
    double LeaderStartY,
    double LeaderEndX,
    double LeaderEndY);
