/*
 * Builds directed tag-to-tag relationships from the moments of the given scenes, skipping scene
 * ids absent from the dataset and, when a layer is given, moments on other layers. Explicit
 * relations and signed values that name a target tag both feed one bucket per ordered tag pair.
 * Each bucket gathers distinct scenes, a summed signed score and source references, and becomes
 * one SignedRelationship.
 */
using System.Collections.Immutable;
using Elvoro.VisualCore.Analytics.Arcs;

namespace Elvoro.VisualCore.Analytics.Graph;

public static class AnalyticsRelationshipSourceCalculator
{
    public static ImmutableArray<SignedRelationship> Calculate(
        AnalyticsDataset dataset,
        IReadOnlyList<Guid> sceneIds,
        AnalyticsInputLayer? layer = null)
    {
        var buckets = new Dictionary<(Guid From, Guid To), (HashSet<Guid> Scenes, int Signed, List<AnalyticsSourceReference> Sources)>();

        foreach (var sceneId in sceneIds)
        {
            if (!dataset.MomentsBySceneId.TryGetValue(sceneId, out var moments))
                continue;

            foreach (var moment in moments.Where(moment => !layer.HasValue || moment.Layer == layer.Value))
            {
                foreach (var relation in moment.Relations)
                {
                    // Pairs with an endpoint missing from TagById are skipped, so the TagById
                    // lookups when building results cannot fail.
                    if (!dataset.TagById.ContainsKey(relation.FromTagId) || !dataset.TagById.ContainsKey(relation.ToTagId)) continue;
                    var key = (relation.FromTagId, relation.ToTagId);
                    if (!buckets.TryGetValue(key, out var bucket))
                        bucket = ([], 0, []);
                    bucket.Scenes.Add(sceneId);
                    bucket.Sources.Add(new AnalyticsSourceReference(relation.SourceKind, relation.SourceId));
                    buckets[key] = bucket;
                }

                foreach (var signed in moment.SignedValues.Where(signed => signed.TargetTagId is not null))
                {
                    var key = (signed.TagId, signed.TargetTagId!.Value);
                    if (!dataset.TagById.ContainsKey(key.Item1) || !dataset.TagById.ContainsKey(key.Item2)) continue;
                    if (!buckets.TryGetValue(key, out var bucket))
                        bucket = ([], 0, []);
                    bucket.Scenes.Add(sceneId);
                    // Each signed value adds Valence times Magnitude, so Valence -1 with Magnitude
                    // 3 lowers the pair's score by 3.
                    bucket.Signed += signed.Valence * signed.Magnitude;
                    bucket.Sources.Add(new AnalyticsSourceReference(AnalyticsSourceKind.PlanShift, signed.SourceId));
                    buckets[key] = bucket;
                }
            }
        }

        // The scene count is distinct scenes, not occurrences, and Distinct drops repeated source
        // references.
        return [.. buckets.Select(pair => new SignedRelationship(
            dataset.TagById[pair.Key.From],
            dataset.TagById[pair.Key.To],
            pair.Value.Signed,
            pair.Value.Scenes.Count,
            [.. pair.Value.Sources.Distinct()]))];
    }
}
