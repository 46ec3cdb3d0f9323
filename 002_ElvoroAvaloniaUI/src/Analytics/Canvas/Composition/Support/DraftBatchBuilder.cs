/*
 * Turns one list of line points and one list of bars into a matched pair of draft builds, a bar
 * batch and a line batch, each with its precomputed layout. Build wraps the bars in a single
 * series, measures its category labels in the given font family and makes the bar message and
 * layout from the same settings; it then makes one area series coloured from the palette's primary
 * series colour and derives the line message and layout from it.
 */
using System;
using System.Collections.Generic;
using Elvoro.AvaloniaUI.Analytics.Canvas.Composition.Messages;
using Elvoro.VisualCore.Color;

namespace Elvoro.AvaloniaUI.Analytics.Canvas.Composition.Support;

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
        // Points, bars, palette and font family must be non-null; the vertical markers and x-axis
        // groups may be null and are passed on as they are.
        ArgumentNullException.ThrowIfNull(points);
        ArgumentNullException.ThrowIfNull(bars);
        ArgumentNullException.ThrowIfNull(palette);
        ArgumentNullException.ThrowIfNull(fontFamily);

        // The bars go in as one series with no name.
        IReadOnlyList<BarSeriesSpec> series = [new BarSeriesSpec(null, bars)];
        BarCategoryLabelMetrics categoryMetrics = BarCategoryLabelMetrics.Measure(series, fontFamily);
        int xAxisGroupRows = BarChartGeometry.CountXAxisGroupRows(xAxisGroups);
        BarBatchMsg barBatch = new BarBatchMsg(
            series,
            Diverging: false,
            Horizontal: false,
            ReferenceLines: null,
            ShowValueAxisLine: true,
            ShowValueLabels: false,
            BarWidthRatio: 0.6,
            XAxisGroups: xAxisGroups!,
            VerticalMarkers: verticalMarkers!,
            CategoryLabelMetrics: categoryMetrics,
            XAxisGroupRowCount: xAxisGroupRows,
            ShowCategoryLabels: showCategoryLabels,
            XStretch: xStretch);
        // The layout repeats the message's settings (not diverging, vertical, bar width ratio 0.6,
        // the same label metrics, group rows, label flag and stretch), so the computed geometry
        // matches the batch that is sent; changing one side alone makes them disagree.
        BarChartGeometry.Layout barLayout = BarChartGeometry.Compute(
            series,
            diverging: false,
            horizontal: false,
            reserveValueAxisFrame: true,
            barWidthRatio: 0.6,
            referenceLines: null,
            categoryLabelMetrics: categoryMetrics,
            xAxisGroupRowCount: xAxisGroupRows,
            showCategoryLabels: showCategoryLabels,
            xStretch: xStretch);

        // One series list serves both the line message and its layout; stroke and fill use the
        // primary series colour at alpha 220 and 120, so a primary of (122,163,204) strokes as
        // (122,163,204,220).
        IReadOnlyList<LineSeriesSpec> sharedSeries =
        [
            new LineSeriesSpec(
                points,
                StrokeColor: Alpha(palette.SeriesPrimary, 220),
                FillColor: Alpha(palette.SeriesPrimary, 120),
                FillToColor: null,
                Dashed: false,
                ShowLine: true,
                ShowMarkers: true,
                XOffset: 0,
                ShowGapMarkers: true)
        ];
        LineBatchMsg lineBatch = new LineBatchMsg(
            sharedSeries,
            LineMark.Area,
            LineYDomain.ZeroToMax,
            LineAnnotation.HoverTitle,
            ChartSpacing.StandardLineThicknessWorldPx,
            ChartSpacing.StandardMarkerRadiusWorldPx,
            MarkerStroke: false,
            VerticalMarkers: verticalMarkers!,
            CalloutChips: null!,
            ExtraYRangeValues: null!,
            OverlayLabel: null,
            XStretch: xStretch,
            XAxisGroups: xAxisGroups!,
            XAxisLabels: null!,
            ShowGridLines: true,
            ShowValueAxis: true,
            SummaryLabel: null,
            PeakToTop: false,
            PrimarySeriesAboveMarkers: false,
            ValueAxisSuffix: null,
            SeriesGapBand: null!,
            IntegerValueUnits: false,
            ShowXAxisLabels: true);
        LineAreaChartGeometry.Layout lineLayout = LineAreaChartGeometry.Compute(
            sharedSeries,
            LineYDomain.ZeroToMax,
            8.5,
            verticalMarkers,
            extraYRangeValues: null,
            xStretch: xStretch,
            peakToTop: false,
            integerValueUnits: false);

        return (new AnalyticsBarBatchBuild(barBatch, barLayout), new AnalyticsLineBatchBuild(lineBatch, lineLayout));
    }

    /// <summary>
    /// Keeps the red, green and blue channels and replaces the alpha: (10,20,30,255) with 120 gives
    /// (10,20,30,120).
    /// </summary>
    private static RgbaColor Alpha(RgbaColor color, byte alpha) => RgbaColor.FromArgb(alpha, color.R, color.G, color.B);
}
