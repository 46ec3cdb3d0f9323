/*
 * Builds a fresh list of review findings for scenes in the caller's order. Calculate drops ids the
 * dataset does not know and indexes the tags present in each remaining scene, optionally limited
 * to one input layer. It then appends findings in a fixed order: important-character gaps handed
 * to ImportantTagGapCalculator, scenes missing values for metrics expected to be complete, and
 * on-screen scenes whose POV is missing or absent. The POV tag set comes from every dataset scene,
 * not only the ordered ones.
 */
using System.Collections.Immutable;
using Elvoro.VisualCore.Analytics.Explore;
using Elvoro.VisualCore.Analytics.Review;
using Elvoro.VisualCore.Analytics.Timelines;

namespace Elvoro.VisualCore.Analytics.Diagnostics;

/// <summary>
/// POV health, missing values, and repeated-gap findings over a
/// scene sequence as it exists right now. Fresh per call; never cached.
/// </summary>
public static class StoryWarningCalculator
{
    /// <summary>
    /// A null sourceLayer counts presences from every layer. A null firstTerminalPositionByTag is
    /// replaced by an empty map.
    /// </summary>
    public static ImmutableArray<ReviewFinding> Calculate(
        AnalyticsDataset dataset,
        IReadOnlyList<Guid> orderedSceneIds,
        AnalyticsInputLayer? sourceLayer,
        IReadOnlySet<Guid> importantTagIds,
        IReadOnlyDictionary<Guid, int>? firstTerminalPositionByTag = null
    )
    {
        ArgumentNullException.ThrowIfNull(dataset);
        ArgumentNullException.ThrowIfNull(orderedSceneIds);
        ArgumentNullException.ThrowIfNull(importantTagIds);

        // Keeps the caller's order and silently skips ids absent from SceneById. Every later
        // position refers to this filtered array, so with ids [A, X, B] where X is unknown, B sits
        // at index 1.
        var scenes = orderedSceneIds
            .Where(dataset.SceneById.ContainsKey)
            .Select(sceneId => dataset.SceneById[sceneId])
            .ToArray();
        var builder = ImmutableArray.CreateBuilder<ReviewFinding>();
        var appearances = AppearanceIndices(dataset, scenes, sourceLayer);
        var povTagIds = dataset.Scenes
            .Where(scene => scene.PovTagId.HasValue)
            .Select(scene => scene.PovTagId!.Value)
            .ToHashSet();

        AddImportantTagGaps(
            dataset,
            scenes,
            appearances,
            povTagIds,
            importantTagIds,
            firstTerminalPositionByTag,
            builder
        );
        AddMetricGaps(dataset, scenes, builder);
        AddPovFindings(dataset, scenes, sourceLayer, povTagIds.Count > 0, builder);
        return builder.ToImmutable();
    }

    /// <summary>
    /// Maps each tag to the ascending 0-based indices of the filtered scenes where it is present.
    /// SceneTagIds returns distinct ids, so no index repeats within one list, and a tag that is
    /// never present gets no entry.
    /// </summary>
    private static Dictionary<Guid, List<int>> AppearanceIndices(
        AnalyticsDataset dataset,
        IReadOnlyList<AnalyticsSceneFacts> scenes,
        AnalyticsInputLayer? sourceLayer
    )
    {
        var result = new Dictionary<Guid, List<int>>();

        for (var index = 0; index < scenes.Count; index++)
        {
            var tagIds = SceneTagIds(dataset, scenes[index].SceneId, sourceLayer);
            foreach (var tagId in tagIds)
            {
                if (!result.TryGetValue(tagId, out var indices))
                    result[tagId] = indices = [];

                indices.Add(index);
            }
        }

        return result;
    }

    private static void AddImportantTagGaps(
        AnalyticsDataset dataset,
        IReadOnlyList<AnalyticsSceneFacts> scenes,
        IReadOnlyDictionary<Guid, List<int>> appearances,
        IReadOnlySet<Guid> povTagIds,
        IReadOnlySet<Guid> importantTagIds,
        IReadOnlyDictionary<Guid, int>? firstTerminalPositionByTag,
        ImmutableArray<ReviewFinding>.Builder findings
    )
    {
        // Only tags present in at least one filtered scene can qualify. Each must also have a
        // character profile, be a POV somewhere in the dataset, be in the important set and have a
        // tag record.
        var candidates = appearances.Keys
            .Where(tagId =>
                dataset.TagProfileById.TryGetValue(tagId, out var profile)
                && profile.IsCharacter
                && povTagIds.Contains(tagId)
                && importantTagIds.Contains(tagId)
                && dataset.TagById.ContainsKey(tagId)
            )
            .ToHashSet();
        if (candidates.Count == 0)
            return;

        // Reference positions are 1-based for display while the appearance lists stay 0-based, so
        // refs[i] is the scene at appearance index i.
        var refs = scenes
            .Select((scene, index) => new AffectedSceneRef(scene.SceneId, scene.Title, index + 1))
            .ToArray();
        var indices =
            appearances.ToDictionary(
                pair => pair.Key,
                pair => (IReadOnlyList<int>)pair.Value
            );

        // The type and name lookups fall back to null when TagById lacks the id.
        findings.AddRange(
            ImportantTagGapCalculator.Calculate(
                refs,
                indices,
                candidates,
                firstTerminalPositionByTag ?? EmptyTerminalPositions,
                tagId => dataset.TagById.TryGetValue(tagId, out var tag)
                    ? tag.TagTypeId
                    : null,
                tagId => dataset.TagById.TryGetValue(tagId, out var tag) ? tag.Name : null
            )
        );
    }

