using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Elvoro.AvaloniaUI.Analytics.Canvas;
using Elvoro.AvaloniaUI.Analytics.Canvas.Composition.Messages;
using Elvoro.AvaloniaUI.Analytics.Canvas.Composition.Support;
using Elvoro.AvaloniaUI.BetaReading.ViewModels;
using Elvoro.AvaloniaUI.Shared.Media;
using Elvoro.AvaloniaUI.Canvas;
using Elvoro.AvaloniaUI.Analytics.Views.Shared;
using Elvoro.Rendering.Canvas.Composition.Support;
using Elvoro.Rendering.Media.Phosphor;

namespace Elvoro.AvaloniaUI.BetaReading.Views;

/// <summary>
/// The run-trend line chart pane: one coloured line per selected run, drawn by the
/// line/area-chart compositor visual (<see cref="LineAreaChartPaneControl{TVm}"/>) inside the
/// shared <see cref="ChartFrameView"/>, with hover tooltips, view commands and vertical run markers.
/// </summary>
public partial class BetaTrendPane : LineAreaChartPaneControl<BetaTrendChartViewModel>
{
    /// <summary>XAML-driven surface; code completes it.</summary>
    public BetaTrendPane() : base(interactive: true)
    {
        InitializeComponent();
        ComposeChartLayers(RootCanvas);
    }

    // Hover widens the stroke and lightens it.
    protected override ItemEffectSpec HoverSpec { get; } = new(1, 1, BorderColor: Colors.White.ToRgbaColor(), BorderWidth: 2);

    // No pin effect; hovering still shows the tooltip.
    protected override ItemEffectSpec? PinSpec => null;

    /// <summary>
    /// View commands exist only while a view model is attached, so that fitting never runs without
    /// a layout.
    /// </summary>
    protected override void OnLineAttached(BetaTrendChartViewModel vm) =>
        Frame?.ViewCommands = StandardViewCommands(FitToContent);
    protected override void OnLineDetached(BetaTrendChartViewModel vm) =>
        Frame?.ViewCommands = null;

    protected override void BuildBatch(BetaTrendChartViewModel vm)
    {
        var series = new List<LineSeriesSpec>(vm.Lines.Count);
        foreach (var line in vm.Lines)
        {
            // Dots only at recorded runs; hover names the labelled stage (run · stage · score).
            var points = new LineDatumSpec[line.Scores.Count];
            for (var i = 0; i < line.Scores.Count; i++)
            {
                var score = line.Scores[i];
                // A missing score gets no hover text; its slot is still kept so point index i
                // stays lined up with PointLabels[i] and the stage axis.
                var hover = score is not { } v
                    ? null
                    : $"{line.Label} · {vm.PointLabels[i]}: {v.ToString($"F{vm.ValueDecimals}")}{vm.ValueUnit}";
                // A dot shows wherever the score differs from the previous point.
                var group = i == 0 || line.Scores[i] != line.Scores[i - 1];
                points[i] = new LineDatumSpec(score, hover, MarkerColor: null, ShowMarker: group);
            }

            series.Add(new LineSeriesSpec(points, line.Color.ToRgbaColor()));
        }

        // This is set before Compute so the layout and the batch message use the same dot radius.
        MarkerRadius = 8.5;
        // Only the value ceiling, when set, is pinned as an anchor.
        double[]? anchors = vm.ValueCeiling is { } ceiling ? [ceiling] : null;
        var markers = BuildVerticalMarkers(vm.Markers);
        Layout = LineAreaChartGeometry.Compute(series, LineYDomain.ZeroToMax, MarkerRadius,
            verticalMarkers: markers, extraYRangeValues: anchors, xStretch: vm.XStretch,
            integerValueUnits: vm.IntegerValueUnits);

        var visual = ContentVisual;
        var allLabels = BuildAllAxisLabels(vm.AxisLabels);
        // An empty group list is sent as null rather than as an empty list.
        var groups = vm.AxisGroups.Count == 0 ? null : vm.AxisGroups;
        // The message repeats the domain, radius, anchors, markers and stretch that went to
        // Compute, so that what is drawn matches the layout used for hit testing.
        visual.Send(new LineBatchMsg(series,
            Mark: LineMark.None, YDomain: LineYDomain.ZeroToMax, AnnotationStyle: LineAnnotation.HoverTitle,
            LineThickness: 2, MarkerRadius: MarkerRadius, MarkerStroke: false,
            ExtraYRangeValues: anchors, VerticalMarkers: markers, XStretch: vm.XStretch,
            XAxisGroups: groups, XAxisLabels: allLabels,
            ValueAxisSuffix: string.IsNullOrEmpty(vm.ValueUnit) ? null : vm.ValueUnit,
            IntegerValueUnits: vm.IntegerValueUnits));
        if (Layout.PointCount > 0 && !vm.HasBeenFitted)
        {
            // The fit runs only once per view model, and only when there is at least one point, so
            // later rebuilds keep the user's own zoom and stretch.
            RequestInitialAutoFit(() => BetaLineChartFit.Apply(vm, FittedInitialXStretch(vm.XStretch,
                vm.XStretchMinimum, vm.XStretchMaximum), FitToContent));
        }
    }

