/*
 * Builds one Explore library summary from a dataset and an ordered list of scene ids. Relationship
 * arcs come from the relationship source calculator. Location and scene counts come from presences
 * whose tag is known to the dataset. World-pair counts, the sorted trait keys and the chosen trait
 * lens come from world links whose two ends are both known tags. The lens prefers trait folders
 * and falls back to single trait keys.
 */
using System.Collections.Immutable;
using System.Linq;
using Elvoro.VisualCore.Analytics.Graph;

namespace Elvoro.VisualCore.Analytics.Explore;

public static class ExploreLibrarySummaryCalculator
{
    public static ExploreLibrarySummary Calculate(
        AnalyticsDataset dataset,
        IReadOnlyList<Guid> orderedSceneIds,
        IReadOnlyList<ExploreTraitFolderFact>? traitFolders = null)
    {
        ArgumentNullException.ThrowIfNull(dataset);
        ArgumentNullException.ThrowIfNull(orderedSceneIds);

        var arcs = AnalyticsRelationshipSourceCalculator.Calculate(
            dataset,
            orderedSceneIds);
        // Counts each tag at either end of any arc once, so arcs A–B and B–C give three
        // characters.
        var arcCharacterCount = arcs
            .SelectMany(static relationship => new[] { relationship.From.TagId, relationship.To.TagId })
            .Distinct()
            .Count();

        // A scene adds to providerScenes when at least one of its presences has a known tag, and
        // an id listed twice in orderedSceneIds counts twice.
        var locations = new HashSet<Guid>();
        var providerScenes = 0;
        foreach (var sceneId in orderedSceneIds)
        {
            if (!dataset.MomentsBySceneId.TryGetValue(sceneId, out var moments))
                continue;

            var hasLocation = false;
            foreach (var presence in moments.SelectMany(static moment => moment.Presences))
            {
                if (!dataset.TagById.ContainsKey(presence.TagId))
                    continue;

                locations.Add(presence.TagId);
                hasLocation = true;
            }

            if (hasLocation)
                providerScenes++;
        }

        // Links with an unknown end are dropped before every world count and before lens
        // selection.
        var validWorldLinks = dataset.WorldLinks
            .Where(link => dataset.TagById.ContainsKey(link.SourceTagId)
                && dataset.TagById.ContainsKey(link.TargetTagId))
            .ToArray();
        // Each link is reduced to its ends in Guid order, so A→B and B→A make one pair.
        var worldPairCount = validWorldLinks
            .Select(static link => link.SourceTagId.CompareTo(link.TargetTagId) <= 0
                ? (first: link.SourceTagId, second: link.TargetTagId)
                : (first: link.TargetTagId, second: link.SourceTagId))
            .Distinct()
            .Count();
        var selectedLens = SelectTraitLens(validWorldLinks, traitFolders ?? Array.Empty<ExploreTraitFolderFact>());

        var traits = validWorldLinks
            .Select(static link => link.TraitKeyId)
            .Distinct()
            .OrderBy(static id => id)
            .ToImmutableArray();

        return new ExploreLibrarySummary(
            arcs.Length,
            arcCharacterCount,
            locations.Count,
            providerScenes,
            worldPairCount,
            traits.Length,
            traits,
            selectedLens?.EntityId,
            selectedLens?.Label ?? string.Empty,
            selectedLens?.LinkCount ?? 0,
            selectedLens?.KeyCount ?? 0);
    }

    /// <summary>
    /// Picks the folder whose links join the most distinct tag pairs, breaking ties by more
    /// distinct keys, then lower Order, then Label ignoring case. With no such folder, it picks the
    /// single trait key with the most pairs, using the lowest id on ties.
    /// </summary>
    private static TraitLensSelection? SelectTraitLens(
        IReadOnlyList<AnalyticsWorldLinkFacts> links,
        IReadOnlyList<ExploreTraitFolderFact> traitFolders)
    {
        var folderLens = traitFolders
            .Select(folder =>
            {
                var keyIds = folder.TraitKeyIds.ToHashSet();
                var folderLinks = links
                    .Where(link => keyIds.Contains(link.TraitKeyId))
                    .ToArray();
                return new TraitLensSelection(
                    folder.FolderId,
                    folder.Name,
                    DistinctPairCount(folderLinks),
                    folderLinks.Select(link => link.TraitKeyId).Distinct().Count(),
                    folder.Order);
            })
            .Where(selection => selection.LinkCount > 0)
            .OrderByDescending(selection => selection.LinkCount)
            .ThenByDescending(selection => selection.KeyCount)
            .ThenBy(selection => selection.Order)
            .ThenBy(selection => selection.Label, StringComparer.OrdinalIgnoreCase)
            .FirstOrDefault();
        // FirstOrDefault on the struct yields a zero-filled value when no folder has links, so
        // LinkCount 0 here means no folder matched.
        if (folderLens.LinkCount > 0)
            return folderLens;

        return links
            .GroupBy(static link => link.TraitKeyId)
            .Select(group => new TraitLensSelection(
                group.Key,
                "Selected trait",
                DistinctPairCount(group),
                1,
                int.MaxValue))
            .OrderByDescending(static selection => selection.LinkCount)
            .ThenBy(static selection => selection.EntityId)
            .Cast<TraitLensSelection?>()
            .FirstOrDefault();
    }

    private static int DistinctPairCount(
        IEnumerable<AnalyticsWorldLinkFacts> links)
    {
        return links
            .Select(static link => link.SourceTagId.CompareTo(link.TargetTagId) <= 0
                ? (first: link.SourceTagId, second: link.TargetTagId)
                : (first: link.TargetTagId, second: link.SourceTagId))
            .Distinct()
            .Count();
    }

    private readonly record struct TraitLensSelection(
        Guid EntityId,
        string Label,
        int LinkCount,
        int KeyCount,
        int Order);

}
