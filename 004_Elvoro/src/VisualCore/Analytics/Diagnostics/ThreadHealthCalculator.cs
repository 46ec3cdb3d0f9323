/*
 * Builds a health summary for each requested thread tag: the last scene it appears in, how many of
 * its plants are still open, and in how many focus-timeline routes it ends with an unpaid plant.
 * Calculate counts routes once for all requested tags through ComputeUnresolvedEndingCounts, then
 * runs each tag's reveal cadence through SummarizeAppearances. BuildHoverText turns one summary
 * into a single display line. At most maxRoutes routes are evaluated, and a flag records when more
 * were supplied.
 */
using System.Collections.Immutable;

using Elvoro.VisualCore.Analytics.Review;
using Elvoro.VisualCore.Analytics.Threads;
using Elvoro.VisualCore.Graph;
using Elvoro.VisualCore.Map;

namespace Elvoro.VisualCore.Analytics.Diagnostics;

public static class ThreadHealthCalculator
{
    public const int DefaultMaxRoutes = 64;

    public static IReadOnlyList<ThreadHealthSummary> Calculate(
        AnalyticsDataset dataset,
        MapTimelineFacts mapFacts,
        IReadOnlyList<Guid> ambientOrderedSceneIds,
        IEnumerable<FocusTimelineRoute> routes,
        IReadOnlyList<Guid> threadTagIds,
        int maxRoutes = DefaultMaxRoutes,
        AnalyticsInputLayer? sourceLayer = null)
    {
        ArgumentNullException.ThrowIfNull(dataset);
        ArgumentNullException.ThrowIfNull(mapFacts);
        ArgumentNullException.ThrowIfNull(ambientOrderedSceneIds);
        ArgumentNullException.ThrowIfNull(routes);
        ArgumentNullException.ThrowIfNull(threadTagIds);

        // With no tags, the routes are never enumerated.
        if (threadTagIds.Count == 0)
            return Array.Empty<ThreadHealthSummary>();

        // The set drives the per-route counting, but the result loop walks the original list, so a
        // duplicated id yields repeated summaries with the same counts.
        var requestedTagIds = threadTagIds.ToHashSet();
        var (signatures, totalRoutes, cap) = ComputeUnresolvedEndingCounts(
            dataset,
            mapFacts,
            ambientOrderedSceneIds,
            routes,
            requestedTagIds,
            maxRoutes,
            sourceLayer);

        var result = new List<ThreadHealthSummary>(threadTagIds.Count);
        foreach (var tagId in threadTagIds)
        {
            // An id missing from the dataset gets an empty name instead of failing.
            var tagName = dataset.TagById.TryGetValue(tagId, out var tag)
                ? tag.Name
                : string.Empty;
            var appearances = ThreadTimelineCalculator.RevealCadence(
                dataset,
                ambientOrderedSceneIds,
                tagId,
                sourceLayer);
            var (lastAppearance, openPlantCount) = SummarizeAppearances(appearances);
            // A tag with no appearances has null scene fields. Every requested tag has a
            // signatures entry, so the ending count is at least zero.
            result.Add(new ThreadHealthSummary(
                tagId,
                tagName,
                lastAppearance?.SceneIndex,
                lastAppearance?.SceneId,
                lastAppearance?.SceneTitle,
                openPlantCount,
                signatures.GetValueOrDefault(tagId),
                totalRoutes,
                cap));
        }

        return result;
    }

    public static ((int SceneIndex, Guid SceneId, string SceneTitle)? LastAppearance, int OpenPlantCount) SummarizeAppearances(
        IReadOnlyList<ThreadSceneAppearance> appearances)
    {
        ArgumentNullException.ThrowIfNull(appearances);
        if (appearances.Count == 0)
            return (null, 0);

        // A plant opens a slot and a payoff closes one only while any are open, so an early payoff
        // is ignored. For example, Payoff, Plant, Plant, Payoff gives 0, 1, 2, 1, so the result is
        // 1.
        var openPlants = 0;
        foreach (var appearance in appearances)
        {
            foreach (var beat in appearance.BeatRoles)
            {
                if (beat.Role == AnalyticsThreadRole.Plant)
                    openPlants++;
                else if (beat.Role == AnalyticsThreadRole.Payoff && openPlants > 0)
                    openPlants--;
            }
        }

        // The final list element is reported as the last appearance, so the caller's ordering
        // decides which scene that is.
        var last = appearances[^1];
        return ((last.SceneIndex, last.SceneId, last.SceneTitle), openPlants);
    }

