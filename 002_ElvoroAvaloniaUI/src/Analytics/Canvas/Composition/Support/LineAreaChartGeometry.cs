using Elvoro.AvaloniaUI.Analytics.Canvas.Composition.Messages;
using Elvoro.VisualCore.Charts;
using Elvoro.VisualCore.Color;
using Elvoro.VisualCore.Geometry;

namespace Elvoro.AvaloniaUI.Analytics.Canvas.Composition.Support;

/// <summary>
/// Chart-specific layout math: gap-fold the Y range to the data, run the nice-number family over the
/// folded range, project world points. Dashed series are spaced by their own point count; the other
/// series share the X scale of the widest non-dashed series. An absent sample is kept with
/// <see cref="PointGeometry.HasValue"/> false so the polyline can break there, and the caller's
/// <see cref="LineSeriesSpec.ShowGapMarkers"/> flag is carried through.
///
/// The output is <b>world</b> geometry — the plot rect, point coordinates, vertical markers and the
/// nice Y bounds — with no screen pass.
/// </summary>
internal static partial class LineAreaChartGeometry
{
    /// <summary>
    /// Unused in the lines above; HighestRenderedWorldYAtX lives in the other part of this partial
    /// class.
    /// </summary>
    private const double WorldCoordinateTolerance = 1e-6;

