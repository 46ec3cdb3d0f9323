using Elvoro.AvaloniaUI.Analytics.Canvas.Composition.Messages;
using Elvoro.VisualCore.Charts;
using Elvoro.VisualCore.Color;
using Elvoro.VisualCore.Geometry;

namespace Elvoro.AvaloniaUI.Analytics.Canvas.Composition.Support;

/// <summary>
/// World geometry for a Bar chart. It has a categorical axis of evenly spaced slots, one per bar plus a blank slot
/// between series. It also has a nice-number value axis. Vertical bars grow up or down from zero, and horizontal bars
/// grow right or left from it. The computation is deterministic and host-independent, so every consumer sees the same
/// rectangles.
/// </summary>
internal static class BarChartGeometry
{
    /// <summary>
    /// Computes the plot, frame, bar and series-title geometry. Category label widths are measured by the caller.
    /// </summary>
    /// <param name="barWidthRatio">Bar width as a fraction of a vertical chart's slot width.</param>
    /// <param name="xAxisGroupRowCount">
    /// Count of nested x-axis grouping rows reserved below the marks when <paramref name="showCategoryLabels"/> is on.
    /// </param>
    /// <param name="showCategoryLabels">Gates the entire category tick band (labels and the nested grouping rows).</param>
    /// <param name="xStretch">Multiplies the categorical slot width of a vertical chart; 1 leaves it unchanged.</param>
    public static Layout Compute(
        IReadOnlyList<BarSeriesSpec> series,
        bool diverging,
        bool horizontal = false,
        bool reserveValueAxisFrame = true,
        double barWidthRatio = 0.6,
        IReadOnlyList<BarReferenceLineSpec>? referenceLines = null,
        BarCategoryLabelMetrics categoryLabelMetrics = default,
        int xAxisGroupRowCount = 0,
        bool showCategoryLabels = true,
        double xStretch = 1)
    {
        // xStretch must be strictly positive; zero would collapse every slot of a vertical chart
        // to no width.
        ArgumentOutOfRangeException.ThrowIfLessThanOrEqual(xStretch, 0, nameof(xStretch));
        ArgumentOutOfRangeException.ThrowIfNegative(xAxisGroupRowCount);

        // Flatten every series in source order (long form), inserting one empty-labelled blank slot between
        // series so each keeps its own contiguous cluster.
        var labels = new List<string>();
        // Holds bar values and then reference-line values, so the value axis also covers every
        // reference line.
        var values = new List<double>();
        var groups = new List<(string Title, int First, int Last)>();
        bool anySeriesTitled = false;
        for (int s = 0; s < series.Count; s++)
        {
            var current = series[s];
            // The blank slot before each later series keeps clusters apart; it gets a label but no
            // value, so it never shifts the domain.
            if (s > 0)
            {
                labels.Add(string.Empty);
            }

            int first = labels.Count;
            for (int i = 0; i < current.Bars.Count; i++)
            {
                labels.Add(current.Bars[i].Label);
                values.Add(current.Bars[i].Value);
            }

            // A series with no bars gets no title, because First..Last would be an empty or
            // inverted span.
            if (!string.IsNullOrEmpty(current.Title) && current.Bars.Count > 0)
            {
                anySeriesTitled = true;
                // Last is inclusive: a series starting at slot 4 with 3 bars spans slots 4 to 6.
                groups.Add((current.Title!, first, first + current.Bars.Count - 1));
            }
        }

        if (referenceLines != null)
        {
            for (int i = 0; i < referenceLines.Count; i++)
            {
                values.Add(referenceLines[i].Value);
            }
        }

        // Diverging charts centre the domain on zero so positive and negative bars get equal
        // reach.
        var domain = diverging ? ChartRangeFold.SymmetricAroundZero(values) : ChartRangeFold.ZeroToMax(values);
        var ticks = NiceNumberTicks.Compute(domain.Min, domain.Max, 5, false);
        // At least one slot, so an empty chart still has a categorical scale to divide by.
        int slotCount = Math.Max(1, labels.Count);

        // Horizontal swaps which pixel axis carries the value scale: values run along X, the categorical slots along Y.
        IAxisScale background;
        IAxisScale foreground;
        double frameLeft;
        double valueSpan;
        double frameRight;
        double frameTop;
        double frameBottom;
        if (horizontal)
        {
            background = new Elvoro.VisualCore.Charts.ContinuousScale(ticks.NiceMin, ticks.NiceMax);
            foreground = new Elvoro.VisualCore.Charts.CategoricalScale(slotCount);
            // Horizontal charts use a fixed 178-wide left gutter for category labels and a fixed
            // 200-wide value span.
            frameLeft = 178;
            valueSpan = 200;
            frameRight = frameLeft + valueSpan;
            frameTop = 14 + (anySeriesTitled ? 24 : 0);
            // Each category slot is 26 high, so 5 slots give a frame 130 high.
            frameBottom = frameTop + (slotCount * 26d);
        }
        else
        {
            background = new CategoricalScale(slotCount);
            foreground = new ContinuousScale(ticks.NiceMin, ticks.NiceMax);
            frameLeft = reserveValueAxisFrame ? 56 : 14;
            // Each vertical slot is 64 wide times xStretch; 5 slots at stretch 1 span 320.
            valueSpan = slotCount * 64d * xStretch;
            frameRight = frameLeft + valueSpan;
            frameTop = (reserveValueAxisFrame ? 20 : 14) + (anySeriesTitled ? 18 : 0);
            frameBottom = frameTop + 220;
        }

        double trailingPadding = horizontal ? 104d : reserveValueAxisFrame ? 16d : 14d;
        double plotLeft = horizontal ? 0d : frameLeft;
        // Rect takes left, top, right and bottom edges, not a width and height; the 78.2 below the
        // frame is the default tick-band reserve.
        Rect fullArea = new Rect(
            (int)Math.Floor(plotLeft),
            (int)Math.Floor(frameTop),
            (int)Math.Ceiling(frameRight + trailingPadding),
            (int)Math.Ceiling(frameBottom + 78.2));
        // The plot area of a horizontal chart is the full area, so it includes the label gutter
        // starting at x 0.
        Rect plotArea = horizontal
            ? fullArea
            : new Rect((int)Math.Floor(frameLeft), (int)Math.Floor(frameTop), (int)Math.Ceiling(frameRight), (int)Math.Ceiling(frameBottom));
        if (anySeriesTitled)
        {
            // Series titles sit above the frame; make room for them.
            double titlePadding = horizontal ? 24 : 18;
            // Only the top edge moves up; frameTop was already pushed down by the same title
            // padding.
            fullArea = new Rect(fullArea.Left, (int)Math.Floor(fullArea.Top - titlePadding), fullArea.Right, fullArea.Bottom);
        }

        bool angleCategoryLabels = false;
        if (!horizontal && labels.Count > 0)
        {
            // Uses the rounded plot width, not valueSpan, so slot width matches the pixels the
            // labels really get.
            double slotWidth = (double)plotArea.Width / labels.Count;
            angleCategoryLabels = showCategoryLabels && CategoryLabelLayoutMath.NeedsAngle(categoryLabelMetrics.MaximumWidth, slotWidth, 4d);
            // The tick band beneath the frame holds the category labels, then one line per nested x-axis grouping row.
            double labelDepth = !showCategoryLabels ? 0d : angleCategoryLabels
                ? CategoryLabelLayoutMath.RightAlignedLabelBandDepth(categoryLabelMetrics.MaximumWidth, 11d, 2d, -45d)
                : 13d;
            double tickBandDepth = 4d + labelDepth;
            if (xAxisGroupRowCount > 0)
            {
                // Nested grouping rows add a fixed 38.2 gap plus 28 per row beneath the labels.
                tickBandDepth += 38.2 + xAxisGroupRowCount * 28d;
            }
            double firstTickX = frameLeft + background.ToFraction(0) * valueSpan;
            double lastTickX = frameLeft + background.ToFraction(labels.Count - 1) * valueSpan;
            double leftHalfWidth, rightHalfWidth;
            // Without labels, the plot edges are passed through so the Min/Max below leave the
            // full area's sides unchanged.
            if (!showCategoryLabels)
            {
                leftHalfWidth = plotArea.Left;
                rightHalfWidth = plotArea.Right;
            }
            else if (angleCategoryLabels)
            {
                var first = CategoryLabelLayoutMath.RightAlignedHorizontalBounds(categoryLabelMetrics.FirstWidth, 11d, -45d);
                var last = CategoryLabelLayoutMath.RightAlignedHorizontalBounds(categoryLabelMetrics.LastWidth, 11d, -45d);
                // Angled labels hang left of their tick, so the first label's bounds decide how
                // far left the area must reach.
                leftHalfWidth = firstTickX + first.Left;
                rightHalfWidth = lastTickX + last.Right;
            }
            else
            {
                leftHalfWidth = firstTickX - categoryLabelMetrics.FirstWidth / 2;
                rightHalfWidth = lastTickX + categoryLabelMetrics.LastWidth / 2;
            }

            fullArea = new Rect(
                (int)Math.Floor(Math.Min(fullArea.Left, leftHalfWidth)),
                fullArea.Top,
                (int)Math.Ceiling(Math.Max(fullArea.Right, rightHalfWidth)),
                (int)Math.Ceiling(plotArea.Bottom + Math.Max(78.2, tickBandDepth)));
        }

        // Vertical bar width follows the nominal 64 slot width, not the stretched one, so xStretch
        // widens gaps rather than bars.
        double verticalBarHalf = horizontal ? 7d : 64d * barWidthRatio / 2;
        double zeroY = horizontal ? 0d : frameBottom - foreground.ToFraction(0) * (frameBottom - frameTop);

        double zeroX = horizontal ? frameLeft + background.ToFraction(0) * (frameRight - frameLeft) : 0d;
        var bars = new List<BarGeometry>();
        int slot = 0;
        for (int s = 0; s < series.Count; s++)
        {
            var current = series[s];
            if (s > 0)
            {
                // Skips the blank slot that the flattening pass inserted between series, keeping
                // slot indices aligned with labels.
                slot++;
            }

            for (int i = 0; i < current.Bars.Count; i++)
            {
                var spec = current.Bars[i];
                Rect rect;
                if (horizontal)
                {
                    double center = frameTop + foreground.ToFraction(slot) * (frameBottom - frameTop);
                    double valueTip = frameLeft + background.ToFraction(spec.Value) * (frameRight - frameLeft);
                    double left = Math.Min(zeroX, valueTip);
                    double right = Math.Max(zeroX, valueTip);
                    // A zero value still yields a bar one unit thick so it stays visible and
                    // hit-testable.
                    if (right - left < 1)
                    {
                        right = left + 1;
                    }
                    rect = new Rect((int)Math.Round(left), (int)Math.Round(center - verticalBarHalf), (int)Math.Round(right), (int)Math.Round(center + verticalBarHalf));
                }
                else
                {
                    double center = background.ToFraction(slot);
                    double slotLeft = frameLeft + center * valueSpan;
                    double valueTip = frameBottom - foreground.ToFraction(spec.Value) * (frameBottom - frameTop);
                    double top = Math.Min(zeroY, valueTip);
                    double bottom = Math.Max(zeroY, valueTip);
                    if (bottom - top < 1)
                    {
                        bottom = top + 1;
                    }
                    rect = new Rect((int)Math.Round(slotLeft - verticalBarHalf), (int)Math.Round(top), (int)Math.Round(slotLeft + verticalBarHalf), (int)Math.Round(bottom));
                }
                // The key is the series index and the bar index within it, not the flattened slot.
                bars.Add(new BarGeometry(new ChartDatumKey(s, i), rect, spec.Fill, spec.FillTo, spec.Label, spec.Detail, spec.NoData));
                slot++;
            }
        }

        var titles = new List<(string Title, double CenterX, double SpanWidth)>();
        for (int g = 0; g < groups.Count; g++)
        {
            var grouping = groups[g];
            double titleCenterX;
            double titleSpan;
            if (horizontal)
            {
                // Horizontal series titles span the whole value axis, since series stack
                // vertically.
                titleCenterX = frameLeft + valueSpan / 2;
                titleSpan = valueSpan;
            }
            else
            {
                double firstFraction = background.ToFraction(grouping.First);
                double lastFraction = background.ToFraction(grouping.Last);
                titleCenterX = frameLeft + ((firstFraction + lastFraction) / 2) * valueSpan;
                // Span counts only the series' own slots; with stretch 1, 3 bars give a span of
                // 192.
                titleSpan = (grouping.Last - grouping.First + 1) * 64d * xStretch;
            }

            titles.Add((grouping.Title, titleCenterX, titleSpan));
        }

        return new Layout(
            fullArea,
            plotArea,
            labels,
            domain,
            bars,
            titles,
            angleCategoryLabels,
            categoryLabelMetrics.MaximumWidth);
    }

    /// <summary>
    /// The number of nested x-axis grouping rows a caller reserves below the category tick band. This is one row for
    /// each distinct depth among the labelled spans. Null spans mean no reserve at all.
    /// </summary>
    public static int CountXAxisGroupRows(IReadOnlyList<LineXAxisSpanSpec>? groups) =>
        groups is null ? 0 : groups.Where(group => !string.IsNullOrWhiteSpace(group.Label)).Select(group => group.Depth).Distinct().Count();

    public readonly record struct BarGeometry(
        ChartDatumKey Key,
        Rect WorldRect,
        RgbaColor Fill,
        RgbaColor? FillTo,
        string Label,
        string Detail,
        bool NoData = false);

    /// <summary>
    /// The computed world geometry of one bar chart.
    /// </summary>
    public readonly record struct Layout(
        Rect WorldPlotRect,
        Rect AxisFrameRect,
        IReadOnlyList<string> CategoryLabels,
        ChartRangeFold.AxisDomain Domain,
        IReadOnlyList<BarGeometry> Bars,
        IReadOnlyList<(string Title, double CenterX, double SpanWidth)> Titles,
        bool AngleCategoryLabels,
        double MaximumCategoryLabelWidth);
}
