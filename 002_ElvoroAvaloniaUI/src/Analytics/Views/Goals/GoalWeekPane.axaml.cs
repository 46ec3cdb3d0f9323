/*
 * Draws a week of daily goal values as a vertical bar chart. When WeekDays changes, BuildBatch
 * turns each day into one bar, adds a goal reference line when the goal is positive, computes the
 * layout locally and sends the same specs to the content visual as one batch message. It then
 * schedules FitToContent, which reads that stored layout to frame the plot with the camera.
 */
using System.Collections.Generic;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Elvoro.AvaloniaUI.Analytics.ViewModels.Goals;
using Elvoro.AvaloniaUI.Analytics.Canvas;
using Elvoro.AvaloniaUI.Analytics.Canvas.Composition.Charts;
using Elvoro.AvaloniaUI.Analytics.Canvas.Composition.Messages;
using Elvoro.AvaloniaUI.Analytics.Canvas.Composition.Support;
using Elvoro.AvaloniaUI.Analytics.Controls.Framework;
using Elvoro.AvaloniaUI.Shared.Media;
using Elvoro.VisualCore.Geometry;

namespace Elvoro.AvaloniaUI.Analytics.Views.Goals;

// Chart pane showing a week of daily values against a goal.
public partial class GoalWeekPane : ChartPaneControl<GoalWeekPaneViewModel>
{
    /// <summary>
    /// Set by BuildBatch and read by FitToContent, so a fit must not run before the first build.
    /// </summary>
    private BarChartGeometry.Layout? _layout;

    public GoalWeekPane() : base(() => new BarChart(), interactive: false)
    {
        InitializeComponent();
        ComposeChartLayers(RootCanvas);
    }

    protected override bool ShouldRebuild(System.ComponentModel.PropertyChangedEventArgs e) =>
        e.PropertyName is nameof(GoalWeekPaneViewModel.WeekDays);

    protected override void BuildBatch(GoalWeekPaneViewModel vm)
    {
        IReadOnlyList<GoalDayCellVm> days = vm.WeekDays;
        int goal = vm.Goal;

        var datums = new BarDatumSpec[days.Count];
        for (int k = 0; k < days.Count; k++)
        {
            GoalDayCellVm day = days[k];
            // "ddd" yields the abbreviated weekday name in the current culture, used as the bar's
            // category label.
            string? shortLabel = day.Date.ToString("ddd", System.Globalization.CultureInfo.CurrentCulture);
            // Empty days chart at zero height and are flagged NoData, so they draw as muted
            // blocks rather than disappearing.
            double val = day.HasData ? day.Value : 0d;
            Avalonia.Media.Color fill = ResolveFill(day, goal);
            string tip = day.HasData
                ? $"{day.Value:N0} {vm.ValueSuffix}"
                : "No data";
            datums[k] = new BarDatumSpec(shortLabel, val, fill.ToRgbaColor(), tip, null, NoData: !day.HasData);
        }

        var seriesSpecs = new List<BarSeriesSpec> { new BarSeriesSpec(null, datums) };
        // A goal of zero or less draws no reference line, and null is passed instead of an empty
        // array.
        var refLines = goal > 0
            ? new[] { new BarReferenceLineSpec(goal, AnalyticsPalette.ZeroLineColor().WithAlpha(130).ToRgbaColor(), 1.5) }
            : null;

        // The same label metrics feed both the local geometry and the message, so the layout's
        // plot rectangle is computed from the labels that are drawn.
        BarCategoryLabelMetrics labelMetrics = BarCategoryLabelMetrics.Measure(seriesSpecs, CanvasFontFamily);

        _layout = BarChartGeometry.Compute(
            seriesSpecs, diverging: false, horizontal: false, reserveValueAxisFrame: false,
            barWidthRatio: 0.72, referenceLines: refLines,
            categoryLabelMetrics: labelMetrics, xAxisGroupRowCount: 0, showCategoryLabels: true);

        ContentVisual.Send(new BarBatchMsg(
            seriesSpecs, Diverging: false, Horizontal: false, ReferenceLines: refLines,
            ShowValueAxisLine: false, ShowValueLabels: true, BarWidthRatio: 0.72,
            CategoryLabelMetrics: labelMetrics, XAxisGroupRowCount: 0));
        RequestDeferredFit(FitToContent);
    }

    // Color a weekday's bar/block: goal-met and goal-missed colors for real days, muted for empty.
    private static Avalonia.Media.Color ResolveFill(GoalDayCellVm day, int goal)
    {
        if (!day.HasData)
        {
            return AnalyticsPalette.LabelColor().WithAlpha(90);
        }
        // With no positive goal, Met is ignored and every day with data gets the same dimmed
        // primary color; for example, with a goal of 8000, a met day gets full primary and a
        // missed day faint label color.
        if (goal <= 0)
        {
            return AnalyticsPalette.SeriesPrimary().WithAlpha(110);
        }
        return day.Met
            ? AnalyticsPalette.SeriesPrimary()
            : AnalyticsPalette.LabelColor().WithAlpha(60);
    }

    private void FitToContent()
    {
        Elvoro.AvaloniaUI.Canvas.Camera? cam = Camera;
        // A viewport with no width or height has nothing to frame, so the fit is skipped.
        if (cam is null || cam.ViewportSize.Width <= 0 || cam.ViewportSize.Height <= 0)
        {
            return;
        }
        Rect b = _layout!.Value.WorldPlotRect;
        if (b.Width <= 0 || b.Height <= 0)
        {
            return;
        }
        cam.AnimateToBounds(new Avalonia.Rect(b.Left, b.Top, b.Width, b.Height), 0.98);
    }
}
