using System.Collections.Immutable;

namespace Elvoro.VisualCore.Analytics.Coverage;

/// <summary>
/// Result of the shown-versus-defined coverage calculation:
/// the coverage ratio and the entities not yet placed in any moment.
/// </summary>
public sealed record WorldCoverageAnalysis(
    WorldCoverage Coverage,
    ImmutableArray<UnshownEntity> UnshownEntities);

/// <summary>
/// Calculates what fraction of defined worldbuilding entities appear in at least one
/// moment, and which remain unplaced.
/// </summary>
public static class WorldCoverageCalculator
{
    /// <summary>
    /// Measures coverage across the supplied scenes, optionally restricted to a single input layer.
    /// </summary>
    public static WorldCoverageAnalysis Calculate(
        AnalyticsDataset dataset,
        IReadOnlyList<Guid> orderedSceneIds,
        AnalyticsInputLayer? sourceLayer)
    {
        ArgumentNullException.ThrowIfNull(dataset);
        ArgumentNullException.ThrowIfNull(orderedSceneIds);

        HashSet<Guid> appearedTagIds = [];
        foreach (Guid sceneId in orderedSceneIds)
        {
            // Scenes with no recorded moments are skipped rather than treated as an error.
            if (!dataset.MomentsBySceneId.TryGetValue(sceneId, out ImmutableArray<AnalyticsMoment> moments))
            {
                continue;
            }

            foreach (AnalyticsMoment moment in moments)
            {
                // A null layer counts presences from every layer.
                if (sourceLayer is { } layer && moment.Layer != layer)
                {
                    continue;
                }

                foreach (AnalyticsPresence presence in moment.Presences)
                {
                    // The set collapses repeat appearances of a tag across moments and scenes into
                    // one.
                    appearedTagIds.Add(presence.TagId);
                }
            }
        }

        // Materialized once so the defined count and the unshown filter read the same set.
        AnalyticsTagFacts[] definedTags = [.. dataset.Tags.Where(tag => tag.IsDefinedInWorldbuilding)];
        ImmutableArray<UnshownEntity> unshown =
        [
            .. definedTags
                .Where(tag => !appearedTagIds.Contains(tag.TagId))
                .OrderBy(tag => tag.Name)
                .Select(tag => new UnshownEntity(tag))
        ];

        // Shown count is defined minus unshown, which is never negative because unshown is
        // filtered from definedTags. With 10 defined tags and 3 unshown, coverage is 10 defined, 7
        // shown.
        WorldCoverage coverage = new(definedTags.Length, definedTags.Length - unshown.Length);
        return new WorldCoverageAnalysis(coverage, unshown);
    }
}
