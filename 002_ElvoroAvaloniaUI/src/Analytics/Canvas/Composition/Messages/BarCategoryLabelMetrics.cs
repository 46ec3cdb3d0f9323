/*
 * Measures how wide bar chart category labels are, using an 11-point font from a static cache
 * shared by every call, and returns the widest label along with the widths of the first and last
 * labels.
 */
using System;
using System.Collections.Generic;
using Elvoro.Rendering.Canvas.Composition.Support;
using SkiaSharp;

namespace Elvoro.AvaloniaUI.Analytics.Canvas.Composition.Messages;

/// <summary>
/// Width data for category labels in a bar chart.
/// </summary>
public readonly record struct BarCategoryLabelMetrics(double MaximumWidth, double FirstWidth, double LastWidth) {
    internal static BarCategoryLabelMetrics Measure(IReadOnlyList<BarSeriesSpec> series, string fontFamily) {
        ArgumentNullException.ThrowIfNull(series);
        var font = FontCache.GetFont(fontFamily, 11f, false);
        var maximum = 0d;
        var first = 0d;
        var last = 0d;
        var hasLabel = false;

        for (var s = 0; s < series.Count; s++) {
            var points = series[s].Bars;
            for (var i = 0; i < points.Count; i++) {
                // A null label is measured as the empty string.
                var width = (double)font.MeasureText(points[i].Label ?? string.Empty);
                maximum = Math.Max(maximum, width);
                // Only the first bar of the earliest series with bars sets the first width.
                if (!hasLabel) {
                    first = width;
                    hasLabel = true;
                }

                // Overwritten on every bar, so it ends as the final bar of the final series.
                last = width;
            }
        }

        // If there are no bars, all three widths stay zero.
        return new BarCategoryLabelMetrics(maximum, first, last);
    }

    /// <summary>
    /// Skia font cache used during metrics measurement.
    /// </summary>
    private static readonly SkiaFontCache FontCache = new(128);
}
