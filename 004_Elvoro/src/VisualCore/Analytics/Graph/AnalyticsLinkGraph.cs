/*
 * Builds weighted tag-to-tag edge lists for graph views from three sources: signed relationships,
 * world links and tags co-mentioned in notes. All three calculators pass each candidate pair
 * through AnalyticsLinkTypeFilter with the same primary and secondary type ids. The world-link and
 * note calculators count unordered tag pairs and scale each count by the largest one. The
 * relationship calculator weights edges by valence magnitude and also reports the distinct scene
 * counts for a frequency control.
 */
using System.Collections.Immutable;
using Elvoro.VisualCore.Analytics;
using Elvoro.VisualCore.Analytics.Arcs;

namespace Elvoro.VisualCore.Analytics.Graph;

/// <summary>
/// ValenceWeight defaults to 0, so the count-based calculators leave it at 0 and only the
/// relationship calculator sets it.
/// </summary>
public sealed record AnalyticsLinkGraphEdge(
    AnalyticsTagFacts From,
    AnalyticsTagFacts To,
    double NormalizedWeight,
    double ValenceWeight = 0);
public sealed record AnalyticsLinkGraphResult(
    ImmutableArray<AnalyticsLinkGraphEdge> Edges,
    ImmutableArray<int> FrequencySteps);

public static class AnalyticsRelationshipGraphCalculator
{
    public static AnalyticsLinkGraphResult Calculate(
        IReadOnlyList<SignedRelationship> relationships,
        Guid? primaryTypeId,
        Guid? secondaryTypeId,
        int minimumFrequency)
    {
        ArgumentNullException.ThrowIfNull(relationships);
        var filteredEdges = relationships.Where(relationship =>
        {
            return AnalyticsLinkTypeFilter.Accepts(
                relationship.From.TagTypeId,
                relationship.To.TagTypeId,
                primaryTypeId,
                secondaryTypeId);
        }).ToArray();
        // Steps come from every type-filtered relationship before the frequency cut, so the list
        // stays the same whatever minimum is chosen.
        var frequencySteps = filteredEdges.Select(relationship => relationship.SceneCount)
            .Distinct()
            .Order()
            .ToImmutableArray();
        // Zero or negative minimums are raised to 1, so relationships with no scenes never become
        // edges.
        var effectiveMinimum = Math.Max(1, minimumFrequency);
        var edges = filteredEdges.Where(relationship => relationship.SceneCount >= effectiveMinimum)
            .Select(relationship => new AnalyticsLinkGraphEdge(
                relationship.From,
                relationship.To,
                Math.Abs(relationship.NetValence) / 10d,
                relationship.NetValence >= 0 ? 1d : 0d));

        return new AnalyticsLinkGraphResult(edges.ToImmutableArray(), frequencySteps);
    }
}

public static class AnalyticsLibraryLinkGraphCalculator
{
    public static AnalyticsLinkGraphResult Calculate(
        AnalyticsDataset dataset,
        Guid? primaryTypeId,
        Guid? secondaryTypeId)
    {
        ArgumentNullException.ThrowIfNull(dataset);
        var counts = new Dictionary<(Guid First, Guid Second), int>();

        foreach (var link in dataset.WorldLinks)
        {
            // Links whose tags are missing from the dataset are skipped, which keeps the TagById
            // indexer lookups below from failing.
            if (!dataset.TagById.TryGetValue(link.SourceTagId, out var source) ||
                !dataset.TagById.TryGetValue(link.TargetTagId, out var target) ||
                !AnalyticsLinkTypeFilter.Accepts(
                    source.TagTypeId,
                    target.TagTypeId,
                    primaryTypeId,
                    secondaryTypeId))
            {
                continue;
            }

            // The smaller id goes first, so A→B and B→A links share one count.
            var key = source.TagId.CompareTo(target.TagId) <= 0
                ? (source.TagId, target.TagId)
                : (target.TagId, source.TagId);
            counts[key] = counts.GetValueOrDefault(key) + 1;
        }

        // Max throws on an empty sequence, so 1 stands in when there are no pairs and the
        // projection below yields nothing.
        var maximumCount = counts.Count == 0 ? 1 : counts.Values.Max();

        // Weights are relative to the busiest pair: counts 2 and 4 give 0.5 and 1.0.
        var edges = counts.Select(pair => new AnalyticsLinkGraphEdge(
            dataset.TagById[pair.Key.First],
            dataset.TagById[pair.Key.Second],
            (double)pair.Value / maximumCount));

        return new AnalyticsLinkGraphResult(edges.ToImmutableArray(), ImmutableArray<int>.Empty);
    }
}

public static class AnalyticsNoteLinkGraphCalculator
{
    public static AnalyticsLinkGraphResult Calculate(
        AnalyticsDataset dataset,
        Guid? primaryTypeId,
        Guid? secondaryTypeId)
    {
        ArgumentNullException.ThrowIfNull(dataset);
        var counts = new Dictionary<(Guid First, Guid Second), int>();

        foreach (var note in dataset.Notes)
        {
            // Distinct makes a tag mentioned twice in one note count once, and it also rules out
            // self-pairs.
            var tagIds = note.Mentions.Select(mention => mention.TagId).Distinct().ToArray();
            for (var first = 0; first < tagIds.Length; first++)
            {
                // Starting at first + 1 visits each unordered pair once per note, so a count is
                // the number of notes that mention both tags.
                for (var second = first + 1; second < tagIds.Length; second++)
                {
                    if (!dataset.TagById.TryGetValue(tagIds[first], out var left) ||
                        !dataset.TagById.TryGetValue(tagIds[second], out var right) ||
                        !AnalyticsLinkTypeFilter.Accepts(
                            left.TagTypeId,
                            right.TagTypeId,
                            primaryTypeId,
                            secondaryTypeId))
                    {
                        continue;
                    }

                    var key = left.TagId.CompareTo(right.TagId) <= 0
                        ? (left.TagId, right.TagId)
                        : (right.TagId, left.TagId);
                    counts[key] = counts.GetValueOrDefault(key) + 1;
                }
            }
        }

        var maximumCount = counts.Count == 0 ? 1 : counts.Values.Max();

        var edges = counts.Select(pair => new AnalyticsLinkGraphEdge(
            dataset.TagById[pair.Key.First],
            dataset.TagById[pair.Key.Second],
            (double)pair.Value / maximumCount));

        return new AnalyticsLinkGraphResult(edges.ToImmutableArray(), ImmutableArray<int>.Empty);
    }
}

internal static class AnalyticsLinkTypeFilter
{
    internal static bool Accepts(
        Guid fromTypeId,
        Guid toTypeId,
        Guid? primaryTypeId,
        Guid? secondaryTypeId)
    {
        // With either type unset, no type filtering is done.
        if (!primaryTypeId.HasValue || !secondaryTypeId.HasValue)
        {
            return true;
        }

        var fromAccepted = fromTypeId == primaryTypeId || fromTypeId == secondaryTypeId;
        var toAccepted = toTypeId == primaryTypeId || toTypeId == secondaryTypeId;
        // When the two types differ, only cross-type edges pass. With primary P and secondary S, a
        // P–S edge is kept and a P–P edge is dropped. When P equals S, only P–P edges pass.
        var sameAllowedEdge = primaryTypeId == secondaryTypeId || fromTypeId != toTypeId;
        return fromAccepted && toAccepted && sameAllowedEdge;
    }
}