    /// <summary>
    /// Computes the gap-folded world geometry and nice ticks. <paramref name="extraYRangeValues"/> is
    /// extra data folded into the Y range but not drawn — the recon area-stroke heights the plot must
    /// still fit — and <paramref name="xStretch"/> is the flat-recon wide-cell trick.
    ///
    /// <paramref name="peakToTop"/> (zero domains only) makes the top of the Y scale the folded data
    /// max itself rather than the nice ceiling, so the Y scale fits the actual peak.
    ///
    /// <paramref name="integerValueUnits"/> gives the nice family whole-number steps.
    /// </summary>
    public static Layout Compute(
        IReadOnlyList<LineSeriesSpec> series,
        LineYDomain yDomain,
        double markerRadius,
        IReadOnlyList<LineVerticalMarker>? verticalMarkers,
        IReadOnlyList<double>? extraYRangeValues,
        double xStretch = 1.0,
        bool peakToTop = false,
        bool integerValueUnits = false)
    {
        int pointCount = 0;
        for (int i = 0; i < series.Count; i++)
        {
            // Dashed series are left out so that a longer dashed projection cannot widen the
            // shared X scale.
            if (!series[i].Dashed)
            {
                pointCount = Math.Max(pointCount, series[i].Points.Count);
            }
        }

        var values = new List<double>();
        for (int i = 0; i < series.Count; i++)
        {
            var points = series[i].Points;
            for (int j = 0; j < points.Count; j++)
            {
                // Null, NaN and infinite samples stay out of the range fold, so one bad sample
                // cannot blow up the Y scale.
                if (points[j].Value is double value && IsFinite(value))
                {
                    values.Add(value);
                }
            }
        }

        if (extraYRangeValues is not null)
        {
            for (int i = 0; i < extraYRangeValues.Count; i++)
            {
                if (IsFinite(extraYRangeValues[i]))
                {
                    values.Add(extraYRangeValues[i]);
                }
            }
        }

        var domain = yDomain == LineYDomain.ZeroToMax
            ? ChartRangeFold.ZeroToMax(values)
            : ChartRangeFold.SymmetricAroundZero(values);
        var ticks = NiceNumberTicks.Compute(domain.Min, domain.Max, 5, integerValueUnits);
        // Symmetric domains ignore peakToTop, because they are centred on zero and have no single
        // peak.
        bool peak = peakToTop && yDomain == LineYDomain.ZeroToMax;
        // With the peak flag the raw folded bounds replace the nice bounds. The axis then tops out
        // exactly at the data max, and tick values need not line up with the ends.
        double niceMin = peak ? domain.Min : ticks.NiceMin;
        double niceMax = peak ? domain.Max : ticks.NiceMax;
        var yScale = new ContinuousScale(niceMin, niceMax);
        // The X domain is the index range of the widest non-dashed series. With zero or one point
        // it collapses to [0, 0], and ToFraction then decides where those points land.
        var xScale = new ContinuousScale(0, Math.Max(0, pointCount - 1));

        double leftOverflow;
        double rightOverflow;
        double plotTop;
        if (yDomain == LineYDomain.ZeroToMax)
        {
            // The side padding is the marker radius plus 4, so markers on the first and last
            // points are not clipped by the rect.
            leftOverflow = markerRadius + 4;
            rightOverflow = leftOverflow;
            // When any marker exists, 60 units of headroom are reserved above the plot for its
            // label instead of the 20 used otherwise. Math.Max keeps whichever of the two is
            // larger.
            plotTop = verticalMarkers is { Count: > 0 } ? Math.Max(20, 60) : 20;
        }
        else
        {
            leftOverflow = 12;
            rightOverflow = 12;
            plotTop = verticalMarkers is { Count: > 0 } ? Math.Max(34, 60) : 34;
        }

        double plotHeight = 240;
        double plotBottom = plotTop + plotHeight;
        // Each point step is 22 world units times the stretch, and the stretch is floored at 0.1.
        // With 11 points and xStretch 1 the width is 10 * 22 = 220; a single point or an empty
        // chart still gets one step, so the width is never zero.
        double plotWidth = Math.Max(1, pointCount - 1) * 22 * Math.Max(0.1, xStretch);
        double plotLeft = leftOverflow;

        double ValueToWorldY(double value)
        {
            if (yDomain == LineYDomain.ZeroToMax)
            {
                return plotBottom - yScale.ToFraction(value) * (plotBottom - plotTop);
            }

            // Signed values map through the larger absolute nice bound so that zero always sits at
            // the vertical centre of the plot.
            return SignedValueToWorldY(value, plotTop, plotBottom, niceMin, niceMax);
        }

        double IndexToWorldX(double index) => plotLeft + xScale.ToFraction(index) * plotWidth;

        double rightEdge = plotLeft + plotWidth;
        var worldPlotRect = new Rect(
            0,
            0,
            (int)Math.Ceiling(rightEdge + rightOverflow),
            (int)Math.Ceiling(plotBottom + 78.2));

        var seriesGeometry = new List<SeriesGeometry>(series.Count);
        for (int si = 0; si < series.Count; si++)
        {
            var spec = series[si];
            var scale = spec.Dashed
                ? new ContinuousScale(0, Math.Max(0, spec.Points.Count - 1))
                : xScale;
            var geometry = new PointGeometry[spec.Points.Count];
            for (int pi = 0; pi < spec.Points.Count; pi++)
            {
                var datum = spec.Points[pi];
                // Offsets are in point steps, so an XOffset of 0.5 moves the point 11 world units
                // at any stretch. Dashed series are spread over the full plot width by their own
                // point count, so their points need not line up with the shared x ticks.
                double worldX = plotLeft + scale.ToFraction(pi) * plotWidth + (spec.XOffset + datum.XOffset) * 22;
                bool hasValue = datum.Value is double v && IsFinite(v);
                geometry[pi] = new PointGeometry(
                    new ChartDatumKey(si, pi),
                    worldX,
                    ValueToWorldY(hasValue ? datum.Value!.Value : 0),
                    hasValue,
                    datum.Label,
                    datum.DetailLabel,
                    datum.MarkerColor,
                    datum.ShowMarker);
            }

            seriesGeometry.Add(new SeriesGeometry(
                geometry,
                spec.StrokeColor,
                spec.FillColor,
                spec.FillToColor,
                spec.Dashed,
                spec.ShowLine,
                spec.ShowMarkers,
                spec.ShowGapMarkers));
        }

        var markers = new List<MarkerGeometry>();
        if (verticalMarkers is not null)
        {
            foreach (var marker in verticalMarkers)
            {
                // Markers outside the shared point range are dropped and not clamped, so Markers
                // can hold fewer entries than were passed in.
                if (marker.Index < 0 || marker.Index >= pointCount)
                {
                    continue;
                }

                double markerX = IndexToWorldX(marker.Index);
                // The marker anchors to the highest drawn datum at its X, with plotTop as a
                // fallback, so its label clears the line.
                markers.Add(new MarkerGeometry(marker.Name, marker.Color, markerX, HighestRenderedWorldYAtX(seriesGeometry, markerX, plotTop)));
            }
        }

        // BaselineWorldY is the projection of value 0. In zero-to-max mode, when the peak flag
        // moves niceMin above zero, this projection can fall outside the plot.
        return new Layout(worldPlotRect, domain, seriesGeometry, markers, pointCount, ValueToWorldY(0), niceMin, niceMax);
    }

    internal static double SignedValueToWorldY(double value, double plotTop, double plotBottom, double niceMin, double niceMax)
    {
        // The half span is floored at 1e-9 so all-zero data cannot divide by zero; every value
        // then maps to the centre line.
        double domainHalfSpan = Math.Max(Math.Max(Math.Abs(niceMin), Math.Abs(niceMax)), 1e-9);
        double worldCenterY = (plotTop + plotBottom) / 2;
        double worldHalfHeight = (plotBottom - plotTop) / 2;
        // Here value equal to domainHalfSpan lands on plotTop and its negative lands on
        // plotBottom. With the bounds -50/100 and a plot from 34 to 274, a value of 50 maps to 154
        // - 120 * 0.5 = 94.
        return worldCenterY - (worldHalfHeight * value / domainHalfSpan);
    }

