/*
 * Turns plan-layer signed values on scene moments into per-tag fortune curves and pairwise fortune
 * series, and sums seeds, relations and plan values into signed totals per directed tag pair.
 * BuildShiftsByKey is the shared pass: it walks scenes in the given order, keeps only Plan moments
 * and buckets one DevelopmentShift per signed value under a caller-chosen key. Results whose tags
 * are missing from the dataset dictionaries are dropped, and ArcShiftProjection collapses shift
 * lists per scene.
 */
using System.Collections.Frozen;
using System.Collections.Immutable;
using System.Runtime.InteropServices;

namespace Elvoro.VisualCore.Analytics.Arcs;

public static class FortuneCalculator
{
    /// <summary>
    /// Yields one TagFortune per tag with plan shifts, known facts and a profile, carrying the
    /// start value, cumulative points and raw shifts.
    /// </summary>
    public static ImmutableArray<TagFortune> Calculate(
        AnalyticsDataset dataset,
        IReadOnlyList<Guid> orderedSceneIds,
        bool includePlanValues = true)
    {
        // Excluding plan values or passing no scenes yields the empty array.
        if (!includePlanValues || orderedSceneIds.Count == 0)
        {
            return ImmutableArray<TagFortune>.Empty;
        }

        // Each list comes in scene, then moment order, which the running total relies on.
        var byTag = BuildShiftsByKey<Guid>(dataset, orderedSceneIds, value => value.TagId);
        var fortunes = ImmutableArray.CreateBuilder<TagFortune>();

        foreach (var (tagId, shifts) in byTag)
        {
            if (!dataset.TagById.TryGetValue(tagId, out var tag)
                || !dataset.TagProfileById.TryGetValue(tagId, out var profile))
            {
                continue;
            }

            // A start of 2 with weights +3 then -1 gives points 5 and 4.
            var running = profile.StoryStartValue;
            var points = ImmutableArray.CreateBuilder<FortunePoint>(shifts.Count);
            foreach (var shift in shifts)
            {
                running += shift.Weight;
                points.Add(new FortunePoint(shift.SceneIndex, shift.SceneTitle, running));
            }

            fortunes.Add(new TagFortune(
                tag,
                profile.StoryStartValue,
                points.ToImmutable(),
                ImmutableCollectionsMarshal.AsImmutableArray(shifts.ToArray())));
        }

        // Sorted by tag name under the current culture, so order can vary by locale.
        return fortunes.ToImmutable().OrderBy(fortune => fortune.Tag.Name, StringComparer.CurrentCulture).ToImmutableArray();
    }

    internal static string SceneTitle(AnalyticsDataset dataset, Guid sceneId) =>
        dataset.SceneById.TryGetValue(sceneId, out var scene) ? scene.Title : string.Empty;

    /// <summary>
    /// SceneIndex is the position in orderedSceneIds; values whose key maps to null are dropped,
    /// and each list keeps scene, moment and value order.
    /// </summary>
    internal static Dictionary<TKey, List<DevelopmentShift>> BuildShiftsByKey<TKey>(
        AnalyticsDataset dataset,
        IReadOnlyList<Guid> orderedSceneIds,
        Func<AnalyticsSignedValue, TKey?> selectKey) where TKey : struct
    {
        var byKey = new Dictionary<TKey, List<DevelopmentShift>>();

        for (var sceneIndex = 0; sceneIndex < orderedSceneIds.Count; sceneIndex++)
        {
            var sceneId = orderedSceneIds[sceneIndex];
            // Skipped scenes still advance sceneIndex, keeping indices aligned with
            // orderedSceneIds.
            if (!dataset.MomentsBySceneId.TryGetValue(sceneId, out var moments))
            {
                continue;
            }

            var sceneTitle = SceneTitle(dataset, sceneId);

            // Plan signal lives on moments; text signal belongs to the aggregate and must
            // never ride along here.
            foreach (var moment in moments)
            {
                if (moment.Layer != AnalyticsInputLayer.Plan)
                {
                    continue;
                }

                foreach (var value in moment.SignedValues)
                {
                    if (selectKey(value) is not { } key)
                    {
                        continue;
                    }

                    if (!byKey.TryGetValue(key, out var beats))
                    {
                        beats = [];
                        byKey[key] = beats;
                    }

                    // Success is not checked: an unmatched id leaves target at its default and the
                    // shift is still recorded.
                    dataset.TagById.TryGetValue(value.TargetTagId ?? Guid.Empty, out var target);
                    beats.Add(new DevelopmentShift(
                        sceneIndex,
                        sceneTitle,
                        moment.Label,
                        value.Valence,
                        value.Magnitude,
                        target,
                        [value.SourceId]));
                }
            }
        }

        return byKey;
    }
}

