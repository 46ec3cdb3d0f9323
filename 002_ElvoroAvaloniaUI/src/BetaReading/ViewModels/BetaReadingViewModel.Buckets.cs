/*
 * Gathers the beta-reading section's derived data from the shared `_project`, `_settings` and
 * `_targetCatalog` state. It produces per-group tally rows, and the sheet-unit and feedback-level
 * choice lists, which get one entry per story-axis depth on top of a scene entry. It also builds
 * the feedback buckets that list entries per scene, per folder, and per stored target the catalog
 * cannot find. Choice rebuilding reads the current selections before syncing the lists, so
 * selections carry over by unit or level key. The static helpers narrow an already built bucket
 * list to one story route or feedback group.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using Elvoro.AppDomain.BetaReading;
using Elvoro.AppDomain.Project;
using Elvoro.AppDomain.Settings;
using Elvoro.AppDomain.Workspace.Items.Scenes.Data;
using Elvoro.AvaloniaUI.Mvvm;

namespace Elvoro.AvaloniaUI.BetaReading.ViewModels;

/// <summary>
/// Section view model for beta feedback.
/// </summary>
public partial class BetaReadingViewModel
{
    /// <summary>
    /// A null `groupId` takes every visible entry and every receipt regardless of group. A set id
    /// keeps only the entries and receipts carrying that group id.
    /// </summary>
    GroupRowModel BuildGroupRow(
        Guid? groupId,
        string name,
        string description,
        IReadOnlyList<BetaFeedbackEntry> visibleEntries)
    {
        var groupEntries = groupId is { } id
            ? visibleEntries.Where(entry => entry.FeedbackGroupId == id).ToList()
            : visibleEntries.ToList();

        // A receipt counts only if at least one contribution or favorite is visible in the active
        // book. Receipts whose content all belongs elsewhere do not inflate the receipt count or
        // the latest import time.
        var receipts = _project.BetaFeedback.Receipts
            .Where(receipt => groupId is not { } value || receipt.FeedbackGroupId == value)
            .Where(receipt => receipt.Contributions.Any(entry =>
                IsVisibleToActiveBook(entry, _targetCatalog.Resolve(entry))) ||
                receipt.Favorites.Any(IsFavoriteVisibleToActiveBook))
            .ToList();

        // Scores are flattened across entries, so the average weights each score, not each entry.
        // For example, an entry scoring 2 and 4 plus an entry scoring 9 averages 5, not 6.
        var scoreValues = groupEntries
            .SelectMany(entry => entry.MetricScores)
            .Select(score => score.Value)
            .ToList();

        // Readers are counted as distinct non-blank names ignoring case, so "Ann" and "ann" count
        // once. The average and latest import stay null when there are no scores or no receipts.
        return new GroupRowModel(
            groupId,
            name,
            description,
            new BetaFeedbackGroupTally(
                groupEntries.Count,
                groupEntries
                    .Select(entry => entry.ReaderName)
                    .Where(readerName => !string.IsNullOrWhiteSpace(readerName))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .Count(),
                groupEntries.Count(entry => !string.IsNullOrWhiteSpace(entry.Comment)),
                receipts.Count,
                scoreValues.Count > 0 ? scoreValues.Average() : null,
                receipts.Count > 0 ? receipts.Max(receipt => receipt.ImportedAtUtc) : null,
                AnnotationCountForGroup(groupId)));
    }

    /// <summary>
    /// Each list starts with a scene entry and adds one entry per axis depth. A `depthCount` of 2
    /// therefore yields three unit choices and three level choices.
    /// </summary>
    void RebuildChoiceLists()
    {
        var axisNames = _settings.Current.StoryAxisLayerNames;
        var depthCount = StoryAxisLayerSettings.CountLayers(_project.LibraryManager.StoryScenePosition);

        var sheetUnitChoices = new List<BetaFeedbackSheetUnitChoice>
        {
            new(
                BetaFeedbackSheetUnit.EveryScene,
                "Every scene",
                "One feedback row per scene, so readers respond to each scene individually.")
        };
        for (var depth = 0; depth < depthCount; depth++)
        {
            var axis = StoryAxisLayerSettings.DisplayName(depth, axisNames);
            sheetUnitChoices.Add(new BetaFeedbackSheetUnitChoice(
                BetaFeedbackSheetUnit.AtDepth(depth),
                $"Each {axis}",
                $"One row covers all scenes in a {axis}; readers answer once for each {axis}."));
        }

        // The previous unit is read before the sync replaces the list contents. If that unit no
        // longer exists, for example after a depth was removed, the selection falls back to the
        // first choice, which is always "Every scene".
        var previousSheetUnit = SelectedSheetUnit?.Unit ?? BetaFeedbackSheetUnit.EveryScene;
        CollectionSync.SyncInPlace(SheetUnitChoices, sheetUnitChoices);
        SelectedSheetUnit = FindChoice(SheetUnitChoices, previousSheetUnit) ?? SheetUnitChoices[0];

        // Ticked level keys are captured before the rebuild, so each new choice starts ticked when
        // its key was ticked before. The keys are matched case-insensitively.
        var selectedLevels = FeedbackLevelChoices
            .Where(choice => choice.IsSelected)
            .Select(choice => choice.Key)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        var levelChoices = new List<BetaFeedbackSheetLevelChoice>
        {
            new(
                BetaFeedbackSheetUnit.EveryScene,
                "Scene",
                "Readers can score each scene individually.",
                selectedLevels.Contains(SceneLevelKey),
                OnFeedbackLevelSelectionChanged)
        };
        for (var depth = 0; depth < depthCount; depth++)
        {
            var unit = BetaFeedbackSheetUnit.AtDepth(depth);
            var axis = StoryAxisLayerSettings.DisplayName(depth, axisNames);
            levelChoices.Add(new BetaFeedbackSheetLevelChoice(
                unit,
                axis,
                $"Readers can score each {axis}.",
                selectedLevels.Contains(unit.LevelKey),
                OnFeedbackLevelSelectionChanged));
        }

        CollectionSync.SyncInPlace(FeedbackLevelChoices, levelChoices);
        EnsureFeedbackLevelSelection();
    }

    /// <summary>
    /// Returns null when no choice has an equal unit, which lets the caller apply its fallback.
    /// </summary>
    static BetaFeedbackSheetUnitChoice FindChoice(IEnumerable<BetaFeedbackSheetUnitChoice> choices, BetaFeedbackSheetUnit unit) =>
        choices.FirstOrDefault(choice => choice.Unit == unit);

    /// <summary>
    /// Merges three bucket sources, each paired with a sort key, then orders them by that key.
    /// Scene and folder keys come from `BuildSequence`, looked up by target id.
    /// </summary>
    List<FeedbackBucket> BuildBuckets()
    {
        var sequence = BuildSequence();
        var sceneBuckets = CollectUnitRows(BetaFeedbackSheetUnit.EveryScene).Select(row =>
        {
            // When the catalog has no descriptor, one is built from the row itself. It uses the
            // active workspace, the folder path joined with " > ", and the row's scene ids.
            var target = _targetCatalog.Find(_project.ActiveWorkspaceId, row.TargetId, row.Kind) ?? new BetaFeedbackTargetDescriptor(
                _project.ActiveWorkspaceId,
                _project.ActiveWorkspace.Name,
                row.TargetId,
                row.Kind,
                row.Kind == BetaFeedbackTargetKind.Scene ? "Scene" : "Folder",
                string.Join(" > ", row.FolderPath),
                row.Title,
                row.Scenes.Count,
                true,
                row.Scenes.Select(scene => scene.Id.Value).ToList());
            // `entries` includes hidden readers while `scope` excludes them. This lets a bucket
            // show filtered feedback yet still know about all of it.
            var entries = EntriesForScenes(row.Scenes, storyRouteId: null, feedbackGroupId: null, includeHidden: true);
            var scope = EntriesForScenes(row.Scenes, storyRouteId: null, feedbackGroupId: null, includeHidden: false);
            return (sequence[row.TargetId], new FeedbackBucket(
                row.Title,
                row.Scenes,
                scope,
                scope,
                entries,
                FolderTargetId: null,
                TargetId: row.TargetId,
                Target: target));
        }).ToList();

        // Only folder-kind rows are kept. A folder bucket is dropped when it has no entries even
        // counting hidden readers, so empty folders never appear, unlike scene buckets.
        var folderBuckets = CollectUnitRows(BetaFeedbackSheetUnit.EveryFolder)
            .Where(folderRow => folderRow.Kind == BetaFeedbackTargetKind.Folder)
            .Select(folderRow =>
            {
                var target = _targetCatalog.Find(_project.ActiveWorkspaceId, folderRow.TargetId, BetaFeedbackTargetKind.Folder) ?? new BetaFeedbackTargetDescriptor(
                    _project.ActiveWorkspaceId,
                    _project.ActiveWorkspace.Name,
                    folderRow.TargetId,
                    BetaFeedbackTargetKind.Folder,
                    "Folder",
                    string.Join(" > ", folderRow.FolderPath),
                    folderRow.Title,
                    folderRow.Scenes.Count,
                    true,
                    folderRow.Scenes.Select(scene => scene.Id.Value).ToList());
                var entries = EntriesForFolderTarget(folderRow.TargetId, storyRouteId: null, feedbackGroupId: null, includeHidden: true);
                var scope = EntriesForFolderTarget(folderRow.TargetId, storyRouteId: null, feedbackGroupId: null, includeHidden: false);
                return (sequence[folderRow.TargetId], new FeedbackBucket(
                    string.Join(" > ", [.. folderRow.FolderPath, folderRow.Title]),
                    folderRow.Scenes,
                    scope,
                    scope,
                    entries,
                    FolderTargetId: folderRow.TargetId,
                    TargetId: folderRow.TargetId,
                    Target: target));
            }).Where(entry => entry.Item2.Entries.Count > 0).ToList();

        // Takes entries whose target the catalog reports as unavailable but which are still
        // visible to the active book. Grouping on the six stored identity fields puts entries that
        // point at the same missing target into one bucket.
        var otherBuckets = _project.BetaFeedback.Entries
            .Select((entry, index) => (Entry: entry, Index: index, Target: _targetCatalog.Resolve(entry)))
            .Where(item => item.Target.IsAvailable == false && IsVisibleToActiveBook(item.Entry, item.Target))
            .GroupBy(item => (item.Entry.WorkspaceId, item.Entry.TargetId, item.Entry.TargetKind, item.Entry.SourceTargetReference, item.Entry.ImportedStoryPath, item.Entry.ImportedTitle))
            .Select(group =>
            {
                var target = group.First().Target;
                var entries = group.Select(item => item.Entry).ToList();
                // The key is that constant plus the smallest project index among the group's
                // entries, so these buckets keep the order their first entry appears in. Hidden
                // readers are removed by matching `ReaderName` against `_hiddenReaders`.
                return (2147383647 + group.Min(item => item.Index), new FeedbackBucket(target.Title, [], entries.Where(entry => !_hiddenReaders.Contains(entry.ReaderName)).ToList(), [], entries, FolderTargetId: null, TargetId: target.TargetId, Target: target));
            }).ToList();

        // `OrderBy` is stable, so buckets with equal keys keep the concatenation order: scenes,
        // then folders, then the rest.
        return sceneBuckets.Concat(folderBuckets).Concat(otherBuckets).OrderBy(entry => entry.Item1).Select(entry => entry.Item2).ToList();
    }

    /// <summary>
    /// A null route returns the list unchanged. Otherwise `NarrowBuckets` keeps only entries with
    /// that route id, and `BucketsForGroup` does the same for group ids.
    /// </summary>
    static IReadOnlyList<FeedbackBucket> BucketsForStoryRoute(IReadOnlyList<FeedbackBucket> buckets, Guid? storyRouteId) =>
        storyRouteId is { } id ? NarrowBuckets(buckets, entry => entry.StoryRouteId == id) : buckets;

    static IReadOnlyList<FeedbackBucket> BucketsForGroup(IReadOnlyList<FeedbackBucket> buckets, Guid? feedbackGroupId) =>
        feedbackGroupId is { } id ? NarrowBuckets(buckets, entry => entry.FeedbackGroupId == id) : buckets;
}
