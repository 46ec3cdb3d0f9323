/*
 * Draws scene counts by status over time as a stacked area chart. The constructor wires the XAML
 * canvas into the base class's chart layers. On a StatusTrend change, BuildBatch turns each point
 * into four cumulative series, stores the computed layout and sends one batch message to the
 * content visual. BuildGuideLabel formats the per-day hover text, and SummaryLabel reports the
 * largest daily total.
 */
using System.ComponentModel;
using System.Globalization;
using Avalonia.Controls;
using Elvoro.AvaloniaUI.Analytics.Canvas;
using Elvoro.AvaloniaUI.Analytics.Canvas.Composition.Messages;
using Elvoro.AvaloniaUI.Analytics.Canvas.Composition.Support;
using Elvoro.AvaloniaUI.Analytics.Controls.Framework;
using Elvoro.AvaloniaUI.Analytics.ViewModels.Usage;
using Elvoro.AvaloniaUI.Shared.Media;

namespace Elvoro.AvaloniaUI.Analytics.Views.Usage;

/// <summary>
/// Status stacked-area chart pane.
/// </summary>
public partial class StatusStackedAreaPane
    : UsageTrendChartPaneControl<StatusStackedAreaPaneViewModel>
{
    public StatusStackedAreaPane()
    {
        InitializeComponent();

        // The null-forgiving operator assumes the XAML defines a Canvas named RootCanvas; without
        // it the pane fails while composing its layers.
        var rootCanvas = this.FindControl<Avalonia.Controls.Canvas>("RootCanvas")!;

        ComposeChartLayers(rootCanvas);
    }

    /// <summary>
    /// Only a StatusTrend change triggers a rebuild; other view-model property changes leave the
    /// chart as drawn.
    /// </summary>
    protected override bool ShouldRebuild(PropertyChangedEventArgs e)
        => e.PropertyName == nameof(StatusStackedAreaPaneViewModel.StatusTrend);

    /// <summary>
    /// Keeps the horizontal stretch between 0.32 and 1.0; for example, a ratio of 0.1 becomes 0.32
    /// and 1.4 becomes 1.0.
    /// </summary>
    protected override double ResolveXStretch(double ratio) => Math.Clamp(ratio, 0.32, 1.0);

    protected override string BuildGuideLabel(StatusStackedAreaPaneViewModel viewModel, int index)
    {
        StatusTrendPoint point = viewModel.StatusTrend[index];
        return $"{point.Date.ToString("D", CultureInfo.CurrentCulture)}\n" +
               $"Outline {point.Outline.ToString("N0", CultureInfo.CurrentCulture)}  ·  " +
               $"Draft {point.Draft.ToString("N0", CultureInfo.CurrentCulture)}\n" +
               $"Revised {point.Revised.ToString("N0", CultureInfo.CurrentCulture)}  ·  " +
               $"Done {point.Done.ToString("N0", CultureInfo.CurrentCulture)}";
    }

    protected override void BuildBatch(StatusStackedAreaPaneViewModel vm)
    {
        var trend = vm.StatusTrend;
        int count = trend.Count;
        var doneSeries = new LineDatumSpec[count];
        var revisedSeries = new LineDatumSpec[count];
        var draftSeries = new LineDatumSpec[count];
        var outlineSeries = new LineDatumSpec[count];
        // Each series is cumulative, so each band sits on the ones below; Done 4, Revised 3 and
        // Draft 2 give heights of 4, 7 and 9, and the top series uses Total.
        for (int i = 0; i < count; i++)
        {
            StatusTrendPoint point = trend[i];
            doneSeries[i] = new LineDatumSpec(point.Done);
            revisedSeries[i] = new LineDatumSpec(point.Done + point.Revised);
            draftSeries[i] = new LineDatumSpec(point.Done + point.Revised + point.Draft);
            outlineSeries[i] = new LineDatumSpec(point.Total);
        }

        var brush3 = AnalyticsPalette.Status4();
        var brush2 = AnalyticsPalette.Status3();
        var brush1 = AnalyticsPalette.Status2();
        var brush0 = AnalyticsPalette.Status1();
        // Series go from bottom band to top, each with a line color and a fill of the same brush
        // at alpha 210.
        var series = new List<LineSeriesSpec>
        {
            new(doneSeries, brush3.ToRgbaColor(), brush3.WithAlpha(210).ToRgbaColor()),
            new(revisedSeries, brush2.ToRgbaColor(), brush2.WithAlpha(210).ToRgbaColor()),
            new(draftSeries, brush1.ToRgbaColor(), brush1.WithAlpha(210).ToRgbaColor()),
            new(outlineSeries, brush0.ToRgbaColor(), brush0.WithAlpha(210).ToRgbaColor())
        };

        var xAxisLabels = BuildDateLabels(trend.Count, i => trend[i].Date);

        double stretch = FitXStretch(trend.Count);
        // One stretch value feeds both the stored Layout and the batch message, so both use the
        // same horizontal scale.
        Layout = LineAreaChartGeometry.Compute(series, LineYDomain.ZeroToMax, 0, null, null, xStretch: stretch);
        ContentVisual.Send(new LineBatchMsg(
            series, LineMark.StackedArea, LineYDomain.ZeroToMax, LineAnnotation.HoverTitle,
            LineThickness: 1.5, MarkerRadius: 0, MarkerStroke: false,
            XAxisLabels: xAxisLabels,
            ShowGridLines: false, ShowValueAxis: false,
            SummaryLabel: SummaryLabel(trend),
            PeakToTop: true, PrimarySeriesAboveMarkers: false,
            XStretch: stretch, ShowXAxisLabels: true));
        FrameTrend();
    }

    private static string SummaryLabel(IReadOnlyList<StatusTrendPoint> trend)
    {
        // Starting at zero means an empty trend gives "0 scenes".
        int max = 0;
        for (int i = 0; i < trend.Count; i++)
        {
            max = Math.Max(max, trend[i].Total);
        }

        return max.ToString("N0", CultureInfo.CurrentCulture) + " scenes";
    }
}