    /// <summary>
    /// Shared empty map used when the caller supplies no terminal positions; nothing here writes to
    /// it.
    /// </summary>
    private static readonly IReadOnlyDictionary<Guid, int>
        EmptyTerminalPositions = new Dictionary<Guid, int>();

    private static void AddMetricGaps(
        AnalyticsDataset dataset,
        IReadOnlyList<AnalyticsSceneFacts> scenes,
        ImmutableArray<ReviewFinding>.Builder findings
    )
    {
        foreach (var metric in dataset.Metrics.Where(metric => metric.ExpectedComplete))
        {
            // A scene counts as missing when none of its metric values carry this key. For
            // example, with three scenes where only the first has the value, the finding reads
            // "Name: 2 scenes are missing a value." with positions 2 and 3.
            var missing = scenes
                .Select((scene, index) => (Scene: scene, Position: index + 1))
                .Where(entry => entry.Scene.Metrics.All(value => value.MetricKeyId != metric.MetricKeyId))
                .Select(entry => new AffectedSceneRef(entry.Scene.SceneId, entry.Scene.Title, entry.Position))
                .ToImmutableArray();
            if (missing.Length == 0)
                continue;

            var count = missing.Length == 1 ? "1 scene is" : $"{missing.Length} scenes are";
            // Unlike POV findings, this one carries -1 as its scene index and empty tag ids, and
            // its target points the Arcs pane at the metric key.
            findings.Add(
                new ReviewFinding(
                    ReviewFindingKind.MetricGap,
                    $"{metric.Name}: {count} missing a value.",
                    Guid.Empty,
                    Guid.Empty,
                    -1,
                    missing,
                    new ReviewFindingTarget(
                        PaneTarget.Arcs,
                        MetricKeyId: metric.MetricKeyId
                    )
                )
            );
        }
    }

    private static void AddPovFindings(
        AnalyticsDataset dataset,
        IReadOnlyList<AnalyticsSceneFacts> scenes,
        AnalyticsInputLayer? sourceLayer,
        bool projectTracksPov,
        ImmutableArray<ReviewFinding>.Builder findings
    )
    {
        // Off-screen scenes are never checked. Each finding records the 0-based filtered position
        // as its scene index, while its affected ref carries no position.
        for (var index = 0; index < scenes.Count; index++)
        {
            var scene = scenes[index];
            if (!scene.OnScreen)
                continue;

            var affected = ImmutableArray.Create(
                new AffectedSceneRef(scene.SceneId, scene.Title, null)
            );
            if (scene.PovTagId is not Guid required)
            {
                // A POV-less scene is reported only when some scene in the
                // project has a POV; a project with no POV anywhere is left
                // untouched by this branch.
                if (projectTracksPov)
                    findings.Add(
                        new ReviewFinding(
                            ReviewFindingKind.MissingPov,
                            "No POV.",
                            Guid.Empty,
                            Guid.Empty,
                            index,
                            affected,
                            null
                        )
                    );
                continue;
            }

            // Presence uses the same layer filter as the appearance index. A POV tag present only
            // in another layer, or a scene with no moments at all, therefore yields PovNotPresent.
            var presenceTagIds = SceneTagIds(dataset, scene.SceneId, sourceLayer);
            if (presenceTagIds.Contains(required))
                continue;

            // An unknown POV tag is shown as "?" rather than skipped.
            var pov = dataset.TagById.TryGetValue(required, out var tag) ? tag.Name : "?";
            findings.Add(
                new ReviewFinding(
                    ReviewFindingKind.PovNotPresent,
                    "Told from \"" + pov + "\".",
                    required,
                    Guid.Empty,
                    index,
                    affected,
                    null
                )
            );
        }
    }

    private static ImmutableArray<Guid> SceneTagIds(
        AnalyticsDataset dataset,
        Guid sceneId,
        AnalyticsInputLayer? sourceLayer
    )
    {
        if (!dataset.MomentsBySceneId.TryGetValue(sceneId, out var moments))
            return ImmutableArray<Guid>.Empty;

        // With no layer every moment counts; otherwise only moments on the given layer do.
        // Distinct collapses repeats of a tag across moments.
        return moments
            .Where(moment => !sourceLayer.HasValue || moment.Layer == sourceLayer)
            .SelectMany(moment => moment.Presences)
            .Select(presence => presence.TagId)
            .Distinct()
            .ToImmutableArray();
    }
}
