using System;
using System.Collections.Generic;
using Elvoro.AvaloniaUI.Analytics.Canvas.Composition.Messages;
using Elvoro.AvaloniaUI.Analytics.Canvas.Composition.Scenes;
using Elvoro.VisualCore.Color;

namespace Elvoro.AvaloniaUI.Analytics.Canvas.Composition.Support;

/// <summary>
/// Builds preview bar and line batches from one set of bars and points, with fixed layout choices
/// and the colours taken from the palette.
/// </summary>
internal static class DraftBatchBuilder
{
    internal static (AnalyticsBarBatchBuild Bar, AnalyticsLineBatchBuild Line) Build(
        IReadOnlyList<LineDatumSpec> points,
        IReadOnlyList<BarDatumSpec> bars,
        ChartPaletteMsg palette,
        IReadOnlyList<LineVerticalMarker>? verticalMarkers,
        IReadOnlyList<LineXAxisSpanSpec>? xAxisGroups,
        double xStretch,
        bool showCategoryLabels,
        string fontFamily)
    {
        ArgumentNullException.ThrowIfNull(points);
        ArgumentNullException.ThrowIfNull(bars);
        ArgumentNullException.ThrowIfNull(palette);
        ArgumentNullException.ThrowIfNull(fontFamily);

        // The bars are wrapped as a single unnamed series; category label metrics are measured
        // from that same series so the message and layout agree.
        IReadOnlyList<BarSeriesSpec> series = [new BarSeriesSpec(null, bars)];
        BarCategoryLabelMetrics categoryMetrics = BarCategoryLabelMetrics.Measure(series, fontFamily);
        int xAxisGroupRows = BarChartGeometry.CountXAxisGroupRows(xAxisGroups);
        // BarWidth 0.6, stacking and grouping must match the Compute call below, or the message
        // and its layout disagree.
        BarBatchMsg barBatch = new BarBatchMsg(
            series,
            Paneled: false,
            Stacked: false,
            ReferenceLine: null,
            ShowGrouping: true,
            ShowBaseline: false,
            BarWidth: 0.6,
            XAxisGroups: xAxisGroups!,
            VerticalMarkers: verticalMarkers!,
            CategoryLabelMetrics: categoryMetrics,
            XAxisGroupRows: xAxisGroupRows,
            ShowCategoryLabels: showCategoryLabels,
            XStretch: xStretch);
        BarChartGeometry.Layout barLayout = BarChartGeometry.Compute(
            series,
            stacked: false,
            paneled: false,
            showGrouping: true,
            barWidth: 0.6,
            vertical: null,
            categoryMetrics,
            xAxisGroupRows,
            showCategoryLabels,
            xStretch);

        IReadOnlyList<LineSeriesSpec> sharedSeries =
        [
            new LineSeriesSpec(
                Points: points,
                PrimaryColor: Alpha(palette.SeriesPrimary, 220),
                FillColor: Alpha(palette.SeriesPrimary, 120),
                SecondaryColor: null,
                DottedSeries: false,
                ShowMarkers: true,
                ShowProjection: true,
                ProjectionX: 0,
                ProjectionEmphasized: true)
        ];
        LineBatchMsg lineBatch = new LineBatchMsg(
            sharedSeries,
            LineMark.Area,
            LineYDomain.ZeroToMax,
            LineAnnotation.HoverTitle,
            4.5,
            8.5,
            ReferenceLine: false,
            verticalMarkers!,
            CalloutChips: null!,
            ReferenceLineValues: null!,
            ValueTitle: null,
            xStretch,
            xAxisGroups!,
            XAxisLabels: null!,
            DateAxis: true,
            ShowLeadingBoundary: true,
            CategoryTitle: null,
            ReferenceLabels: false,
            ReferenceTitles: false,
            ReferenceTitle: null,
            GapBand: null!,
            ShowGapBandLabel: false,
            ShowMarkerLabels: true);
        LineAreaChartGeometry.Layout lineLayout = LineAreaChartGeometry.Compute(
            sharedSeries,
            LineYDomain.ZeroToMax,
            8.5,
            verticalMarkers,
            referenceLineValues: null,
            xStretch,
            referenceLine: false,
            dualValue: false);

        return (new AnalyticsBarBatchBuild(barBatch, barLayout), new AnalyticsLineBatchBuild(lineBatch, lineLayout));
    }

    private static RgbaColor Alpha(RgbaColor color, byte alpha) => RgbaColor.FromArgb(alpha, color.R, color.G, color.B);
}