    public static (Dictionary<Guid, int> Signatures, int TotalRoutes, bool Capped)
        ComputeUnresolvedEndingCounts(
            AnalyticsDataset dataset,
            MapTimelineFacts mapFacts,
            IReadOnlyList<Guid> ambientOrderedSceneIds,
            IEnumerable<FocusTimelineRoute> routes,
            IReadOnlySet<Guid> requestedTagIds,
            int maxRoutes = DefaultMaxRoutes,
            AnalyticsInputLayer? sourceLayer = null)
    {
        ArgumentNullException.ThrowIfNull(dataset);
        ArgumentNullException.ThrowIfNull(mapFacts);
        ArgumentNullException.ThrowIfNull(ambientOrderedSceneIds);
        ArgumentNullException.ThrowIfNull(routes);
        ArgumentNullException.ThrowIfNull(requestedTagIds);

        // Taking one route past the limit detects overflow without enumerating the rest. With 64,
        // a 65th route sets the flag and is removed, leaving 64.
        var capped = routes.Take(maxRoutes + 1).ToList();
        var wasCapped = capped.Count > maxRoutes;
        if (wasCapped)
            capped.RemoveAt(maxRoutes);

        // Duplicate focus ids make ToDictionary throw.
        var sceneIdsByFocusId = mapFacts.Focuses.ToDictionary(
            focus => focus.FocusId,
            focus => focus.SceneDataIds);
        // Seeding every requested tag with zero lets the increment below index safely and reports
        // zero for tags that are never flagged.
        var signatures = requestedTagIds.ToDictionary(tagId => tagId, _ => 0);

        foreach (var route in capped)
        {
            // Focus ids unknown to the map are skipped, and the hash set merges scenes shared by
            // several focuses.
            var includedSceneIds = route.IncludedFocusIds
                .Where(sceneIdsByFocusId.ContainsKey)
                .SelectMany(focusId => (IEnumerable<Guid>)sceneIdsByFocusId[focusId])
                .ToHashSet();
            // Scenes are put back into ambient order, and any scene absent from that order is
            // dropped.
            var orderedIncludedSceneIds = ambientOrderedSceneIds
                .Where(includedSceneIds.Contains)
                .ToArray();
            // Distinct makes a route count at most once per tag, however many unpaid plants it
            // leaves.
            var unresolvedTagIds = ChekhovWarningCalculator.CalculateReviewFindings(
                    dataset,
                    orderedIncludedSceneIds,
                    sourceLayer)
                .Where(finding => finding.Kind == ReviewFindingKind.UnpaidPlant)
                .Select(finding => finding.TagId)
                .Where(requestedTagIds.Contains)
                .Distinct();
            foreach (var tagId in unresolvedTagIds)
                signatures[tagId] += 1;
        }

        return (signatures, capped.Count, wasCapped);
    }

    public static string BuildHoverText(ThreadHealthSummary summary)
    {
        ArgumentNullException.ThrowIfNull(summary);
        // The stored index is zero-based, so index 0 displays as "s1".
        var lastText = summary.LastAppearanceSceneIndex is { } index
            ? $"Last: s{index + 1}  {summary.LastAppearanceSceneTitle}"
            : "Never appears";
        var openPlantsText = summary.OpenPlantCount switch
        {
            0 => "no open plants",
            1 => "1 open plant",
            _ => $"{summary.OpenPlantCount} open plants",
        };
        // For example, 3 unresolved with 64 capped routes reads "unresolved in 3 of 64+ endings".
        var unresolvedText = summary.UnresolvedEndingCount == 0
            ? "resolved in every ending"
            : $"unresolved in {summary.UnresolvedEndingCount} of " +
              $"{(summary.EndingCountCapped ? $"{summary.TotalEndingCount}+" : summary.TotalEndingCount.ToString())} endings";

        return $"{lastText}  ·  {openPlantsText}  ·  {unresolvedText}";
    }
}
