/*
 * Immutable records that describe a bar chart as one batch message: series of labelled values with
 * colours, optional reference lines and layout settings.
 */
using System.Collections.Generic;
using Elvoro.AvaloniaUI.Analytics.Canvas.Composition;
using Elvoro.VisualCore.Color;

namespace Elvoro.AvaloniaUI.Analytics.Canvas.Composition.Messages;

/// <summary>
/// Only label, value and fill are required; Detail and FillTo default to null and NoData to false.
/// </summary>
public readonly record struct BarDatumSpec(
    string Label,
    double Value,
    RgbaColor Fill,
    string? Detail = null,
    RgbaColor? FillTo = null,
    bool NoData = false);

public sealed record BarSeriesSpec(string Title, IReadOnlyList<BarDatumSpec> Bars);

public readonly record struct BarReferenceLineSpec(
    double Value,
    RgbaColor Stroke,
    double StrokeWidth = 1.5,
    bool Dashed = true);

/// <summary>
/// The optional lists default to null rather than empty, so readers of this message must handle
/// null.
/// </summary>
public sealed record BarBatchMsg(
    IReadOnlyList<BarSeriesSpec> Series,
    bool Diverging,
    bool Horizontal = false,
    IReadOnlyList<BarReferenceLineSpec>? ReferenceLines = null,
    bool ShowValueAxisLine = true,
    bool ShowValueLabels = false,
    double BarWidthRatio = 0.6,
    IReadOnlyList<LineXAxisSpanSpec>? XAxisGroups = null,
    IReadOnlyList<LineVerticalMarker>? VerticalMarkers = null,
    BarCategoryLabelMetrics CategoryLabelMetrics = default,
    int XAxisGroupRowCount = 0,
    bool ShowCategoryLabels = true,
    double XStretch = 1);
