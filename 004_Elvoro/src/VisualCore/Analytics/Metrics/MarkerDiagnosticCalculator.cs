/*
 * Flags the markers on each scene of a metric series where the curve is weak or flat. Calculate
 * scales each value against the min-max range of the non-null values. Lowness comes from that
 * scaled height, and flatness from the average scaled step to the nearest valued neighbours that
 * FindAdjacentValue finds. It then emits one diagnostic per known marker, with text from
 * BuildMessage.
 */
using System.Collections.Immutable;

namespace Elvoro.VisualCore.Analytics.Metrics;

public static class MarkerDiagnosticCalculator
{
    /// <summary>
    /// Scaled height below which a value counts as low: with minimum 10 and range 40, a value of 18
    /// scales to 0.2 and is low.
    /// </summary>
    private const double WeakValueRatio = 0.25;
    private const double FlatSlopeRatio = 0.08;

    public static ImmutableArray<MarkerDiagnostic> Calculate(
        AnalyticsDataset dataset,
        IReadOnlyList<MetricPoint> series)
    {
        ArgumentNullException.ThrowIfNull(dataset);
        ArgumentNullException.ThrowIfNull(series);

        if (series.Count == 0)
        {
            return ImmutableArray<MarkerDiagnostic>.Empty;
        }

        var values = series.Where(point => point.Value is not null).ToArray();
        // With no valued points, minimum 0 and range 1 keep the division defined, and every point
        // is null so none gets flagged.
        double minimum = values.Length == 0
            ? 0
            : values.Min(point => point.Value!.Value);
        double range = (values.Length == 0
            ? 1
            : values.Max(point => point.Value!.Value)) - minimum;
        var builder = ImmutableArray.CreateBuilder<MarkerDiagnostic>();
        // sceneIndex is the position in series, not MetricPoint.SceneIndex, and it is what the
        // diagnostic records and the neighbour search walks from.
        for (int sceneIndex = 0; sceneIndex < series.Count; sceneIndex++)
        {
            MetricPoint point = series[sceneIndex];
            if (!dataset.SceneMarkersBySceneId.TryGetValue(point.SceneId, out ImmutableArray<AnalyticsSceneMarker> markers))
            {
                continue;
            }

            double? value = point.Value;
            bool isLow = false;
            bool isFlat = false;
            // A null value, or a zero range where all values are equal, leaves both flags false.
            if (value is not null && range > 0)
            {
                isLow = ((value.Value - minimum) / range) < WeakValueRatio;
                // Neighbour lookups skip null values, so gaps don't break the slope; the first and
                // last points compare on one side only.
                double? previousValue = FindAdjacentValue(series, sceneIndex, -1);
                double? nextValue = FindAdjacentValue(series, sceneIndex, 1);
                double verticalDelta = 0;
                int comparisonCount = 0;
                if (previousValue is not null)
                {
                    verticalDelta += Math.Abs(value.Value - previousValue.Value) / range;
                    comparisonCount++;
                }
                if (nextValue is not null)
                {
                    verticalDelta += Math.Abs(value.Value - nextValue.Value) / range;
                    comparisonCount++;
                }
                // Example: range 40, value 18, previous 20 and next 19 give (0.05 + 0.025) / 2 =
                // 0.0375, which is below 0.08, so the point is flat.
                isFlat = comparisonCount > 0
                    && (verticalDelta / comparisonCount) < FlatSlopeRatio;
            }

            foreach (AnalyticsSceneMarker sceneMarker in markers)
            {
                // Marker ids missing from MarkerById are skipped without error.
                if (!dataset.MarkerById.TryGetValue(sceneMarker.MarkerId, out AnalyticsMarkerFacts marker))
                {
                    continue;
                }

                builder.Add(new MarkerDiagnostic(
                    marker,
                    point.SceneId,
                    sceneIndex,
                    value,
                    isLow,
                    isFlat,
                    isLow || isFlat,
                    BuildMessage(marker.Name, value, isLow, isFlat)));
            }
        }

        return builder.ToImmutable();
    }

    private static double? FindAdjacentValue(
        IReadOnlyList<MetricPoint> series,
        int startIndex,
        int direction)
    {
        // Steps by direction (-1 or 1) from the index beside startIndex until it runs off either
        // end, returning the first non-null value, or null if none is found.
        for (int index = startIndex + direction; index >= 0 && index < series.Count; index += direction)
        {
            if (series[index].Value is double value)
            {
                return series[index].Value;
            }
        }

        return null;
    }

    private static string BuildMessage(
        string markerName,
        double? value,
        bool isLow,
        bool isFlat)
    {
        // Unflagged markers get an empty message; flagged ones read like "Intro" (18.0): metric
        // value is low here and curve is flat through it.
        if (!isLow && !isFlat)
        {
            return string.Empty;
        }

        var reasons = new List<string>(2);
        if (isLow)
        {
            reasons.Add("metric value is low here");
        }

        if (isFlat)
        {
            reasons.Add("curve is flat through it");
        }

        string valueText = value is null ? " (no value set)" : $" ({value.Value:F1})";
        return $"\"{markerName}\"{valueText}: {string.Join(" and ", reasons)}.";
    }
}
