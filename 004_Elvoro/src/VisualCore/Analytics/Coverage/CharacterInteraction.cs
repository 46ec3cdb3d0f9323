using System.Collections.Immutable;

namespace Elvoro.VisualCore.Analytics.Coverage;

/// <summary>One character-character affinity in the selected presentation set. No social valence is inferred.</summary>
public sealed record CharacterInteraction(
    AnalyticsTagFacts Left,
    AnalyticsTagFacts Right,
    int SharedSceneCount,
    bool HasExplicitRelationship,
    double NormalizedWeight);

/// <summary>
/// Derives a conservative character interaction network from ordinary scene presence. Two scenes merely sharing
/// a location are never counted; only Characters sharing a scene form an edge, and an explicit relation only
/// marks such an edge.
/// </summary>
public static class CharacterInteractionCalculator
{
    /// <summary>
    /// Counts shared character presence per pair in the selected layer/presentation order. The resulting edge
    /// weight is normalized against this same selection, and edges never cross the requested layer wall.
    /// </summary>
    public static ImmutableArray<CharacterInteraction> Calculate(
        AnalyticsDataset dataset,
        IReadOnlyList<Guid> orderedSceneIds,
        AnalyticsInputLayer? sourceLayer)
    {
        ArgumentNullException.ThrowIfNull(dataset);
        ArgumentNullException.ThrowIfNull(orderedSceneIds);

        // Pairs are stored with the smaller Guid first, so (A,B) and (B,A) share one count.
        Dictionary<(Guid Left, Guid Right), int> sharedScenes = new();
        HashSet<(Guid Left, Guid Right)> explicitPairs = [];

        foreach (Guid sceneId in orderedSceneIds)
        {
            // A scene id with no moments adds nothing and is skipped rather than treated as an
            // error.
            if (!dataset.MomentsBySceneId.TryGetValue(sceneId, out ImmutableArray<AnalyticsMoment> moments))
            {
                continue;
            }

            // A null layer keeps moments from every layer; otherwise only that layer's presences
            // and relations count.
            AnalyticsMoment[] inputMoments = moments
                .Where(moment => !sourceLayer.HasValue || moment.Layer == sourceLayer.Value)
                .ToArray();
            // Distinct keeps a character present in several moments of one scene to one count per
            // scene, so a pair gains at most 1 per scene.
            Guid[] characterIds = inputMoments
                .SelectMany(moment => moment.Presences)
                .Select(presence => presence.TagId)
                .Where(tagId => dataset.TagProfileById.TryGetValue(tagId, out AnalyticsTagProfile? profile)
                    && profile.IsCharacter)
                .Distinct()
                .ToArray();

            // Each unordered pair is visited once; three characters give three pairs, one
            // character gives none.
            for (int leftIndex = 0; leftIndex < characterIds.Length; leftIndex++)
            {
                for (int rightIndex = leftIndex + 1; rightIndex < characterIds.Length; rightIndex++)
                {
                    Guid left = characterIds[leftIndex];
                    Guid right = characterIds[rightIndex];
                    (Guid Left, Guid Right) pair = left.CompareTo(right) <= 0 ? (left, right) : (right, left);
                    sharedScenes[pair] = sharedScenes.GetValueOrDefault(pair) + 1;
                }
            }

            // Relations only mark pairs; a relation between two characters who never share a scene
            // creates no edge.
            foreach (AnalyticsRelation relation in inputMoments.SelectMany(moment => moment.Relations))
            {
                // A self-relation would never match a pair of two distinct characters, so it is
                // dropped.
                if (relation.FromTagId == relation.ToTagId)
                {
                    continue;
                }

                (Guid Left, Guid Right) pair = relation.FromTagId.CompareTo(relation.ToTagId) <= 0
                    ? (relation.FromTagId, relation.ToTagId)
                    : (relation.ToTagId, relation.FromTagId);
                explicitPairs.Add(pair);
            }
        }

        // With no pairs the maximum falls back to 1; otherwise the busiest pair gets weight 1.0,
        // e.g. counts 4 and 2 give 1.0 and 0.5.
        int maximumCount = sharedScenes.Count > 0 ? sharedScenes.Values.Max() : 1;
        return sharedScenes
            .Select(pair =>
            {
                if (!dataset.TagById.TryGetValue(pair.Key.Left, out AnalyticsTagFacts? left)
                    || !dataset.TagById.TryGetValue(pair.Key.Right, out AnalyticsTagFacts? right))
                {
                    // Pairs whose tag facts are missing become null here and are removed by OfType
                    // below.
                    return null!;
                }

                return new CharacterInteraction(
                    left,
                    right,
                    pair.Value,
                    explicitPairs.Contains(pair.Key),
                    maximumCount > 0 ? (double)pair.Value / maximumCount : 0);
            })
            .OfType<CharacterInteraction>()
            .ToImmutableArray();
    }
}
