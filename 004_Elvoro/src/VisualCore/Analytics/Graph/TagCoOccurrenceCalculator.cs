/*
 * Counts how often two tags share a moment within the given scenes and turns those counts into
 * weighted graph edges. Tally filters moments by layer and tags by a type pair, character flag or
 * single type, recording per-pair counts and per-tag moment counts. Calculate drops rare pairs,
 * scores each by Jaccard similarity, optionally keeps only the top scorers, and scales weights
 * against the best score. A tally can be built once and passed to Calculate repeatedly.
 */
using System.Collections.Immutable;

namespace Elvoro.VisualCore.Analytics.Graph;

public static class TagCoOccurrenceCalculator
{
    /// <summary>
    /// One tag pair, smaller Guid first, with the number of moments holding both.
    /// </summary>
    public readonly record struct PairTally(Guid FirstTagId, Guid SecondTagId, int Count);

    /// <summary>
    /// TagMomentCounts counts filtered moments containing each tag, pairs or not.
    /// </summary>
    public sealed record CoOccurrenceTally(
        Dictionary<(Guid First, Guid Second), PairTally> Pairs,
        Dictionary<Guid, int> TagMomentCounts);

    /// <summary>
    /// Pair counts 3, 1, 3, 2 give [1, 2, 3].
    /// </summary>
    public static ImmutableArray<int> DistinctCounts(CoOccurrenceTally tally)
    {
        return tally.Pairs.Values.Select(static pair => pair.Count).Distinct().Order().ToImmutableArray();
    }

    public static ImmutableArray<TagCoOccurrence> Calculate(
        AnalyticsDataset dataset,
        IReadOnlyList<Guid> orderedSceneIds,
        AnalyticsInputLayer? layer,
        bool charactersOnly,
        Guid? restrictTypeId,
        Guid? primaryTypeId,
        Guid? secondaryTypeId,
        int minimumFrequency,
        int maximumEdges)
    {
        CoOccurrenceTally tally = Tally(dataset, orderedSceneIds, layer, charactersOnly, restrictTypeId, primaryTypeId, secondaryTypeId);
        return Calculate(dataset, tally, minimumFrequency, maximumEdges);
    }

    public static ImmutableArray<TagCoOccurrence> Calculate(
        AnalyticsDataset dataset,
        CoOccurrenceTally tally,
        int minimumFrequency,
        int maximumEdges)
    {
        // Thresholds below 1 act as 1, which removes nothing, since every stored pair has a count
        // of at least 1.
        List<(PairTally Pair, double Score)> scoredPairs = tally.Pairs.Values
            .Where(pair => pair.Count >= Math.Max(1, minimumFrequency))
            .Select(pair => (Pair: pair, Score: Jaccard(pair, tally.TagMomentCounts)))
            .ToList();
        // A cap of zero or less means unlimited; uncapped results keep tally enumeration order.
        if (maximumEdges > 0 && scoredPairs.Count > maximumEdges)
        {
            scoredPairs = scoredPairs.OrderByDescending(item => item.Score).Take(maximumEdges).ToList();
        }

        if (scoredPairs.Count == 0)
        {
            return ImmutableArray<TagCoOccurrence>.Empty;
        }

        // Scores 0.5 and 0.25 become weights 1.0 and 0.5; the guard avoids dividing by zero.
        double maximumScore = scoredPairs.Max(item => item.Score);
        return scoredPairs.Select(item => new TagCoOccurrence(
            dataset.TagById[item.Pair.FirstTagId],
            dataset.TagById[item.Pair.SecondTagId],
            item.Pair.Count,
            maximumScore > 0.0 ? item.Score / maximumScore : 0.0)).ToImmutableArray();
    }

    public static CoOccurrenceTally Tally(
        AnalyticsDataset dataset,
        IReadOnlyList<Guid> orderedSceneIds,
        AnalyticsInputLayer? layer,
        bool charactersOnly,
        Guid? restrictTypeId,
        Guid? primaryTypeId,
        Guid? secondaryTypeId)
    {
        var pairs = new Dictionary<(Guid, Guid), PairTally>();
        var tagMomentCounts = new Dictionary<Guid, int>();
        // The type-pair filter needs two different type ids and then overrides charactersOnly and
        // restrictTypeId.
        bool typeClasses = primaryTypeId.HasValue && secondaryTypeId.HasValue && primaryTypeId != secondaryTypeId;
        foreach (Guid sceneId in orderedSceneIds)
        {
            if (!dataset.MomentsBySceneId.TryGetValue(sceneId, out var moments))
            {
                continue;
            }

            foreach (AnalyticsMoment moment in moments.Where(moment => !layer.HasValue || moment.Layer == layer.Value))
            {
                // Distinct stops a repeated tag counting twice in one moment; unknown ids are
                // dropped so later TagById lookups succeed.
                IEnumerable<Guid> tagIds = moment.Presences.Select(static presence => presence.TagId).Distinct().Where(dataset.TagById.ContainsKey);
                if (typeClasses)
                {
                    tagIds = tagIds.Where(tagId => dataset.TagById[tagId].TagTypeId == primaryTypeId || dataset.TagById[tagId].TagTypeId == secondaryTypeId);
                }
                else if (charactersOnly)
                {
                    tagIds = tagIds.Where(tagId => dataset.TagProfileById.TryGetValue(tagId, out AnalyticsTagProfile? profile) && profile.IsCharacter);
                }
                else if (restrictTypeId.HasValue)
                {
                    tagIds = tagIds.Where(tagId => dataset.TagById[tagId].TagTypeId == restrictTypeId);
                }

                Guid[] sortedTagIds = tagIds.ToArray();
                if (sortedTagIds.Length == 0)
                {
                    continue;
                }

                foreach (Guid tagId in sortedTagIds)
                {
                    // These counts form the Jaccard union, and a tag alone in a moment still
                    // counts.
                    tagMomentCounts[tagId] = tagMomentCounts.GetValueOrDefault(tagId) + 1;
                }

                for (int firstIndex = 0; firstIndex < sortedTagIds.Length; firstIndex++)
                {
                    for (int secondIndex = firstIndex + 1; secondIndex < sortedTagIds.Length; secondIndex++)
                    {
                        Guid first = sortedTagIds[firstIndex];
                        Guid second = sortedTagIds[secondIndex];
                        // Type-pair mode keeps only cross-type pairs; same-type tags were still
                        // counted above.
                        if (typeClasses && dataset.TagById[first].TagTypeId == dataset.TagById[second].TagTypeId)
                        {
                            continue;
                        }

                        (Guid A, Guid B) key = first.CompareTo(second) <= 0 ? (first, second) : (second, first);
                        // Ordering the key makes (x, y) and (y, x) one entry; the struct is
                        // replaced by a copy with a higher count.
                        pairs[key] = pairs.TryGetValue(key, out PairTally existing)
                            ? existing with { Count = existing.Count + 1 }
                            : new PairTally(key.A, key.B, 1);
                    }
                }
            }
        }

        return new CoOccurrenceTally(pairs, tagMomentCounts);
    }

    private static double Jaccard(PairTally pair, IReadOnlyDictionary<Guid, int> tagMomentCounts)
    {
        double intersection = pair.Count;
        double firstCount = tagMomentCounts.GetValueOrDefault(pair.FirstTagId);
        double secondCount = tagMomentCounts.GetValueOrDefault(pair.SecondTagId);
        // Two tags in 4 and 6 moments, sharing 2, score 2 / (4 + 6 - 2) = 0.25.
        double union = firstCount + secondCount - intersection;
        return union <= 0.0 ? 0.0 : intersection / union;
    }
}