public static class RelationshipCalculator
{
    /// <summary>
    /// A null sourceLayer admits every layer. Seeds set the starting valence, relations add scene
    /// and source evidence only, and targeted plan signed values change valence only.
    /// </summary>
    public static ImmutableArray<SignedRelationship> CalculateSigned(
        AnalyticsDataset dataset,
        IReadOnlyList<Guid> orderedSceneIds,
        AnalyticsInputLayer? sourceLayer)
    {
        var aggregates = new Dictionary<(Guid From, Guid To), RelationshipAggregate>();

        foreach (var profile in dataset.Analytics.TagProfiles)
        {
            foreach (var seed in profile.RelationshipSeeds)
            {
                // Both tags must be known; TryAdd keeps a pair's first seed.
                if (dataset.TagById.ContainsKey(profile.TagId) && dataset.TagById.ContainsKey(seed.TargetTagId))
                {
                    aggregates.TryAdd((profile.TagId, seed.TargetTagId), new RelationshipAggregate(seed.Value));
                }
            }
        }

        foreach (var sceneId in orderedSceneIds)
        {
            if (!dataset.MomentsBySceneId.TryGetValue(sceneId, out var moments))
            {
                continue;
            }

            foreach (var moment in moments)
            {
                if (sourceLayer == null || moment.Layer == sourceLayer)
                {
                    foreach (var relation in moment.Relations)
                    {
                        var key = (relation.FromTagId, relation.ToTagId);
                        // The aggregate is a class, so the fetched instance is updated in place.
                        if (!aggregates.TryGetValue(key, out var aggregate))
                        {
                            aggregate = new RelationshipAggregate(0);
                            aggregates[key] = aggregate;
                        }

                        // SceneIds is a set: several relations in one scene count once toward
                        // SceneCount, but each adds a source.
                        aggregate.SceneIds.Add(moment.SceneId);
                        aggregate.Sources.Add(new AnalyticsSourceReference(relation.SourceKind, relation.SourceId));
                    }
                }

                // Signed values are read only from Plan moments, and only when the filter admits
                // Plan.
                if (moment.Layer == AnalyticsInputLayer.Plan
                    && (sourceLayer == null || sourceLayer == AnalyticsInputLayer.Plan))
                {
                    foreach (var value in moment.SignedValues)
                    {
                        if (value.TargetTagId is not { } target)
                        {
                            continue;
                        }

                        var key = (value.TagId, target);
                        if (!aggregates.TryGetValue(key, out var aggregate))
                        {
                            aggregate = new RelationshipAggregate(0);
                            aggregates[key] = aggregate;
                        }

                        // Seed 2 plus (valence, magnitude) pairs (-1, 3) and (1, 1) gives 2 - 3 +
                        // 1 = 0.
                        aggregate.NetValence += value.Valence * value.Magnitude;
                    }
                }
            }
        }

        var relationships = ImmutableArray.CreateBuilder<SignedRelationship>();
        foreach (var ((fromId, toId), aggregate) in aggregates)
        {
            // Pairs from relations or values were never checked against TagById, so unknown tags
            // drop here.
            if (!dataset.TagById.TryGetValue(fromId, out var from)
                || !dataset.TagById.TryGetValue(toId, out var to))
            {
                continue;
            }

            relationships.Add(new SignedRelationship(
                from,
                to,
                aggregate.NetValence,
                aggregate.SceneIds.Count,
                ImmutableCollectionsMarshal.AsImmutableArray(aggregate.Sources.ToArray())));
        }

        return relationships.ToImmutable();
    }

