/*
 * Turns one beta-reading metric into a chart each time a batch is built. BuildBatch puts author
 * points, each group's scores, each reader's scores and an optional dashed author line into one
 * ordered series list. It computes the layout geometry from that list and sends the same list to
 * the content visual. The index range of the reader series is kept in two fields so HitTest
 * searches only those series. Attaching a view model installs the standard view commands with
 * FitToContent as the fit action, and detaching clears them.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Elvoro.AvaloniaUI.Analytics.Canvas;
using Elvoro.AvaloniaUI.Analytics.Canvas.Composition.Messages;
using Elvoro.AvaloniaUI.Analytics.Controls.Framework;
using Elvoro.AvaloniaUI.Analytics.Views.Shared;
using Elvoro.AvaloniaUI.Analytics.Canvas.Composition.Support;
using Elvoro.AvaloniaUI.BetaReading.ViewModels;
using Elvoro.AvaloniaUI.Shared.Media;
using Elvoro.Rendering.Canvas.Composition.Support;
using Elvoro.Rendering.Media.Phosphor;

namespace Elvoro.AvaloniaUI.BetaReading.Views;

/// <summary>
/// One beta-reading metric rendered as a zoomable, pannable chart in the shared
/// <see cref="LineAreaChartPaneControl{TLine}"/> substrate -- author scatter, group
/// scatter, reader areas and the author's own line, with a widest-gap marker, a legend
/// and a zoom/fit control frame around the plot.
/// </summary>
public partial class BetaMetricPane : LineAreaChartPaneControl<BetaMetricChartViewModel>
{
    /// <summary>
    /// Half-open range of reader series indexes in the last built series list; both start at 1, so
    /// the range is empty until a batch is built.
    /// </summary>
    private int _readerSeriesStart = 1;
    private int _readerSeriesEnd = 1;

    public BetaMetricPane() : base(interactive: true)
    {
        // Hover keeps the item at its own scale (factor 1) and only adds a white border.
        HoverSpec = new ItemEffectSpec(ScaleFromCenter: 1, BorderColor: RgbaColorAdapter.ToRgbaColor(Colors.White));
        InitializeComponent();
        // BuildLayers must run after InitializeComponent, because it looks up RootCanvas in the
        // loaded markup.
        BuildLayers();
    }

    protected override ItemEffectSpec HoverSpec { get; }

    protected override ItemEffectSpec? PinSpec => null;

    /// <summary>Hosts the chart layers on the named root canvas.</summary>
    private void BuildLayers()
    {
        var surface = this.FindControl<Avalonia.Controls.Canvas>("RootCanvas");
        ComposeChartLayers(surface);
    }

    protected override void OnLineAttached(BetaMetricChartViewModel vm)
    {
        if (Frame is not null)
        {
            // The commands are set only when a frame exists; without one, attaching does nothing.
            Frame.ViewCommands = StandardViewCommands(FitToContent);
        }
    }

    protected override void OnLineDetached(BetaMetricChartViewModel vm)
    {
        if (Frame is not null)
        {
            Frame.ViewCommands = null;
        }
    }

    protected override void BuildBatch(BetaMetricChartViewModel vm)
    {
        // The author scatter is always series 0, drawn as markers with no connecting line.
        var span = vm.LinePoints;
        var authorSeries = new List<LineSeriesSpec>
        {
            new(
                Points: span,
                StrokeColor: RgbaColorAdapter.ToRgbaColor(AnalyticsPalette.SeriesSecondary()),
                FillColor: null,
                ShowLine: false,
                ShowMarkers: true),
        };

        foreach (var group in vm.GroupSeries)
        {
            var groupPoints = new LineDatumSpec[group.Scores.Count];
            for (var i = 0; i < group.Scores.Count; i++)
            {
                var score = group.Scores[i];
                // A null score keeps its slot with no tooltip, so index i stays aligned with
                // BucketLabels[i]; a score of 7 shows as "7.0".
                var tooltip = score is null ? null : $"{group.GroupName} · {vm.BucketLabels[i]}: {score:0.0}";
                groupPoints[i] = new LineDatumSpec(score, tooltip);
            }

            authorSeries.Add(new LineSeriesSpec(
                groupPoints,
                RgbaColorAdapter.ToRgbaColor(group.Color),
                FillColor: null,
                ShowLine: false,
                ShowMarkers: true));
        }

        // Readers start after the author and group series, e.g. 1 author series plus 2 groups puts
        // the first reader at index 3.
        _readerSeriesStart = authorSeries.Count;
        for (var s = 0; s < vm.ReaderSeries.Count; s++)
        {
            var reader = vm.ReaderSeries[s];
            var readerPoints = new LineDatumSpec[reader.Scores.Count];
            for (var i = 0; i < reader.Scores.Count; i++)
            {
                var score = reader.Scores[i];
                var tooltip = score is null ? null : $"{reader.ReaderName} · {vm.BucketLabels[i]}: {score:0.0}";
                readerPoints[i] = new LineDatumSpec(score, tooltip);
            }

            // Reader series draw as translucent areas: stroke and fill share the reader colour at
            // alpha 88, with neither line nor markers.
            authorSeries.Add(new LineSeriesSpec(
                readerPoints,
                RgbaColorAdapter.ToRgbaColor(BetaReaderPalette.WithAlpha(reader.Color, 88)),
                FillColor: RgbaColorAdapter.ToRgbaColor(BetaReaderPalette.WithAlpha(reader.Color, 88)),
                ShowLine: false,
                ShowMarkers: false));
        }

        // With 4 readers starting at 3 the end is 7, so the optional author line lands at index 7,
        // outside the hit-test range.
        _readerSeriesEnd = authorSeries.Count;

        if (vm.HasAuthorLine)
        {
            authorSeries.Add(new LineSeriesSpec(
                vm.AuthorLinePoints,
                RgbaColorAdapter.ToRgbaColor(AnalyticsPalette.SeriesPrimary()),
                FillColor: null,
                Dashed: true,
                ShowLine: true,
                ShowMarkers: true));
        }

        // MarkerRadius is set before Compute and is also read by HitTest for its search distance.
        MarkerRadius = 8.5;
        var widestGapMarker = BuildWidestGapMarker(vm);
        // The layout uses the same series, domain, markers and stretch as the message below, so
        // hit-test world coordinates match what is drawn.
        Layout = LineAreaChartGeometry.Compute(
            authorSeries,
            LineYDomain.ZeroToMax,
            markerRadius: MarkerRadius,
            verticalMarkers: widestGapMarker,
            extraYRangeValues: null,
            xStretch: vm.XStretch);

        var axisLabelSpecs = BuildAllAxisLabels(vm.AxisLabels);

        ContentVisual.Send(new LineBatchMsg(
            Series: authorSeries,
            Mark: LineMark.None,
            YDomain: LineYDomain.ZeroToMax,
            AnnotationStyle: LineAnnotation.None,
            LineThickness: 2,
            MarkerRadius: MarkerRadius,
            MarkerStroke: false,
            VerticalMarkers: widestGapMarker,
            CalloutChips: null,
            XStretch: vm.XStretch,
            XAxisGroups: vm.AxisGroups.Count > 0 ? vm.AxisGroups : null,
            XAxisLabels: axisLabelSpecs));

        // The automatic fit is requested only when author points exist and the view model has not
        // been fitted yet.
        if (span.Count > 0 && !vm.HasBeenFitted)
        {
            RequestInitialAutoFit(() =>
            {
                BetaLineChartFit.Apply(
                    vm,
                    FittedInitialXStretch(vm.XStretch, vm.XStretchMinimum, vm.XStretchMaximum),
                    FitToContent);
            });
        }
    }

    private static IReadOnlyList<LineVerticalMarker>? BuildWidestGapMarker(BetaMetricChartViewModel vm)
    {
        var gap = vm.WidestGap;
        if (gap is null)
        {
            return null;
        }

        // One marker at the gap's point index, coloured by its divergence band and labelled with
        // its detail text.
        return [new LineVerticalMarker(
            Index: gap.PointIndex,
            Name: gap.Detail,
            Color: RgbaColorAdapter.ToRgbaColor(BetaMetricDivergenceBandDisplay.MarkerColor(gap.Band)),
            IconGlyph: null,
            PhosphorWeight.Regular,
            null,
            null)];
    }

    private static IReadOnlyList<LineXAxisLabelSpec> BuildAllAxisLabels(IReadOnlyList<string> labels)
    {
        var specs = new LineXAxisLabelSpec[labels.Count];
        for (var i = 0; i < labels.Count; i++)
        {
            // Each label is placed at the x index equal to its position in the list.
            specs[i] = new LineXAxisLabelSpec(i, labels[i]);
        }

        return specs;
    }

    protected override ChartDatumKey? HitTest(double worldX, double worldY)
    {
        // The end is clamped to the layout's series count, so a shorter layout cannot be indexed
        // past its end.
        var seriesCount = Math.Min(_readerSeriesEnd, Layout.Series.Count);
        if (seriesCount <= _readerSeriesStart)
        {
            return null;
        }

        ChartDatumKey? best = null;
        // Only points closer than MarkerRadius plus 8 (16.5 after a batch) can be hit; anything
        // farther yields null.
        var bestDist = MarkerRadius + 8;
        for (var si = _readerSeriesStart; si < seriesCount; si++)
        {
            var points = Layout.Series[si].Points;
            for (var pi = 0; pi < points.Count; pi++)
            {
                var point = points[pi];
                if (!point.HasValue)
                {
                    continue;
                }

                var dx = point.WorldX - worldX;
                var dy = point.WorldY - worldY;
                var dist = Math.Sqrt((dx * dx) + (dy * dy));
                // Strict comparison keeps the first point found when two are equally close.
                if (dist < bestDist)
                {
                    bestDist = dist;
                    best = point.Key;
                }
            }
        }

        return best;
    }

    private void FitToContent()
    {
        if (Camera is null)
        {
            return;
        }

        var rect = Layout.WorldPlotRect;
        // Animates the camera so the plot rectangle fills 85 percent of the view.
        Camera.AnimateToBounds(
            new Avalonia.Rect(rect.Left, rect.Top, rect.Width, rect.Height),
            fillFraction: 0.85);
    }

    internal LineAreaChartGeometry.Layout LayoutForTests => Layout;
}
