/*
 * Builds the metrics side of the beta-reading results: it rebuilds the tab pages, filters feedback
 * buckets by layer, offers the layer dropdown, and turns metric scores into averaged overview rows
 * and a one-line summary of facts. RebuildPages is the entry point. It saves what the old comments
 * page showed, builds fresh pages, and restores the active tab by key. BuildMetricsOverview
 * produces an "All" section plus one section per feedback group, or per group and timeline. Each
 * section goes through BuildMetricOverviewSection and the averaging helpers. Coverage figures read
 * the shared filter fields for level, route, selected groups and hidden readers.
 */
using System.Text.Json;
using Avalonia;
using CommunityToolkit.Mvvm.ComponentModel;
using Elvoro.AppDomain.BetaReading;
using Elvoro.AppDomain.Metrics;
using Elvoro.AppDomain.Project;
using Elvoro.AppDomain.Workspace.Items.Scenes;
using Elvoro.AppDomain.Workspace.Items.Scenes.Data;
using Elvoro.AvaloniaUI.Shell;
using Elvoro.Core.Ids;
using Elvoro.Persistence.Interfaces;

namespace Elvoro.AvaloniaUI.BetaReading.ViewModels;

public partial class BetaReadingViewModel : NavigableSectionViewModel
{
    private void RebuildPages(IReadOnlyList<FeedbackBucket> buckets, IReadOnlyList<string> scopedReaders)
    {
        // State is captured before Pages.Clear, because clearing drops the old comments page whose
        // expanded groups and selected node must carry over.
        var previousKey = ActivePage?.Key;
        var previousComments = Pages.OfType<BetaCommentsPageVm>().FirstOrDefault();
        // Maps each group key to its expanded flag so the new comments page can reopen the same
        // groups. Group keys must be unique across all subtrees, or ToDictionary throws. With no
        // previous comments page the map is empty.
        var previousOpenGroups = previousComments?
            .Nodes
            .SelectMany(node => node.GroupsInSubtree)
            .ToDictionary(group => group.Key, group => group.IsExpanded)
            ?? [];
        // The field is only overwritten when a comments page existed, so a rebuild without one
        // keeps the last known selection.
        if (previousComments is not null)
            _commentsNodeKey = previousComments.SelectedNodeKey;

        Pages.Clear();
        var metricsPage = BuildMetricsPage(buckets, scopedReaders);
        var commentsPage = BuildCommentsPage(buckets, scopedReaders, previousOpenGroups);
        var keyPointsPage = GroupSummary is null ? null : new BetaKeyPointsPageVm(GroupSummary);

        var retentionReading = BuildRetentionReading(buckets, _resultsLevelKey);

        // The order of these adds sets the tab order: retention, metrics, key points, then
        // comments. Pages that came back null are left out.
        if (retentionReading is not null) Pages.Add(retentionReading);
        if (metricsPage is not null) Pages.Add(metricsPage);
        if (keyPointsPage is not null) Pages.Add(keyPointsPage);
        if (commentsPage is not null) Pages.Add(commentsPage);

        // Reselects the tab that has the same key as before, otherwise the first tab. This is null
        // when no pages were built.
        ActivePage = Pages.FirstOrDefault(page => page.Key == previousKey) ?? Pages.FirstOrDefault();
        // The page list changed in place, so these derived properties are raised by hand.
        OnPropertyChanged(nameof(HasPages));
        OnPropertyChanged(nameof(HasMultiplePages));
        OnPropertyChanged(nameof(PageTabs));
    }

    private static IReadOnlyList<FeedbackBucket> BucketsAtLevel(
        IReadOnlyList<FeedbackBucket> buckets,
        string levelKey)
    {
        // No level means "all layers" — the whole-document view.
        if (string.IsNullOrWhiteSpace(levelKey))
            return buckets;

        // The match ignores case, so a bucket at level "Chapter" is kept for the key "chapter".
        return buckets.Where(bucket => string.Equals(
            bucket.Target.LevelName,
            levelKey,
            StringComparison.OrdinalIgnoreCase)).ToList();
    }

