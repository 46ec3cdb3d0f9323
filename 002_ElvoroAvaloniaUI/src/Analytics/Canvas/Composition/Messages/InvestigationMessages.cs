/*
 * Immutable records describing line-chart annotations: labeled x-axis spans with fractional start
 * and end positions and a depth, single-index axis labels, and fill bands between two series split
 * into colored segments.
 */
using System.Collections.Generic;
using Elvoro.VisualCore.Color;

namespace Elvoro.AvaloniaUI.Analytics.Canvas.Composition.Messages;

public readonly record struct LineXAxisSpanSpec(
    string Label,
    double StartIndex,
    double EndIndex,
    int Depth);

public readonly record struct LineSeriesGapSegmentSpec(
    int StartIndex,
    RgbaColor Fill);

public sealed record LineSeriesGapBandSpec(
    int UpperSeriesIndex,
    int LowerSeriesIndex,
    IReadOnlyList<LineSeriesGapSegmentSpec> Segments);

public readonly record struct LineXAxisLabelSpec(
    int Index,
    string Label);