    private static bool IsFinite(double value) => !double.IsNaN(value) && !double.IsInfinity(value);

    /// <summary>
    /// Projected world geometry for one datum: the composition-index key, the world x/y the datum
    /// projects to, whether it carries a finite value (false ⇒ the line breaks here as a gap), the
    /// engine-default label and detail line for the hover surface, and the per-datum marker overrides
    /// carried through from the spec.
    /// </summary>
    /// <param name="Key">The composition-index key addressing the datum.</param>
    /// <param name="WorldX">The world X the datum projects to.</param>
    /// <param name="WorldY">The world Y the datum projects to.</param>
    /// <param name="HasValue">Whether the datum carries a finite value (false ⇒ the line breaks here as a gap).</param>
    /// <param name="Label">The engine-default label shown on hover.</param>
    /// <param name="DetailLabel">The engine-default detail line shown on hover.</param>
    /// <param name="MarkerColor">The per-datum marker color override carried from the spec.</param>
    /// <param name="ShowMarker">The per-datum marker visibility gate carried from the spec.</param>
    public readonly record struct PointGeometry(
        ChartDatumKey Key,
        double WorldX,
        double WorldY,
        bool HasValue,
        string? Label,
        string? DetailLabel,
        RgbaColor? MarkerColor,
        bool ShowMarker);

    /// <summary>
    /// Projected world geometry for one series — the projected points plus the per-series stroke,
    /// fill, fill-to, dash, and marker flags carried through from the spec.
    /// </summary>
    /// <param name="Points">The series points, world-projected.</param>
    /// <param name="StrokeColor">The stroke color the series draws with.</param>
    /// <param name="FillColor">The area fill color, or null for no closed-area fill.</param>
    /// <param name="FillToColor">The fill endpoint the area shades toward, or null.</param>
    /// <param name="Dashed">Whether the series draws dashed.</param>
    /// <param name="ShowLine">Whether the series draws a line at all.</param>
    /// <param name="ShowMarkers">Whether the series draws point markers.</param>
    /// <param name="ShowGapMarkers">Whether absent datums draw a small gap marker for this series.</param>
    public readonly record struct SeriesGeometry(
        IReadOnlyList<PointGeometry> Points,
        RgbaColor StrokeColor,
        RgbaColor? FillColor,
        RgbaColor? FillToColor,
        bool Dashed,
        bool ShowLine,
        bool ShowMarkers,
        bool ShowGapMarkers);

    /// <summary>
    /// Projected world geometry for one named vertical marker: its label color, its world X, and the
    /// world Y of the highest rendered datum at that X so the gesture sits just above the visual.
    /// </summary>
    /// <param name="Name">The marker's name.</param>
    /// <param name="Color">The marker's label color.</param>
    /// <param name="WorldX">The marker's world X.</param>
    /// <param name="AnchorWorldY">The world Y of the highest rendered datum at this X.</param>
    public readonly record struct MarkerGeometry(string Name, RgbaColor Color, double WorldX, double AnchorWorldY);

    /// <summary>
    /// The whole computed layout: the world plot rect (the chart's intrinsic bounds, origin zero),
    /// the folded Y domain, the projected series, the projected markers, the point count (the per-point
    /// tick labels' count), and the world Y of the zero baseline plus the nice Y bounds the surface
    /// draws its Y axis from.
    /// </summary>
    /// <param name="WorldPlotRect">The world plot rect (the chart's intrinsic bounds, origin zero).</param>
    /// <param name="Domain">The folded Y domain of the data.</param>
    /// <param name="Series">The projected series, in spec order.</param>
    /// <param name="Markers">The projected markers whose index falls inside the point range, in spec order.</param>
    /// <param name="PointCount">The widest non-dashed series point count — the per-point tick labels' count.</param>
    /// <param name="BaselineWorldY">The world Y of the zero baseline the zero-closed area fills down to.</param>
    /// <param name="NiceMin">The nice Y axis minimum.</param>
    /// <param name="NiceMax">The nice Y axis maximum.</param>
    public readonly record struct Layout(
        Rect WorldPlotRect,
        ChartRangeFold.AxisDomain Domain,
        IReadOnlyList<SeriesGeometry> Series,
        IReadOnlyList<MarkerGeometry> Markers,
        int PointCount,
        double BaselineWorldY,
        double NiceMin,
        double NiceMax);
}