    // Run markers become vertical marker lines at their point index, coloured per marker, with
    // their hover text as the tooltip.
    private static IReadOnlyList<LineVerticalMarker>? BuildVerticalMarkers(
        IReadOnlyList<BetaTrendMarkerVm> markers)
    {
        // Sending null here means the chart draws no marker lines at all.
        if (markers.Count == 0)
        {
            return null;
        }

        var list = new LineVerticalMarker[markers.Count];
        for (var i = 0; i < markers.Count; i++)
        {
            var marker = markers[i];
            list[i] = new LineVerticalMarker(marker.PointIndex, marker.HoverText,
                marker.Color.ToRgbaColor(), IconGlyph: null, IconGlyphWeight: PhosphorWeight.Regular);
        }

        return list;
    }

    // Every stage label seeds the host's X-axis slot.
    private static IReadOnlyList<LineXAxisLabelSpec> BuildAllAxisLabels(IReadOnlyList<string> labels)
    {
        if (labels.Count == 0)
        {
            return [];
        }

        var list = new List<LineXAxisLabelSpec>(labels.Count);
        for (var i = 0; i < labels.Count; i++)
        {
            list.Add(new LineXAxisLabelSpec(i, labels[i]));
        }

        return list;
    }

    protected override ChartDatumKey? HitTest(double worldX, double worldY)
    {
        ChartDatumKey? best = null;
        // Enough to catch a comfortable cursor target, tight enough that empty space stays unhovered.
        var bestDistance = MarkerRadius + 8;
        foreach (var series in Layout.Series)
        {
            foreach (var point in series.Points)
            {
                // Points without a score have no dot, so they can never be hovered.
                if (!point.HasValue)
                {
                    continue;
                }

                // Distance is measured in world units and the nearest point wins; on an exact tie
                // the earlier series keeps the hit, because the comparison is strict.
                var distance = Math.Sqrt(Math.Pow(point.WorldX - worldX, 2) + Math.Pow(point.WorldY - worldY, 2));
                if (distance < bestDistance)
                {
                    bestDistance = distance;
                    best = point.Key;
                }
            }
        }

        return best;
    }

    // Fit the plot area in view.
    private void FitToContent()
    {
        // Without a camera the fit does nothing.
        if (Camera is not { } camera)
        {
            return;
        }

        var plot = Layout.WorldPlotRect;
        // The fit animates to the whole plot rectangle, using the factor 0.85.
        camera.AnimateToBounds(new Rect(plot.Left, plot.Top, plot.Width, plot.Height), 0.85,
            null);
    }

    internal LineAreaChartGeometry.Layout LayoutForTests => Layout;
}
