using Elvoro.AvaloniaUI.Analytics.Canvas.Composition.Messages;
using Elvoro.VisualCore.Color;
using Elvoro.VisualCore.Geometry;

namespace Elvoro.AvaloniaUI.Analytics.Canvas.Composition.Support;

/// <summary>
/// Input and geometry pair for retained or test-aligned <see cref="LineBatchMsg"/> production.
/// </summary>
/// <param name="Batch">Composed line batch.</param>
/// <param name="Layout">Computed layout for the provided points and chart domain inputs.</param>
internal sealed record AnalyticsLineBatchBuild(
    LineBatchMsg Batch,
    LineAreaChartGeometry.Layout Layout);

/// <summary>
/// Authors Analytics arc <see cref="LineBatchMsg"/> via the shared line carrier and geometry path.
/// </summary>
internal static class ArcLineBatchBuilder
{
    private const double NominalArcDotEdgeWorldPx = 6d;

    /// <summary>
    /// Builds one composed line batch and its computed geometry.
    /// </summary>
    /// <param name="points">Primary series points.</param>
    /// <param name="overlayPoints">Optional overlay series points.</param>
    /// <param name="palette">Resolved chart palette.</param>
    /// <param name="verticalMarkers">X-axis vertical markers.</param>
    /// <param name="extraYRangeValues">Additional Y values folded into symmetric domain range.</param>
    /// <param name="overlayLabel">Overlay swatch label.</param>
    /// <param name="xStretch">Horizontal stretch factor for X mapping.</param>
    /// <param name="xAxisGroups">Group envelope spans below the X-axis baseline.</param>
    /// <returns>Batch and matching geometry.</returns>
    internal static AnalyticsLineBatchBuild Build(
        IReadOnlyList<LineDatumSpec> points,
        IReadOnlyList<LineDatumSpec>? overlayPoints,
        ChartPaletteMsg palette,
        IReadOnlyList<LineVerticalMarker> verticalMarkers,
        IReadOnlyList<double> extraYRangeValues,
        string? overlayLabel,
        double xStretch,
        IReadOnlyList<LineXAxisSpanSpec> xAxisGroups)
    {
        ArgumentNullException.ThrowIfNull(points);
        ArgumentNullException.ThrowIfNull(palette);

        var series = new List<LineSeriesSpec>
        {
            new(
                points,
                Alpha(palette.SeriesPrimary, 220),
                null,
                null,
                false,
                true,
                true,
                0d,
                true),
        };
        // A null or empty overlay list adds no second series.
        if (overlayPoints is { Count: > 0 })
        {
            series.Add(new LineSeriesSpec(
                overlayPoints,
                palette.Neutral,
                null,
                null,
                true,
                true,
                true,
                0d,
                true));
        }

        LineAreaChartGeometry.Layout layout = LineAreaChartGeometry.Compute(
            series,
            LineYDomain.SymmetricWithZeroLine,
            9.5,
            verticalMarkers,
            extraYRangeValues,
            xStretch,
            false,
            false);
        // Callouts use only the primary series geometry, which is always at index 0; overlay
        // points never get callouts.
        IReadOnlyList<LineCalloutChipSpec> callouts = BuildCallouts(points, layout.Series[0].Points);

        var batch = new LineBatchMsg(
            series,
            LineMark.Arc,
            LineYDomain.SymmetricWithZeroLine,
            LineAnnotation.HoverTitle,
            ChartSpacing.ArcLineThicknessWorldPx,
            ChartSpacing.ArcMarkerRadiusWorldPx,
            true,
            verticalMarkers,
            callouts,
            extraYRangeValues,
            overlayLabel,
            xStretch,
            xAxisGroups,
            null,
            true,
            true,
            null,
            false,
            false,
            null,
            null,
            false,
            true);
        return new AnalyticsLineBatchBuild(batch, layout);
    }

    /// <summary>
    /// Builds one callout chip for each labelled primary point.
    /// </summary>
    private static IReadOnlyList<LineCalloutChipSpec> BuildCallouts(
        IReadOnlyList<LineDatumSpec> points,
        IReadOnlyList<LineAreaChartGeometry.PointGeometry> geometry)
    {
        var callouts = new List<LineCalloutChipSpec>();
        var upperPlaced = new List<RectD>();
        var lowerPlaced = new List<RectD>();
        const double verticalGap = 28d;
        // Stops at the shorter of the two lists, so extra points without geometry get no callout.
        for (int i = 0; i < points.Count && i < geometry.Count; i++)
        {
            var label = points[i].Label;
            // Points with a null or empty label get no callout. Their index still counts toward
            // the above/below alternation.
            if (string.IsNullOrEmpty(label))
            {
                continue;
            }

            (double boxW, double boxH) = CalloutBoxGeometry.EstimateSize(11.5, label.Length);
            LineAreaChartGeometry.PointGeometry point = geometry[i];
            double left = point.WorldX - boxW / 2d;
            // Even-indexed labelled points get a callout above the point and odd-indexed ones
            // below, so neighbours alternate sides. Upper and lower chips are decluttered only
            // against chips on their own side.
            bool placeAbove = i % 2 == 0;
            List<RectD> placed = placeAbove ? upperPlaced : lowerPlaced;
            double top = placeAbove ? point.WorldY - verticalGap - boxH : point.WorldY + verticalGap;
            // Starting 28 px away from the point, the box is pushed further from it until it
            // clears the chips already on that side by 20 px. Boxes above the point move upward.
            // At most 200 passes are tried.
            top = RectDeclutter.StackOutward(
                new RectD(left, top, boxW, boxH),
                placed,
                gap: 20d,
                above: placeAbove,
                maxPasses: ChartSpacing.LineCalloutMaxDeclutterPasses);
            // Records the final box so that later chips on the same side stack away from it.
            placed.Add(new RectD(left, top, boxW, boxH));
            Rect layoutRect = CalloutBoxGeometry.ToRect(left, top, boxW, boxH);
            // The leader line meets the box edge facing the point: the bottom edge for boxes
            // above, the top edge for boxes below.
            double attachY = placeAbove ? top + boxH : top;
            // The leader starts 6 px off the point centre, toward the box, so it does not draw
            // over the dot.
            double leaderY = placeAbove ? point.WorldY - NominalArcDotEdgeWorldPx : point.WorldY + NominalArcDotEdgeWorldPx;
            callouts.Add(new LineCalloutChipSpec(
                i,
                label,
                layoutRect,
                point.WorldX,
                leaderY,
                point.WorldX,
                attachY));
        }

        return callouts;
    }

    private static RgbaColor Alpha(RgbaColor color, byte alpha)
        => RgbaColor.FromArgb(alpha, color.R, color.G, color.B);
}