    /// <summary>
    /// Yields one series per directed pair with plan shifts, holding the pair's seed and the raw
    /// shifts rather than running totals; untargeted values map to a null key and are dropped.
    /// </summary>
    public static ImmutableArray<RelationshipSeries> CalculateFortunes(
        AnalyticsDataset dataset,
        IReadOnlyList<Guid> orderedSceneIds,
        bool includePlanValues = true)
    {
        if (!includePlanValues || orderedSceneIds.Count == 0)
        {
            return ImmutableArray<RelationshipSeries>.Empty;
        }

        // Pairwise fortunes read the plan rail only; signed relationships feed the text aggregate.
        var pairs = FortuneCalculator.BuildShiftsByKey(dataset, orderedSceneIds,
            value => value.TargetTagId is { } target ? (value.TagId, target) : ((Guid, Guid)?)null);

        var series = ImmutableArray.CreateBuilder<RelationshipSeries>();
        foreach (var ((fromId, toId), shifts) in pairs)
        {
            if (!dataset.TagById.TryGetValue(fromId, out var from)
                || !dataset.TagById.TryGetValue(toId, out var to))
            {
                continue;
            }

            // Falls back to 0 without a from-tag profile or a seed naming toId.
            var seed = dataset.TagProfileById.TryGetValue(fromId, out var fromProfile)
                ? fromProfile.RelationshipSeeds.FirstOrDefault(seed => seed.TargetTagId == toId)?.Value
                : null;

            series.Add(new RelationshipSeries(from, to, seed ?? 0, ImmutableCollectionsMarshal.AsImmutableArray(shifts.ToArray())));
        }

        return series.ToImmutable();
    }

    /// <summary>
    /// NetValence starts at the seed or 0; Sources keeps every relation reference, repeats
    /// included.
    /// </summary>
    private sealed class RelationshipAggregate
    {
        public RelationshipAggregate(int netValence)
        {
            NetValence = netValence;
            SceneIds = [];
            Sources = [];
        }

        public int NetValence { get; set; }
        public HashSet<Guid> SceneIds { get; }
        public List<AnalyticsSourceReference> Sources { get; }
    }
}

public static class ArcShiftProjection
{
    /// <summary>
    /// Null or empty input gives null; with aggregatePerScene false the same list is returned.
    /// </summary>
    public static IReadOnlyList<DevelopmentShift>? Project(
        IReadOnlyList<DevelopmentShift> beats,
        bool aggregatePerScene)
    {
        if (beats is not { Count: > 0 })
        {
            return null;
        }

        if (!aggregatePerScene)
        {
            return beats;
        }

        // One shift per scene, sorted by index, labelled with the title, with the sign and
        // absolute value of summed Weight and distinct source ids: weights +3 and -5 give valence
        // -1, magnitude 2.
        return [.. beats
            .GroupBy(beat => (beat.SceneIndex, beat.SceneTitle))
            .OrderBy(group => group.Key.SceneIndex)
            .Select(group => new DevelopmentShift(
                group.Key.SceneIndex,
                group.Key.SceneTitle,
                group.Key.SceneTitle,
                Math.Sign(group.Sum(beat => beat.Weight)),
                Math.Abs(group.Sum(beat => beat.Weight)),
                null,
                [.. group.SelectMany(beat => beat.SourceIds).Distinct()]))];
    }

    /// <summary>
    /// A total of -4 gives valence -1, magnitude 4; 0 gives 0 and 0; no target or sources.
    /// </summary>
    public static DevelopmentShift BeatFromTotal(int sceneIndex, string sceneTitle, int total)
    {
        var valence = total > 0 ? 1 : total < 0 ? -1 : 0;
        return new DevelopmentShift(
            sceneIndex,
            sceneTitle,
            sceneTitle,
            valence,
            Math.Abs(total),
            null,
            ImmutableArray<Guid>.Empty);
    }
}
