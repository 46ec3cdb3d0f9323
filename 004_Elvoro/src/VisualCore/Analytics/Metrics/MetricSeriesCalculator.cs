/*
 * Turns one metric into a per-scene series along a given scene order, reports how many of those
 * scenes carry the metric, and summarises a series into peak, rises and mean. Calculate can blank
 * a scene's value when the scene's moments lack the required tags, optionally within one input
 * layer, and Summarize then works only on the points that have values.
 */
using Elvoro.VisualCore.Analytics;

namespace Elvoro.VisualCore.Analytics.Metrics;

public static class MetricSeriesCalculator
{
    public static MetricCoverage CalculateCoverage(
        AnalyticsDataset dataset,
        IReadOnlyList<Guid> orderedSceneIds,
        Guid metricKeyId)
    {
        ArgumentNullException.ThrowIfNull(dataset);
        ArgumentNullException.ThrowIfNull(orderedSceneIds);

        // Unknown scene ids are not counted as covered but still count toward the total, and
        // repeated ids are counted each time.
        var valid = orderedSceneIds.Count(sceneId =>
            dataset.SceneById.TryGetValue(sceneId, out var scene) &&
            scene.Metrics.Any(metric => metric.MetricKeyId == metricKeyId));

        return new MetricCoverage(valid, orderedSceneIds.Count);
    }

    public static IReadOnlyList<MetricPoint> Calculate(
        AnalyticsDataset dataset,
        IReadOnlyList<Guid> orderedSceneIds,
        Guid metricKeyId,
        IReadOnlySet<Guid>? requiredTagIds = null,
        bool requireAllTags = false,
        AnalyticsInputLayer? sourceLayer = null)
    {
        ArgumentNullException.ThrowIfNull(dataset);
        ArgumentNullException.ThrowIfNull(orderedSceneIds);

        // An empty metric id is rejected here, but CalculateCoverage has no such check.
        if (metricKeyId == Guid.Empty)
        {
            throw new ArgumentException("Metric identity cannot be empty.", nameof(metricKeyId));
        }

        var points = new MetricPoint[orderedSceneIds.Count];
        for (var index = 0; index < orderedSceneIds.Count; index++)
        {
            var sceneId = orderedSceneIds[index];
            // Unlike coverage, an unknown scene id is an error here, so callers must pass only ids
            // from the dataset.
            if (!dataset.SceneById.TryGetValue(sceneId, out var scene))
            {
                throw new InvalidOperationException($"Analytics scene {sceneId} is absent from the runtime dataset.");
            }

            // Tag filtering applies only to a non-empty set. A failed match and a missing metric
            // both give a null value, and the first metric with a matching key is used.
            double? value = requiredTagIds is not null &&
                requiredTagIds.Count > 0 &&
                !MatchesTags(dataset, sceneId, requiredTagIds, requireAllTags, sourceLayer)
                ? null
                : scene.Metrics.FirstOrDefault(metric => metric.MetricKeyId == metricKeyId)?.Value;

            points[index] = new MetricPoint(index, sceneId, scene.Title, value);
        }

        return points;
    }

    public static MetricStats? Summarize(IReadOnlyList<MetricPoint> series)
    {
        ArgumentNullException.ThrowIfNull(series);

        var valid = series.Where(point => point.Value.HasValue).ToArray();
        if (valid.Length == 0)
        {
            return null;
        }

        // Deltas compare consecutive valued points, so null gaps are skipped. For values 1,3,2,4,5
        // at indices 0–4, the deltas are 2,-1,2,1. The peak is 5, the biggest accent is 2 at index
        // 1 (the strict > keeps the first tie), and the longest run is 2 rises starting at index
        // 2.
        var peak = valid[0];
        // Starting at 0 means only rises count. For a flat or falling series the accent stays 0,
        // and its index stays at the first valued point.
        var biggestAccent = 0d;
        var biggestSceneIndex = valid[0].SceneIndex;
        var longestAccent = 0;
        var currentAccent = 0;
        var currentStart = valid[0].SceneIndex;
        var longestStart = valid[0].SceneIndex;
        var sum = valid[0].Value!.Value;

        for (var index = 1; index < valid.Length; index++)
        {
            var point = valid[index];
            var value = point.Value!.Value;
            sum += value;
            if (value > peak.Value!.Value)
            {
                peak = point;
            }

            var delta = value - valid[index - 1].Value!.Value;
            if (delta > biggestAccent)
            {
                biggestAccent = delta;
                biggestSceneIndex = point.SceneIndex;
            }

            if (delta > 0)
            {
                if (currentAccent == 0)
                {
                    // A run's start is the point before its first rise.
                    currentStart = valid[index - 1].SceneIndex;
                }

                currentAccent++;
                if (currentAccent > longestAccent)
                {
                    longestAccent = currentAccent;
                    longestStart = currentStart;
                }
            }
            else
            {
                currentAccent = 0;
            }
        }

        return new MetricStats(
            peak.SceneIndex,
            peak.SceneId,
            peak.SceneTitle,
            peak.Value!.Value,
            biggestAccent,
            biggestSceneIndex,
            longestAccent,
            longestStart,
            sum / valid.Length);
    }

    private static bool MatchesTags(
        AnalyticsDataset dataset,
        Guid sceneId,
        IReadOnlySet<Guid> requiredTagIds,
        bool requireAllTags,
        AnalyticsInputLayer? sourceLayer)
    {
        // A scene without a moments entry never matches, even when requireAllTags is false.
        if (!dataset.MomentsBySceneId.TryGetValue(sceneId, out var moments))
        {
            return false;
        }

        // Each required tag needs only one moment in the chosen layer, or in any layer when none
        // is given, that records the tag as present.
        bool HasTag(Guid requiredTagId) => moments.Any(moment =>
            (!sourceLayer.HasValue || moment.Layer == sourceLayer.Value) &&
            moment.Presences.Any(presence => presence.TagId == requiredTagId));

        return requireAllTags
            ? requiredTagIds.All(HasTag)
            : requiredTagIds.Any(HasTag);
    }
}
