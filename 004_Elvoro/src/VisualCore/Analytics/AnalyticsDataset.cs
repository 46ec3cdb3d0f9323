/*
 * Holds one immutable snapshot of analytics input and builds every lookup table from it once, in
 * the constructor. Callers then read either the raw arrays or the frozen Guid-keyed dictionaries,
 * and since nothing changes after construction the two views stay in step. Scene markers and
 * moments are grouped per scene here, and moments are pre-sorted, so readers do no further
 * grouping or sorting.
 */
using System.Collections.Frozen;
using System.Collections.Immutable;

namespace Elvoro.VisualCore.Analytics;

public sealed class AnalyticsDataset
{
    public AnalyticsDataset(
        ImmutableArray<AnalyticsSceneFacts> scenes,
        ImmutableArray<AnalyticsTagFacts> tags,
        ImmutableArray<AnalyticsMarkerFacts> markers,
        AnalyticsFacts analytics,
        ImmutableArray<AnalyticsWorldLinkFacts> worldLinks = default,
        ImmutableArray<AnalyticsMetricFacts> metrics = default,
        ImmutableArray<AnalyticsNoteFacts> notes = default)
    {
        // Checked first because analytics.TagProfiles, SceneMarkers and Moments are read below.
        ArgumentNullException.ThrowIfNull(analytics);

        Scenes = scenes;
        Tags = tags;
        Markers = markers;
        Analytics = analytics;
        // Optional arrays left default become empty, so callers can enumerate them without an
        // IsDefault check.
        WorldLinks = worldLinks.IsDefault ? ImmutableArray<AnalyticsWorldLinkFacts>.Empty : worldLinks;
        Metrics = metrics.IsDefault ? ImmutableArray<AnalyticsMetricFacts>.Empty : metrics;
        Notes = notes.IsDefault ? ImmutableArray<AnalyticsNoteFacts>.Empty : notes;

        // ToFrozenDictionary throws on a repeated key, so duplicate ids in any input fail
        // construction.
        SceneById = scenes.ToFrozenDictionary(scene => scene.SceneId);
        TagById = tags.ToFrozenDictionary(tag => tag.TagId);
        TagProfileById = analytics.TagProfiles.ToFrozenDictionary(profile => profile.TagId);
        // Built from the normalized Metrics property, not the parameter, so omitted metrics give
        // an empty table.
        MetricById = Metrics.ToFrozenDictionary(metric => metric.MetricKeyId);
        MarkerById = markers.ToFrozenDictionary(marker => marker.MarkerId);
        // Only scenes that have markers get an entry; look up with TryGetValue.
        SceneMarkersBySceneId = analytics.SceneMarkers
            .GroupBy(marker => marker.SceneId)
            .ToFrozenDictionary(group => group.Key, group => group.ToImmutableArray());
        // Moments sort by Layer, then Ordinal: (1,0),(0,2),(0,1) becomes (0,1),(0,2),(1,0).
        MomentsBySceneId = analytics.Moments
            .GroupBy(moment => moment.SceneId)
            .ToFrozenDictionary(group => group.Key, group => group.OrderBy(moment => moment.Layer).ThenBy(moment => moment.Ordinal).ToImmutableArray());
    }

    public ImmutableArray<AnalyticsSceneFacts> Scenes { get; }

    public ImmutableArray<AnalyticsTagFacts> Tags { get; }

    public ImmutableArray<AnalyticsMarkerFacts> Markers { get; }

    public AnalyticsFacts Analytics { get; }

    public ImmutableArray<AnalyticsWorldLinkFacts> WorldLinks { get; }

    public ImmutableArray<AnalyticsMetricFacts> Metrics { get; }

    public ImmutableArray<AnalyticsNoteFacts> Notes { get; }

    public FrozenDictionary<Guid, AnalyticsSceneFacts> SceneById { get; }

    public FrozenDictionary<Guid, AnalyticsTagFacts> TagById { get; }

    public FrozenDictionary<Guid, AnalyticsTagProfile> TagProfileById { get; }

    public FrozenDictionary<Guid, AnalyticsMetricFacts> MetricById { get; }

    public FrozenDictionary<Guid, AnalyticsMarkerFacts> MarkerById { get; }

    public FrozenDictionary<Guid, ImmutableArray<AnalyticsSceneMarker>> SceneMarkersBySceneId { get; }

    public FrozenDictionary<Guid, ImmutableArray<AnalyticsMoment>> MomentsBySceneId { get; }
}