    /// <summary>Build the level dropdown from the levels that actually have answered
    /// feedback — never hard-coded. "All layers" is offered too, but only when more than one
    /// layer was answered; with a single layer it would be a pointless duplicate.</summary>
    private static BetaLevelSelectorVm BuildLevelSelector(
        IReadOnlyList<FeedbackBucket> buckets,
        string selectedKey,
        Action<string> onChanged,
        bool includeAllLayers = true)
    {
        // Only available targets with a non-blank level name count. Distinct ignores case and
        // keeps the first spelling seen.
        var levels = buckets
            .Where(bucket => bucket.Target.IsAvailable)
            .Select(bucket => bucket.Target.LevelName)
            .Where(level => !string.IsNullOrWhiteSpace(level))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        var choices = new List<BetaLevelChoice>();
        if (includeAllLayers && levels.Count > 1)
        {
            // The empty key means all layers, which matches the blank-key shortcut in
            // BucketsAtLevel.
            choices.Add(new BetaLevelChoice(string.Empty, "All layers",
                "Keep feedback from every answered layer visible."));
        }

        choices.AddRange(levels.Select(level =>
            new BetaLevelChoice(level, level, $"Show feedback answered at {level.ToLowerInvariant()}.")));

        // This fallback keeps the dropdown from ever being empty, even with no layered answers.
        if (choices.Count == 0)
        {
            choices.Add(new BetaLevelChoice(string.Empty, "All layers",
                "No layer-specific answers are available."));
        }

        return new BetaLevelSelectorVm(choices, selectedKey, onChanged);
    }

    private void ApplySelectedMetric(Guid metricKeyId)
    {
        // An unchanged metric skips the summary rebuild.
        if (_selectedMetricKeyId == metricKeyId)
            return;

        _selectedMetricKeyId = metricKeyId;
        RebuildSummary();
    }

    private void ApplyMetricsView(BetaMetricsViewTab view)
    {
        // Only the tab choice is stored here. Nothing is rebuilt.
        _selectedMetricsView = view;
    }

    private BetaMetricsOverviewVm BuildMetricsOverview(
        IReadOnlyList<FeedbackBucket> buckets,
        IReadOnlyList<string> scopedReaders)
    {
        var entries = buckets.SelectMany(bucket => bucket.Entries).ToList();
        var special = new List<BetaMetricOverviewSectionVm>
        {
            BuildMetricOverviewSection("All", buckets)
        };

        // Distinct leaves one entry per group; entries with no group share Guid.Empty.
        var groupIds = entries.Select(entry => entry.FeedbackGroupId).Distinct().ToList();
        // Keep the timeline in the heading until the displayed response data is scoped to exactly one
        // timeline; a single group in several timelines must not look like one combined result.
        var includeTimeline = entries.Select(entry => entry.StoryRouteId).Distinct().Count() > 1;
        foreach (var groupId in groupIds)
        {
            var groupEntries = entries.Where(entry => entry.FeedbackGroupId == groupId).ToList();
            // A group missing from ResultsGroupChoices gets "Unassigned" for Guid.Empty, else a
            // generic label.
            var groupLabel = ResultsGroupChoices.FirstOrDefault(choice => choice.GroupId == groupId)?.Label
                ?? (groupId == Guid.Empty ? "Unassigned" : "Feedback group");
            foreach (var routeId in groupEntries.Select(entry => entry.StoryRouteId).Distinct().ToList())
            {
                var scopeLabel = groupLabel;
                if (includeTimeline)
                    scopeLabel += " · " + (TimelineFilterChoices.FirstOrDefault(choice => choice.StoryRouteId == routeId)?.Label
                        ?? (routeId == Guid.Empty ? NoTimelineLabel : "Timeline"));

                // Narrows the buckets to the entries of this one group and route, giving each
                // section its own averages.
                var buckets2 = NarrowBuckets(buckets, entry => entry.FeedbackGroupId == groupId && entry.StoryRouteId == routeId);
                special.Add(BuildMetricOverviewSection(scopeLabel, buckets2));
            }
        }

        // Sections with no metric rows are dropped, and that can include "All".
        return new BetaMetricsOverviewVm(
            BuildOverviewFactsText(entries, scopedReaders.Count),
            special.Where(section => section.HasMetricRows).ToList());
    }

