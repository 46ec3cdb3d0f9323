/*
 * Builds UnusedDefinition review findings in a fixed order: caller-supplied unused tags, metrics
 * with no score on any scene, markers not placed on any scene, and tag types with no tags. Seeded
 * definitions are skipped for metrics, markers and tag types, but the tag list is used as given.
 * No finding is tied to a scene, and only tag findings carry an entity id. Names are wrapped in
 * straight quotes so ReviewMessageParts.Split marks them as distinct.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Elvoro.VisualCore.Analytics.Coverage;

namespace Elvoro.VisualCore.Analytics.Review;

public sealed record ReviewTagTypeFacts(Guid TagTypeId, string Name);

public static class UnusedDefinitionCalculator
{
    /// <summary>
    /// Scene index for findings that belong to no scene. It is paired with Guid.Empty as the scene
    /// id and an empty affected-scene list.
    /// </summary>
    private const int UnplacedSceneIndex = -1;

    public static IEnumerable<ReviewFinding> Calculate(
        AnalyticsDataset dataset,
        IReadOnlyList<UnshownEntity> unusedTags,
        IReadOnlyList<ReviewTagTypeFacts> tagTypes)
    {
        ArgumentNullException.ThrowIfNull(dataset);
        ArgumentNullException.ThrowIfNull(unusedTags);
        ArgumentNullException.ThrowIfNull(tagTypes);

        var findings = new List<ReviewFinding>();

        // Tags are added in the caller's order, unfiltered and unsorted, unlike the three groups
        // below.
        foreach (var unused in unusedTags)
        {
            findings.Add(new(
                ReviewFindingKind.UnusedDefinition,
                "Tag \"" + unused.Tag.Name + "\" never appears in a scene.",
                unused.Tag.TagId,
                Guid.Empty,
                UnplacedSceneIndex,
                System.Collections.Immutable.ImmutableArray<AffectedSceneRef>.Empty));
        }

        // A metric counts as scored if any scene has an entry with its key. Duplicates across
        // scenes collapse in the set.
        var scoredMetricIds = dataset.Scenes
            .SelectMany(scene => scene.Metrics)
            .Select(value => value.MetricKeyId)
            .ToHashSet();
        // Sorting uses the current culture, ignoring case, so "alpha" and "Beta" order as alpha,
        // Beta. The order can differ between cultures.
        foreach (var metric in dataset.Metrics
            .Where(metric => !AnalyticsSeededDefinitionIds.IsSeededMetric(metric.MetricKeyId))
            .Where(metric => !scoredMetricIds.Contains(metric.MetricKeyId))
            .OrderBy(metric => metric.Name, StringComparer.CurrentCultureIgnoreCase))
        {
            // The entity id is Guid.Empty here, so metric, marker and tag type findings give
            // drill-in nothing to select.
            findings.Add(new(
                ReviewFindingKind.UnusedDefinition,
                "Metric \"" + metric.Name + "\" has no score on any scene.",
                Guid.Empty,
                Guid.Empty,
                UnplacedSceneIndex,
                System.Collections.Immutable.ImmutableArray<AffectedSceneRef>.Empty));
        }

        // Placement is judged only from the SceneMarkers in dataset.Analytics.
        var placedMarkerIds = dataset.Analytics.SceneMarkers.Select(marker => marker.MarkerId).ToHashSet();
        foreach (var marker in dataset.Markers
            .Where(marker => !AnalyticsSeededDefinitionIds.IsSeededMarker(marker.MarkerId))
            .Where(marker => !placedMarkerIds.Contains(marker.MarkerId))
            .OrderBy(marker => marker.Name, StringComparer.CurrentCultureIgnoreCase))
        {
            findings.Add(new(
                ReviewFindingKind.UnusedDefinition,
                "Marker \"" + marker.Name + "\" is not placed on any scene.",
                Guid.Empty,
                Guid.Empty,
                UnplacedSceneIndex,
                System.Collections.Immutable.ImmutableArray<AffectedSceneRef>.Empty));
        }

        // A tag type counts as in use if any tag in dataset.Tags has that type, even if that tag
        // is never placed. A type whose only tag is unused is therefore not reported, although the
        // tag itself may be.
        var typeIdsInUse = dataset.Tags.Select(tag => tag.TagTypeId).ToHashSet();
        foreach (var type in tagTypes
            .Where(type => !AnalyticsSeededDefinitionIds.IsSeededTagType(type.TagTypeId))
            .Where(type => !typeIdsInUse.Contains(type.TagTypeId))
            .OrderBy(type => type.Name, StringComparer.CurrentCultureIgnoreCase))
        {
            findings.Add(new(
                ReviewFindingKind.UnusedDefinition,
                "Tag type \"" + type.Name + "\" has no tags.",
                Guid.Empty,
                Guid.Empty,
                UnplacedSceneIndex,
                System.Collections.Immutable.ImmutableArray<AffectedSceneRef>.Empty));
        }

        // Returns a list that has already been built, which is empty when nothing is unused.
        return findings;
    }
}
