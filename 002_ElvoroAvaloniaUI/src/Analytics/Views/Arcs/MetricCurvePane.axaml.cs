/*
 * Renders one metric series as an area curve in a base chart pane, which rebuilds when the marker,
 * axis-group or stretch properties change. BuildBatch turns the view model's points into a layout
 * and a draw batch, sends the batch to the content visual, and records which points have no value
 * so keyboard selection skips them. Hover and committed selection indices are passed back to the
 * view model. View commands sit on the frame only while a view model is attached, and FitToContent
 * animates the camera to the layout's plot rectangle.
 */
using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Elvoro.AvaloniaUI.Analytics.Canvas;
using Elvoro.AvaloniaUI.Analytics.Controls.Arcs;
using Elvoro.AvaloniaUI.Analytics.Canvas.Composition.Messages;
using Elvoro.AvaloniaUI.Analytics.Canvas.Composition.Support;
using Elvoro.AvaloniaUI.Analytics.ViewModels.Tension;
using Elvoro.AvaloniaUI.Canvas;
using Elvoro.VisualCore.Color;
using Elvoro.VisualCore.Geometry;

namespace Elvoro.AvaloniaUI.Analytics.Views.Arcs;

/// <summary>
/// Single-series area-curve metric plot. Only the composition recipe and
/// point mapping are this pane's.
/// </summary>
public partial class MetricCurvePane : LineAreaChartPaneControl<MetricPaneViewModel>
{
    protected override IReadOnlySet<int> KeyboardSelectionSkipIndices => _keyboardSelectionSkipIndices;
    /// <summary>
    /// Refilled on every BuildBatch; the base reads it through KeyboardSelectionSkipIndices.
    /// </summary>
    private readonly HashSet<int> _keyboardSelectionSkipIndices = new();

    public MetricCurvePane() : base(interactive: true)
    {
        InitializeComponent();
        // Runs after InitializeComponent because RootCanvas is looked up from the loaded XAML.
        BuildLayers();
    }

    // ---- ChartPane base hooks ----------------------------------------

    protected override bool ShouldRebuild(System.ComponentModel.PropertyChangedEventArgs e)
        => e.PropertyName is "LineVerticalMarkers" or "MetricXAxisGroups" or "MetricXStretch";

    private void BuildLayers()
    {
        var root = this.FindControl<Avalonia.Controls.Canvas>("RootCanvas");
        ComposeChartLayers(root);
    }

    protected override void OnLineAttached(MetricPaneViewModel vm)
    {
        if (Frame is { } f)
            f.ViewCommands = StandardViewCommands(FitToContent);
    }

    protected override void OnLineDetached(MetricPaneViewModel vm)
    {
        // Clears the commands set in OnLineAttached, so the frame holds no reference to this
        // pane's FitToContent.
        if (Frame is { } f) f.ViewCommands = null;
    }

    protected override void RefreshThemeDerivedData(MetricPaneViewModel viewModel)
        => viewModel.RefreshThemeColors();

    protected override void BuildBatch(MetricPaneViewModel vm)
    {
        // A null LinePoints becomes an empty list, so the count checks further down need no null
        // test.
        var points = vm.LinePoints ?? Array.Empty<LineDatumSpec>();
        MarkerRadius = 8.5;
        var palette = CreatePaletteMessage();
        // The palette's neutral colour is given to ParseOr as the alternative when no metric is
        // selected.
        var lineColour = RgbaColor.ParseOr(vm.SelectedAnalyticsMetric?.ColorHex, palette.Neutral);
        AnalyticsLineBatchBuild metricChartBuild = MetricLineBatchBuilder.Build(
            points,
            vm.OverlayLinePoints,
            lineColour,
            vm.LineVerticalMarkers,
            vm.MetricOverlayLabel,
            vm.MetricXStretch,
            LineXAxisSpanSpecs.From(vm.MetricXAxisGroups));
        Layout = metricChartBuild.Layout;
        // Cleared before refilling so indices from an earlier layout don't linger.
        _keyboardSelectionSkipIndices.Clear();
        // Only the first series is scanned: if its points 2 and 5 have no value, the set becomes
        // {2, 5}.
        if (Layout.Series.Count > 0)
        {
            // Skip points with no value during keyboard navigation.
            for (int keyboardPointIndex = 0; keyboardPointIndex < Layout.Series[0].Points.Count; keyboardPointIndex++)
                if (!Layout.Series[0].Points[keyboardPointIndex].HasValue)
                    _keyboardSelectionSkipIndices.Add(keyboardPointIndex);
        }
        ContentVisual.Send(metricChartBuild.Batch);
        // A pin that no longer fits is dropped: PinnedIndex 4 with 3 points calls SetPinned(-1);
        // otherwise the pin is repositioned on the new layout.
        if (PinnedIndex >= 0 && (points.Count == 0 || PinnedIndex >= points.Count)) SetPinned(-1);
        else RefreshPinPosition();
        // Auto-fit is requested only when there is something to fit.
        if (points.Count > 0) RequestInitialAutoFit(FitToContent);
    }

    protected override IReadOnlyList<int> FocusPointIndices(MetricPaneViewModel vm,
        IReadOnlyList<Guid> sceneIds)
    {
        var metricPoints = vm.MetricPoints;
        if (metricPoints is null || metricPoints.Count <= 0) return Array.Empty<int>();
        // An existing HashSet is reused; any other list is copied into one for constant-time
        // lookups. Indices come back in ascending order.
        var sceneIdSet = sceneIds as HashSet<Guid> ?? new HashSet<Guid>(sceneIds);
        var pointIndices = new List<int>();
        for (int pointIndex = 0; pointIndex < metricPoints.Count; pointIndex++)
            if (sceneIdSet.Contains(metricPoints[pointIndex].SceneId)) pointIndices.Add(pointIndex);
        return pointIndices;
    }

    protected override void OnHoverActive(int index, double worldX, double worldY)
    {
        // While a point is pinned, hovering doesn't move the reported position; the pin's position
        // is refreshed instead.
        if (PinnedIndex < 0) ReportHoverPosition(worldX, worldY);
        else RefreshPinPosition();
        PaneViewModel?.SetMetricHover(index);
    }

    protected override void OnHoverInactive()
    {
        if (PinnedIndex < 0) ClearHoverPosition();
        else RefreshPinPosition();
        // -1 tells the view model nothing is hovered.
        PaneViewModel?.SetMetricHover(-1);
    }

    protected override void OnSelectionCommitted(int index)
        => PaneViewModel?.SetMetricSelected(index);

    // ---- Commands ------------------------------------------------------

    private void FitToContent()
    {
        if (Camera is null) return;
        var p = Layout.WorldPlotRect;
        // The layout's plot rectangle is copied into an Avalonia Rect for the camera.
        Camera.AnimateToBounds(new Avalonia.Rect(p.Left, p.Top, p.Width, p.Height), fillFraction: 0.85);
    }

}
