/*
 * Builds per-scene word counts in the caller's scene order, skipping ids the dataset lacks, and
 * counting each scene's manuscript text.
 */
using System.Collections.Immutable;
using Elvoro.VisualCore.Text;

namespace Elvoro.VisualCore.Analytics.Draft;

public sealed record SceneWordCount(Guid SceneId, string Title, int WordCount, bool IsDraftSourced);

public static class SceneWordCountCalculator
{
    /// <summary>
    /// An id listed twice yields two entries; an empty id list yields an empty array.
    /// </summary>
    public static ImmutableArray<SceneWordCount> Calculate(AnalyticsDataset dataset, IReadOnlyList<Guid> orderedSceneIds) =>
        orderedSceneIds
            .Where(dataset.SceneById.ContainsKey)
            .Select(sceneId => dataset.SceneById[sceneId])
            .Select(scene => new SceneWordCount(scene.SceneId, scene.Title, WordCounter.Count(scene.ManuscriptText), scene.IsDraftSourced))
            .ToImmutableArray();
}
