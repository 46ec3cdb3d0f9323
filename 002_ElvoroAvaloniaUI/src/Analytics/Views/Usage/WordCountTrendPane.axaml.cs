/*
 * Draws a word-count trend as one area series on a canvas by overriding hooks of the generic usage
 * trend chart pane. The constructor loads the markup and passes its RootCanvas to
 * ComposeChartLayers. When the view model raises a change for WordCountTrend, ShouldRebuild
 * returns true. BuildBatch then maps each point to a datum, stores the computed geometry in
 * Layout, sends a LineBatchMsg to ContentVisual and finally calls FrameTrend.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using Avalonia.Controls;
using Elvoro.AvaloniaUI.Analytics.Canvas;
using Elvoro.AvaloniaUI.Analytics.Canvas.Composition.Messages;
using Elvoro.AvaloniaUI.Analytics.Canvas.Composition.Support;
using Elvoro.AvaloniaUI.Analytics.Controls.Framework;
using Elvoro.AvaloniaUI.Analytics.ViewModels.Usage;
using Elvoro.AvaloniaUI.Shared.Media;

namespace Elvoro.AvaloniaUI.Analytics.Views.Usage;

/// <summary>
/// Canvas word-count-trend pane — thin subclass of the generic
/// <see cref="UsageTrendChartPaneControl{TViewModel}"/>. A single flat word-count
/// scalar, so one zero-based area series.
/// </summary>
public partial class WordCountTrendPane : UsageTrendChartPaneControl<WordCountTrendPaneViewModel>
{
    public WordCountTrendPane()
    {
        InitializeComponent();
        // The null-forgiving operator relies on the markup defining a Canvas named RootCanvas.
        var canvas = this.FindControl<Avalonia.Controls.Canvas>("RootCanvas")!;
        ComposeChartLayers(canvas);
    }

    /// <summary>
    /// Any other property name, including a null one, compares false, so only WordCountTrend
    /// changes qualify.
    /// </summary>
    protected override bool ShouldRebuild(PropertyChangedEventArgs e) =>
        e.PropertyName == nameof(WordCountTrendPaneViewModel.WordCountTrend);

    /// <summary>
    /// Floors the ratio at 0.32, so 0.1 becomes 0.32 while 0.5 is kept.
    /// </summary>
    protected override double ResolveXStretch(double ratio) => Math.Max(ratio, .32);

    protected override string BuildGuideLabel(WordCountTrendPaneViewModel viewModel, int index)
    {
        // The index must be within WordCountTrend, or the list indexer throws.
        var entry = viewModel.WordCountTrend[index];
        return entry.Date.ToString("D", CultureInfo.CurrentCulture)
            + "\n" + entry.WordCount.ToString("N0", CultureInfo.CurrentCulture) + " words";
    }

    protected override void BuildBatch(WordCountTrendPaneViewModel vm)
    {
        var trend = vm.WordCountTrend;

        // One datum per trend point, in order; an empty trend yields an empty array.
        var data = new LineDatumSpec[trend.Count];
        for (var i = 0; i < trend.Count; i++)
        {
            data[i] = new LineDatumSpec(trend[i].WordCount, null, null, null, true, 0d);
        }

        var accent = AnalyticsPalette.SeriesPrimary();
        var series = new List<LineSeriesSpec>
        {
            new(data,
                RgbaColorAdapter.ToRgbaColor(accent.WithAlpha(220)),
                RgbaColorAdapter.ToRgbaColor(accent.WithAlpha(130)),
                null, false, true, true, 0d, true),
        };

        var dateLabels = BuildDateLabels(trend.Count, i => trend[i].Date);
        // The same stretch value feeds both the geometry and the message, so the two stay in step.
        var stretch = FitXStretch(trend.Count);
        Layout = LineAreaChartGeometry.Compute(
            series, LineYDomain.ZeroToMax, markerRadius: 0.0, verticalMarkers: null,
            extraYRangeValues: null, xStretch: stretch, peakToTop: true, integerValueUnits: false);

        ContentVisual.Send(new LineBatchMsg(
            series,
            LineMark.Area,
            LineYDomain.ZeroToMax,
            LineAnnotation.HoverTitle,
            1.5,
            0d,
            false,
            null,
            null,
            null,
            null,
            stretch,
            null,
            dateLabels,
            false,
            false,
            SummaryLabel(trend),
            true,
            false,
            null,
            null,
            false,
            true));

        FrameTrend();
    }

    private static string SummaryLabel(IReadOnlyList<WordCountTrendPoint> trend)
    {
        // Starting at zero makes an empty trend give "0 words"; counts of 120, 4500 and 300 give
        // "4,500" under an en-US culture.
        var rangeMax = 0;
        for (var i = 0; i < trend.Count; i++)
        {
            rangeMax = Math.Max(rangeMax, trend[i].WordCount);
        }

        return rangeMax.ToString("N0", CultureInfo.CurrentCulture) + " words";
    }

}
