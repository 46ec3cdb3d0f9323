/*
 * Chooses the section bands for a metric series of sceneCount scenes. Folder spans at the selected
 * depth are filtered, clamped to the scene range and sorted. If at least two remain they are used.
 * Otherwise, series of six or more scenes are cut into equal synthetic thirds or fifths, and
 * shorter series get no sections.
 */
using System.Collections.Immutable;
using Elvoro.VisualCore.Charts;

namespace Elvoro.VisualCore.Analytics.Metrics;

public static class MetricSectionSpanResolver
{
    public const int MinimumFolderSpansAtDepth = 2;
    public const int MinimumSceneCountForSyntheticSections = 6;
    public const int FifthsSceneCountThreshold = 15;

    public static ImmutableArray<MetricSectionSpan> Resolve(
        IReadOnlyList<IndexedHierarchySpan> folderSpans,
        int selectedDepth,
        int sceneCount)
    {
        ArgumentNullException.ThrowIfNull(folderSpans);
        ArgumentOutOfRangeException.ThrowIfNegative(sceneCount);
        if (sceneCount == 0)
        {
            return [];
        }

        // Spans lying wholly outside 0..sceneCount-1 are dropped before clamping and reversed ones
        // after it; overlapping spans are kept as they are.
        IndexedHierarchySpan[] validFolderSpans = [.. folderSpans
            .Where(span => span.Depth == selectedDepth
                && span.EndIndex >= 0
                && span.StartIndex < sceneCount)
            .Select(span =>
            {
                var clamped = span;
                clamped.StartIndex = Math.Clamp(span.StartIndex, 0, sceneCount - 1);
                clamped.EndIndex = Math.Clamp(span.EndIndex, 0, sceneCount - 1);
                return clamped;
            })
            .Where(span => span.EndIndex >= span.StartIndex)
            .OrderBy(span => span.StartIndex)];
        if (validFolderSpans.Length >= MinimumFolderSpansAtDepth)
        {
            return validFolderSpans
                .Select(span => new MetricSectionSpan(
                    span.Label,
                    span.StartIndex,
                    span.EndIndex,
                    span.FolderId))
                .ToImmutableArray();
        }

        if (sceneCount < MinimumSceneCountForSyntheticSections)
        {
            return [];
        }

        // Integer division spreads the remainder: 7 scenes in thirds give 0-1, 2-3 and 4-6,
        // labelled "Scenes 1-2", "Scenes 3-4" and "Scenes 5-7", with no gaps or overlaps.
        int sectionCount = sceneCount >= FifthsSceneCountThreshold ? 5 : 3;
        var builder = ImmutableArray.CreateBuilder<MetricSectionSpan>(sectionCount);
        for (int section = 0; section < sectionCount; section++)
        {
            int startIndex = sceneCount * section / sectionCount;
            int endIndex = (sceneCount * (section + 1) / sectionCount) - 1;
            string label = startIndex == endIndex
                ? $"Scene {startIndex + 1}"
                : $"Scenes {startIndex + 1}-{endIndex + 1}";
            builder.Add(new MetricSectionSpan(label, startIndex, endIndex));
        }

        // MoveToImmutable needs the builder filled to its capacity, and the loop adds exactly
        // sectionCount items.
        return builder.MoveToImmutable();
    }
}