    private BetaMetricOverviewSectionVm BuildMetricOverviewSection(string scopeLabel, IReadOnlyList<FeedbackBucket> buckets)
    {
        // Builds one row per registry metric and skips metrics with no scores in these buckets.
        // Averages show one decimal place, and the range text shows the metric's min and max.
        var rows = _project.LibraryManager.MetricRegistry.Keys.Items
            .Select(key =>
            {
                var average = OverallMetricAverage(buckets, key.Id.Value);
                var scoreCount = MetricScoreCount(buckets, key.Id.Value);
                return (Label: key.Name, Minimum: key.Min, Maximum: key.Max, Average: average, Count: scoreCount);
            })
            .Where(row => row.Count > 0)
            .Select(row => new BetaMetricOverviewRowVm(
                row.Label,
                row.Average is null ? "No responses" : row.Average.Value.ToString("0.#"),
                row.Count == 1 ? "1 response" : $"{row.Count:N0} responses",
                row.Average is null ? 0d : MetricScaleFill(row.Average.Value, row.Minimum, row.Maximum),
                $"{row.Minimum:0.#}–{row.Maximum:0.#}"))
            .ToList();
        return new BetaMetricOverviewSectionVm(scopeLabel, rows);
    }

    private static double? OverallMetricAverage(IReadOnlyList<FeedbackBucket> buckets, Guid metricKeyId)
    {
        // Averages the per-bucket averages, so each bucket weighs the same. For example, bucket
        // averages of 2 (one score) and 4 (three scores) give 3, not 3.5. With no scored bucket
        // the result is null.
        var values = buckets.Select(bucket => Average(bucket.AggregateEntries, metricKeyId)).Where(average => average is not null).Select(average => average!.Value).ToList();
        return values.Count == 0 ? null : values.Average();
    }

    private static double MetricScaleFill(double average, double minimum, double maximum) =>
        maximum > minimum ? Math.Clamp((average - minimum) / (maximum - minimum), 0, 1) : 0;

    private static int MetricScoreCount(IReadOnlyList<FeedbackBucket> buckets, Guid metricKeyId) =>
        buckets.SelectMany(bucket => bucket.AggregateEntries)
            .SelectMany(entry => entry.MetricScores)
            .Count(score => score.MetricKeyId == metricKeyId);

    private static int UnfilteredMetricScoreCount(IReadOnlyList<FeedbackBucket> buckets, Guid metricKeyId) =>
        buckets.SelectMany(bucket => bucket.AllEntries)
            .SelectMany(entry => entry.MetricScores)
            .Count(score => score.MetricKeyId == metricKeyId);

    private string BuildOverviewFactsText(
        IReadOnlyList<BetaFeedbackEntry> entries,
        int readerCount)
    {
        // A result looks like "3 readers · 12 responses · 5 of 8 scenes have feedback · …", with
        // the parts joined by " · ".
        var (covered, total, noun) = ComputeCoverage();
        // Only entries with a non-blank comment are counted. Marked passages come from
        // ScopedAnnotations and are added to the same total.
        var commentCount = entries.Count(entry => !string.IsNullOrWhiteSpace(entry.Comment));
        var markerCount = ScopedAnnotations(_resultsSelectedGroupIds, false).Count;
        var totalItems = commentCount + markerCount;
        // The total wording is singular for exactly one marker, plural for more, and has no marker
        // clause when there are none.
        var totalText = markerCount == 1
            ? BetaFeedbackCountText.Comments(totalItems) + " including 1 marked passage"
            : markerCount != 0
                ? $"{BetaFeedbackCountText.Comments(totalItems)} including {markerCount:N0} marked passages"
                : BetaFeedbackCountText.Comments(totalItems);

        string[] parts =
        [
            readerCount == 1 ? "1 reader" : $"{readerCount:N0} readers",
            entries.Count == 1 ? "1 response" : $"{entries.Count:N0} responses",
            $"{covered:N0} of {total:N0} {noun} have feedback",
            totalText
        ];

        return string.Join(" · ", parts);
    }

