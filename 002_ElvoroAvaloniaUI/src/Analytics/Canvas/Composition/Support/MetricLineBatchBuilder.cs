/*
 * Builds the chart batch for one metric: a filled primary line plus an optional dashed overlay in
 * the same color. The same spec list, Y domain, vertical markers and X stretch go to both
 * LineAreaChartGeometry.Compute and the LineBatchMsg, so the computed layout and the drawn message
 * describe one chart. The two are returned together as an AnalyticsLineBatchBuild.
 */
using VisualCore = Elvoro.VisualCore;
using VisualRgbaColor = Elvoro.VisualCore.Color.RgbaColor;
using Elvoro.AvaloniaUI.Analytics.Canvas.Composition.Messages;

namespace Elvoro.AvaloniaUI.Analytics.Canvas.Composition.Support;

internal static class MetricLineBatchBuilder
{
    internal static AnalyticsLineBatchBuild Build(
        IReadOnlyList<LineDatumSpec> points,
        IReadOnlyList<LineDatumSpec>? overlayPoints,
        VisualRgbaColor metricColor,
        IReadOnlyList<LineVerticalMarker>? verticalMarkers,
        string overlayLabel,
        double xStretch,
        IReadOnlyList<LineXAxisSpanSpec>? xAxisGroups)
    {
        // Only points is checked; a null overlay list, marker list or axis group list is allowed
        // and passed on as it is.
        ArgumentNullException.ThrowIfNull(points);

        // The primary series is always first. Its fill keeps the metric's RGB at alpha 130 of 255,
        // so opaque (255,0,0) fills with ARGB (130,255,0,0) under the solid line.
        var specs = new List<LineSeriesSpec>
        {
            new(
                points,
                metricColor,
                FillColor: Alpha(metricColor, 130),
                FillToColor: null,
                Dashed: false,
                ShowLine: true,
                ShowMarkers: true,
                XOffset: 0,
                ShowGapMarkers: true)
        };
        // An empty overlay list counts as no overlay, so the list then holds only the primary
        // series.
        if (overlayPoints is { Count: > 0 })
        {
            specs.Add(new LineSeriesSpec(
                overlayPoints,
                metricColor,
                FillColor: null,
                FillToColor: null,
                Dashed: true,
                ShowLine: true,
                ShowMarkers: true,
                XOffset: 0,
                ShowGapMarkers: true));
        }

        var geometry = LineAreaChartGeometry.Compute(
            specs,
            LineYDomain.ZeroToMax,
            8.5,
            verticalMarkers,
            null,
            xStretch,
            false,
            false);

        var message = new LineBatchMsg(
            specs,
            LineMark.Area,
            LineYDomain.ZeroToMax,
            LineAnnotation.HoverTitle,
            ChartSpacing.StandardLineThicknessWorldPx,
            ChartSpacing.StandardMarkerRadiusWorldPx,
            MarkerStroke: true,
            VerticalMarkers: verticalMarkers,
            CalloutChips: null,
            ExtraYRangeValues: null,
            OverlayLabel: overlayLabel,
            XStretch: xStretch,
            XAxisGroups: xAxisGroups,
            XAxisLabels: null,
            ShowGridLines: true,
            ShowValueAxis: true,
            SummaryLabel: null,
            PeakToTop: false,
            PrimarySeriesAboveMarkers: false,
            ValueAxisSuffix: null,
            SeriesGapBand: null,
            IntegerValueUnits: false,
            ShowXAxisLabels: true);
        return new AnalyticsLineBatchBuild(message, geometry);
    }

    /// <summary>
    /// Replaces the alpha instead of scaling it, so any alpha already in the source color is
    /// discarded.
    /// </summary>
    private static VisualRgbaColor Alpha(VisualRgbaColor color, byte alpha)
        => VisualRgbaColor.FromArgb(alpha, color.R, color.G, color.B);
}
