/*
 * Finds long absences of important tags from the manuscript and reports each as a review finding
 * aimed at the Presence pane. For every important tag, adjacent entries of its appearance list
 * become gap sizes; gaps below the threshold are discarded, gaps starting at or past the tag's
 * first terminal index are suppressed, and each remaining gap yields one finding listing the
 * skipped scenes. Appearance values serve as indices into the scenes list, which supplies titles
 * and affected-scene references.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using Elvoro.VisualCore.Analytics.Review;

namespace Elvoro.VisualCore.Analytics.Diagnostics;

/// Important Tag gap (diagnostic): a Tag marked important whose gap between
/// adjacent scene appearances in Manuscript order is at least 8 skipped
/// scenes. Only the scenes strictly between the two appearances count.
/// A stretch that starts at or after the tag's first terminal index is
/// suppressed.
public static class ImportantTagGapCalculator
{
    public const int ImportantTagGapThreshold = 8;

    public static ImmutableArray<ReviewFinding> Calculate(
        IReadOnlyList<AffectedSceneRef> scenes,
        IReadOnlyDictionary<Guid, IReadOnlyList<int>> appearancesByTagId,
        IReadOnlySet<Guid> importantTagIds,
        IReadOnlyDictionary<Guid, int> firstTerminalIndexByTagId,
        Func<Guid, Guid?> resolveTagTypeId)
    {
        // This overload supplies a name resolver that returns null for every tag, so its messages
        // use the unnamed "Important Tag" wording.
        return Calculate(scenes, appearancesByTagId, importantTagIds, firstTerminalIndexByTagId, resolveTagTypeId, _ => null);
    }

    /// <param name="resolveTagName">callers supply the Tag name;
    /// null or blank names produce the generic "Important Tag"
    /// wording rather than the quoted-name form.</param>
    public static ImmutableArray<ReviewFinding> Calculate(
        IReadOnlyList<AffectedSceneRef> scenes,
        IReadOnlyDictionary<Guid, IReadOnlyList<int>> appearancesByTagId,
        IReadOnlySet<Guid> importantTagIds,
        IReadOnlyDictionary<Guid, int> firstTerminalIndexByTagId,
        Func<Guid, Guid?> resolveTagTypeId,
        Func<Guid, string?> resolveTagName)
    {
        ArgumentNullException.ThrowIfNull(scenes);
        ArgumentNullException.ThrowIfNull(appearancesByTagId);
        ArgumentNullException.ThrowIfNull(importantTagIds);
        ArgumentNullException.ThrowIfNull(firstTerminalIndexByTagId);
        ArgumentNullException.ThrowIfNull(resolveTagTypeId);
        ArgumentNullException.ThrowIfNull(resolveTagName);

        ImmutableArray<ReviewFinding>.Builder findings = ImmutableArray.CreateBuilder<ReviewFinding>();
        foreach (Guid tagId in importantTagIds)
        {
            // A gap needs two appearances, so tags with no entry or a single appearance produce
            // nothing.
            if (!appearancesByTagId.TryGetValue(tagId, out IReadOnlyList<int>? appearances) || appearances.Count < 2)
            {
                continue;
            }

            // Tags without a terminal index get int.MaxValue, so none of their gaps is suppressed.
            int fullSpanSuppressionThreshold = firstTerminalIndexByTagId.GetValueOrDefault(tagId, int.MaxValue);

            List<(int startPosition, int endPosition, int gapScenes, bool isFullSpan)> stretches = new();
            for (int i = 1; i < appearances.Count; i++)
            {
                int startPosition = appearances[i - 1];
                int endPosition = appearances[i];
                // Only scenes strictly between the two appearances count: appearances at 3 and 12
                // give 12 - 3 - 1 = 8 skipped scenes, which meets the threshold.
                int gapScenes = endPosition - startPosition - 1;
                if (gapScenes >= ImportantTagGapThreshold)
                {
                    // Suppression compares the first skipped scene to the terminal index: with a
                    // first terminal index of 4, a gap starting after scene 3 has its first
                    // skipped scene at 4 and is dropped.
                    bool isFullSpan = startPosition + 1 >= fullSpanSuppressionThreshold;
                    stretches.Add((startPosition, endPosition, gapScenes, isFullSpan));
                }
            }

            foreach ((int startPosition, int endPosition, int gapScenes, _)
                     in stretches.Where(stretch => !stretch.isFullSpan))
            {
                // Skip and Take select exactly the skipped scenes, positions 4 through 11 in the
                // example above.
                ImmutableArray<AffectedSceneRef> affected = scenes
                    .Skip(startPosition + 1)
                    .Take(gapScenes)
                    .ToImmutableArray();
                string populatedName = resolveTagName(tagId) is { } tagName && !string.IsNullOrWhiteSpace(tagName)
                    ? $"Important Tag \"{tagName}\""
                    : "Important Tag";
                // Titles are read by direct indexing, so every appearance position must be a valid
                // index into scenes.
                findings.Add(new ReviewFinding(
                    Kind: ReviewFindingKind.ImportantTagGap,
                    Message: $"{populatedName}: {gapScenes} scenes between " +
                               $"\"{scenes[startPosition].SceneTitle}\" and \"{scenes[endPosition].SceneTitle}\".",
                    TagId: tagId,
                    RelatedTagId: Guid.Empty,
                    SceneIndex: startPosition,
                    AffectedScenes: affected,
                    Target: new ReviewFindingTarget(PaneTarget.Presence, null, null, resolveTagTypeId(tagId), FocusTagIds: ImmutableArray.Create(tagId))));
            }
        }

        return findings.ToImmutable();
    }
}