    private (int Covered, int Total, string NounPlural) ComputeCoverage()
    {
        var selectedLevel = _resultsLevelKey;

        // Base level: scenes (always the foundation). Folder rows usually overlay this.
        var sceneRows = CollectSceneRows();
        // A scene counts as covered when it has at least one entry from a reader who is not
        // hidden, in the selected route and groups.
        var coveredScenes = sceneRows.Count(row => EntriesForTarget(row.Scene.Id.Value, BetaFeedbackTargetKind.Scene, _selectedStoryRouteId, _resultsSelectedGroupIds)
            .Any(entry => !_hiddenReaders.Contains(entry.ReaderName)));
        var sceneTotal = sceneRows.Count;

        // Folder overlay units. When the reader has narrowed Results to one layer (a folder
        // tab), the coverage figure should describe that layer's targets — "108 of 144 targets
        // have feedback" — not the all-up unit count. Scene level keeps the scene figure.
        var unitRows = CollectUnitRows(BetaFeedbackSheetUnit.EveryFolder);
        // The "Scene" level, matched ignoring case, always reports scene figures.
        if (string.Equals(selectedLevel, "Scene", StringComparison.OrdinalIgnoreCase))
            return (coveredScenes, sceneTotal, "scenes");

        // Keeps folder rows whose catalog level matches the chosen level, ignoring case. A folder
        // that the catalog cannot find has a null level and never matches.
        var folderUnits = unitRows
            .Where(row => row.Kind == BetaFeedbackTargetKind.Folder)
            .Where(row => string.Equals(
                _targetCatalog.Find(_project.ActiveWorkspaceId, row.TargetId, BetaFeedbackTargetKind.Folder)?.LevelName,
                selectedLevel,
                StringComparison.OrdinalIgnoreCase))
            .ToList();

        // When no folder matches the chosen level, the scene figures are reported instead.
        if (folderUnits.Count == 0)
            return (coveredScenes, sceneTotal, "scenes");

        var coveredFolders = folderUnits.Count(row => EntriesForTarget(row.TargetId, BetaFeedbackTargetKind.Folder, _selectedStoryRouteId, _resultsSelectedGroupIds)
            .Any(entry => !_hiddenReaders.Contains(entry.ReaderName)));
        // The noun comes from the level, so "Chapter" gives "chapter targets".
        return (coveredFolders, folderUnits.Count, $"{selectedLevel?.ToLowerInvariant() ?? "folder"} targets");
    }

    private static IReadOnlyList<(string Title, double? Average, BetaFeedbackTargetDescriptor Target)> BucketOverallAverages(
        IReadOnlyList<FeedbackBucket> buckets,
        IReadOnlyList<Guid> metricKeyIds)
    {
        // For each bucket, averages that bucket's per-metric averages over the given metric ids.
        // The result is null when none of those metrics were scored, and titles and targets are
        // kept in bucket order.
        return buckets.Select(bucket =>
        {
            var values = metricKeyIds
                .Select(metricKeyId => Average(bucket.AggregateEntries, metricKeyId))
                .Where(average => average is not null)
                .Select(average => average!.Value)
                .ToList();
            return (bucket.Title, values.Count == 0 ? (double?)null : values.Average(), bucket.Target);
        }).ToList();
    }
}
