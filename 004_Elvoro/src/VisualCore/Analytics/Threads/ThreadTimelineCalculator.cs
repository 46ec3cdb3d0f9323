/*
 * Lists, in the order of orderedSceneIds, the scenes whose moments carry a given tag. Both public
 * methods run over SelectedScenes, which resolves each id, filters the scene's moments by the
 * optional layer and passes along the scene's position. Appearances keeps the labels of the tagged
 * moments. RevealCadence keeps each tagged moment's full label, its role for the tag and its
 * layer. Scenes with no tagged moments are left out of both results.
 */
using System.Collections.Immutable;

namespace Elvoro.VisualCore.Analytics.Threads;

public static class ThreadTimelineCalculator
{
    public static ImmutableArray<SceneAppearance> Appearances(
        AnalyticsDataset dataset,
        IReadOnlyList<Guid> orderedSceneIds,
        Guid tagId,
        AnalyticsInputLayer? sourceLayer)
    {
        var result = ImmutableArray.CreateBuilder<SceneAppearance>();

        foreach (var (scene, sceneIndex, selectedMoments) in
            SelectedScenes(dataset, orderedSceneIds, sourceLayer))
        {
            var beatTitles = selectedMoments
                .Where(moment => ContainsTag(moment, tagId))
                .Select(moment => moment.Label)
                .ToImmutableArray();

            // Dropping empty scenes means the SceneIndex values in the result can skip numbers.
            if (!beatTitles.IsEmpty)
            {
                result.Add(new SceneAppearance(
                    sceneIndex,
                    scene.SceneId,
                    scene.Title,
                    beatTitles));
            }
        }

        return result.ToImmutable();
    }

    public static ImmutableArray<ThreadSceneAppearance> RevealCadence(
        AnalyticsDataset dataset,
        IReadOnlyList<Guid> orderedSceneIds,
        Guid tagId,
        AnalyticsInputLayer? sourceLayer)
    {
        var result = ImmutableArray.CreateBuilder<ThreadSceneAppearance>();

        foreach (var (scene, sceneIndex, selectedMoments) in
            SelectedScenes(dataset, orderedSceneIds, sourceLayer))
        {
            // Takes the first role entry for this tag; the role is null when the moment has no
            // entry for it.
            var beatRoles = selectedMoments
                .Where(moment => ContainsTag(moment, tagId))
                .Select(moment => new ThreadRoleMoment(
                    moment.FullLabel,
                    moment.Roles
                        .FirstOrDefault(role => role.TagId == tagId)
                        ?.Role,
                    moment.Layer))
                .ToImmutableArray();

            if (!beatRoles.IsEmpty)
            {
                result.Add(new ThreadSceneAppearance(
                    sceneIndex,
                    scene.SceneId,
                    scene.Title,
                    beatRoles));
            }
        }

        return result.ToImmutable();
    }

    private static IEnumerable<(AnalyticsSceneFacts Scene, int SceneIndex, IEnumerable<AnalyticsMoment> Moments)>
        SelectedScenes(
            AnalyticsDataset dataset,
            IReadOnlyList<Guid> orderedSceneIds,
            AnalyticsInputLayer? sourceLayer)
    {
        // SceneIndex is the position in orderedSceneIds, counted before unknown ids are skipped:
        // for ids [a, x, b] with x unknown, b gets index 2.
        for (var sceneIndex = 0; sceneIndex < orderedSceneIds.Count; sceneIndex++)
        {
            var sceneId = orderedSceneIds[sceneIndex];
            if (!dataset.SceneById.TryGetValue(sceneId, out var scene))
            {
                continue;
            }

            // A known scene with no moments entry yields an empty sequence, which both callers
            // then drop.
            var moments = dataset.MomentsBySceneId.GetValueOrDefault(
                sceneId,
                ImmutableArray<AnalyticsMoment>.Empty);
            // A null sourceLayer keeps moments of every layer. Otherwise only moments of that
            // layer pass, filtered lazily when the caller enumerates them.
            var selectedMoments = sourceLayer switch
            {
                { } layer => moments.Where(moment => moment.Layer == layer),
                null => moments
            };

            yield return (scene, sceneIndex, selectedMoments);
        }
    }

    /// <summary>
    /// A moment carries the tag when any of its presences has that TagId.
    /// </summary>
    private static bool ContainsTag(AnalyticsMoment moment, Guid tagId) =>
        moment.Presences.Any(presence => presence.TagId == tagId);
}
