/*
 * Turns ranked frequency rows into a single-series horizontal bar batch and its precomputed
 * layout. Each row's beat or scene count is scaled against the largest count, colored from its hex
 * string or the palette's tag fallback, and given a count suffix. Category labels are measured
 * once, and the same measurements and settings feed both the batch message and the geometry
 * computation.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Elvoro.AvaloniaUI.Analytics.Canvas.Composition.Messages;
using Elvoro.VisualCore.Analytics.Frequency;
using Elvoro.VisualCore.Color;

namespace Elvoro.AvaloniaUI.Analytics.Canvas.Composition.Support;

internal sealed record AnalyticsBarBatchBuild(
    BarBatchMsg Batch,
    BarChartGeometry.Layout Layout);

internal static class FrequencyBarBatchBuilder
{
    internal static AnalyticsBarBatchBuild Build(
        IReadOnlyList<FrequencyBarRow> rankedFrequencies,
        bool useBeatCount,
        ChartPaletteMsg palette,
        string fontFamily)
    {
        ArgumentNullException.ThrowIfNull(rankedFrequencies);
        ArgumentNullException.ThrowIfNull(palette);
        ArgumentNullException.ThrowIfNull(fontFamily);
        // The zero default covers an empty list, where Max would throw.
        var maximumCount = rankedFrequencies.Count > 0
            ? rankedFrequencies.Max(frequency => useBeatCount ? frequency.BeatCount : frequency.SceneCount)
            : 0;
        var data = rankedFrequencies.Select(frequency =>
        {
            var count = useBeatCount ? frequency.BeatCount : frequency.SceneCount;
            // Counts 3 and 12 give a maximum of 12, so the bars are 0.25 and 1.0; if every count
            // is zero the maximum stays 0 and each bar is 0 instead of dividing by zero.
            var normalized = maximumCount > 0 ? (double)count / maximumCount : 0;
            var suffix = useBeatCount ? $"{count} beats" : $"{count} scenes";
            return new BarDatumSpec(
                frequency.Name,
                normalized,
                RgbaColor.ParseOr(frequency.ColorHex, palette.TagFallback),
                suffix,
                null,
                false);
        }).ToArray();

        IReadOnlyList<BarSeriesSpec> series = [new BarSeriesSpec(null, data)];
        var measuredLabels = BarCategoryLabelMetrics.Measure(series, fontFamily);
        var batch = new BarBatchMsg(
            series,
            Diverging: false,
            Horizontal: true,
            ReferenceLines: null,
            ShowValueAxisLine: false,
            ShowValueLabels: false,
            BarWidthRatio: 0.6,
            XAxisGroups: null,
            VerticalMarkers: null,
            CategoryLabelMetrics: measuredLabels,
            XAxisGroupRowCount: 0,
            ShowCategoryLabels: true,
            XStretch: 1.0);
        // The layout repeats the batch's orientation, bar width ratio, label metrics, group row
        // count and stretch, so a change to one call has to be mirrored in the other or the layout
        // and the drawn bars disagree.
        var layout = BarChartGeometry.Compute(
            series,
            diverging: false,
            horizontal: true,
            reserveValueAxisFrame: true,
            barWidthRatio: 0.6,
            referenceLines: null,
            categoryLabelMetrics: measuredLabels,
            xAxisGroupRowCount: 0,
            showCategoryLabels: true,
            xStretch: 1.0);
        return new AnalyticsBarBatchBuild(batch, layout);
    }
}
