/*
 * Computes, from a told order and a story-time order of scene ids, which scenes are told out of
 * story-time order, and places them on two normalized axes. Both input lists are reduced to known,
 * distinct ids present in both orders. Each told scene is then compared pairwise with every other
 * to collect the scenes it crosses. Only crossing scenes get dense ranks on each axis, scaled to
 * the range 0 to 1.
 */
namespace Elvoro.VisualCore.Analytics.Timelines;

/// <summary>
/// Finds the scenes whose told order and story-time order disagree, and places them on
/// two dense axes: one ordered by telling, one ordered by story time. Both axes are
/// rescaled to the same extent, so a line changes slope wherever story time and telling
/// change relative order.
/// </summary>
public static class DualAxisCrossingCalculator
{
    /// <summary>
    /// Builds the story-to-told projection.
    /// </summary>
    /// <param name="dataset">Resolved analytics dataset.</param>
    /// <param name="toldSceneIds">Branch-filtered told order.</param>
    /// <param name="storyTimeSceneIds">Branch-filtered story-time order.</param>
    /// <returns>Dual-axis crossing projection.</returns>
    public static DualAxisCrossingProjection Calculate(
        AnalyticsDataset dataset,
        IReadOnlyList<Guid> toldSceneIds,
        IReadOnlyList<Guid> storyTimeSceneIds)
    {
        ArgumentNullException.ThrowIfNull(dataset);
        ArgumentNullException.ThrowIfNull(toldSceneIds);
        ArgumentNullException.ThrowIfNull(storyTimeSceneIds);

        // With no story-time ids nothing can be compared, so the shared empty projection is
        // returned. An empty told list still reaches the code below and yields a projection with
        // no scenes.
        if (storyTimeSceneIds.Count == 0)
        {
            return DualAxisCrossingProjection.Empty;
        }

        var uniqueStoryIds = DistinctKnownIds(dataset, storyTimeSceneIds);
        var storyOrder = uniqueStoryIds
            .Select((sceneId, index) => new
            {
                SceneId = sceneId,
                Index = index
            })
            .ToDictionary(entry => entry.SceneId, entry => entry.Index);
        // Told ids are limited to scenes that also have a story-time position, so every later
        // lookup into commonStoryOrder succeeds.
        var uniqueToldIds = DistinctKnownIds(dataset, toldSceneIds).Where(storyOrder.ContainsKey).ToArray();
        var toldOrder = uniqueToldIds
            .Select((sceneId, index) => new
            {
                SceneId = sceneId,
                Index = index
            })
            .ToDictionary(entry => entry.SceneId, entry => entry.Index);

        // Story order is reindexed over only the shared scenes, so story ranks are contiguous and
        // directly comparable with told ranks.
        var commonStoryOrder = uniqueStoryIds
            .Where(toldOrder.ContainsKey)
            .ToArray()
            .Select((sceneId, index) => new
            {
                SceneId = sceneId,
                Index = index
            })
            .ToDictionary(entry => entry.SceneId, entry => entry.Index);
        // Scene references are built once, indexed like uniqueToldIds, so the inner loop can reuse
        // them by index.
        var refs = uniqueToldIds
            .Select(sceneId => new DualAxisSceneRef(
                sceneId,
                dataset.SceneById[sceneId].Title))
            .ToArray();
        var candidates = new List<(
            Guid SceneId,
            int UniqueToldOrder,
            int UniqueStoryOrder,
            System.Collections.Immutable.ImmutableArray<DualAxisSceneRef> EarlierInTellingButLaterInStoryTime,
            System.Collections.Immutable.ImmutableArray<DualAxisSceneRef> LaterInTellingButEarlierInStoryTime)>(uniqueToldIds.Length);

        for (var index = 0; index < uniqueToldIds.Length; index++)
        {
            var sceneId = uniqueToldIds[index];
            var storyIndex = commonStoryOrder[sceneId];
            var earlierInTelling = System.Collections.Immutable.ImmutableArray.CreateBuilder<DualAxisSceneRef>();
            var laterInStory = System.Collections.Immutable.ImmutableArray.CreateBuilder<DualAxisSceneRef>();

            // This is a quadratic pass. For told A,B,C with story B,A,C, scene A (told 0, story 1)
            // collects B as later in telling but earlier in story. Scene B collects A as earlier
            // in telling but later in story.
            for (var otherIndex = 0; otherIndex < uniqueToldIds.Length; otherIndex++)
            {
                if (otherIndex < index && commonStoryOrder[uniqueToldIds[otherIndex]] > storyIndex)
                {
                    earlierInTelling.Add(refs[otherIndex]);
                    continue;
                }

                if (otherIndex > index && commonStoryOrder[uniqueToldIds[otherIndex]] < storyIndex)
                {
                    laterInStory.Add(refs[otherIndex]);
                }
            }

            // Scenes that cross no other scene are left out, so the projection holds only the
            // scenes that break the agreement between the two orders.
            if (earlierInTelling.Count != 0 || laterInStory.Count != 0)
            {
                candidates.Add((
                    sceneId,
                    index,
                    storyIndex,
                    earlierInTelling.ToImmutable(),
                    laterInStory.ToImmutable()));
            }
        }

        var densePositionCandidates = candidates
            .OrderBy(entry => entry.UniqueToldOrder)
            .ToList();
        var denseToldPositions = densePositionCandidates
            .Select((entry, position) => new
            {
                SceneId = entry.SceneId,
                Position = position
            })
            .ToDictionary(entry => entry.SceneId, entry => entry.Position);
        // The story axis reranks the same candidates by story order. In the A,B,C example, A gets
        // told position 0 and story position 1, while B gets the reverse, so their lines cross.
        var denseStoryPositions = densePositionCandidates
            .OrderBy(entry => entry.UniqueStoryOrder)
            .Select((entry, position) => new
            {
                SceneId = entry.SceneId,
                Position = position
            })
            .ToDictionary(entry => entry.SceneId, entry => entry.Position);
        var scenes = System.Collections.Immutable.ImmutableArray.CreateBuilder<DualAxisScene>(densePositionCandidates.Count);

        foreach (var candidate in densePositionCandidates)
        {
            scenes.Add(new DualAxisScene(
                candidate.SceneId,
                dataset.SceneById[candidate.SceneId].Title,
                candidate.UniqueToldOrder,
                candidate.UniqueStoryOrder,
                DensePosition(denseToldPositions[candidate.SceneId], densePositionCandidates.Count),
                DensePosition(denseStoryPositions[candidate.SceneId], densePositionCandidates.Count),
                candidate.EarlierInTellingButLaterInStoryTime,
                candidate.LaterInTellingButEarlierInStoryTime));
        }

        // The third argument is the count of told scenes compared, not the number of scenes
        // returned; the fourth is the number of crossing scenes.
        return new DualAxisCrossingProjection(
            scenes.ToImmutable(),
            HasStoryTime: true,
            uniqueToldIds.Length,
            candidates.Count);
    }

    /// <summary>
    /// Unknown ids are dropped before deduplication, and the first occurrence of each id keeps its
    /// place in the order.
    /// </summary>
    private static Guid[] DistinctKnownIds(
        AnalyticsDataset dataset,
        IReadOnlyList<Guid> sceneIds)
    {
        return sceneIds
            .Where(dataset.SceneById.ContainsKey)
            .Distinct()
            .ToArray();
    }

    /// <summary>
    /// Maps a rank to the range 0 to 1. For example, rank 2 of 5 gives 2/4 = 0.5. A single
    /// candidate is centered at 0.5, which also avoids dividing by zero.
    /// </summary>
    private static double DensePosition(int index, int count)
    {
        return count > 1
            ? index / (double)(count - 1)
            : 0.5;
    }
}
