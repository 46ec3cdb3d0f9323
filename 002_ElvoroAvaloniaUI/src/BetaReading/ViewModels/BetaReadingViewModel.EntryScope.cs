/*
 * Scopes beta-reader feedback entries to what the report shows: entries visible to the active
 * workspace, limited to chosen feedback groups, an optional story route and readers not hidden.
 * Entry queries start from the project's full entry list and filter by target id and kind, then
 * group and route, then active-book visibility using the target catalog's descriptor. Prebuilt
 * buckets are narrowed with the same kind of predicates. Timeline filter choices and per-reader
 * coverage are derived from these scoped entries, and toggling a reader edits the shared
 * _hiddenReaders set and rebuilds the summary.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Elvoro.AppDomain.BetaReading;
using Elvoro.AppDomain.Project;
using Elvoro.AppDomain.Workspace.Items.Scenes.Data;
using Elvoro.AppDomain.Workspace.Timelines;
using Elvoro.AvaloniaUI.Mvvm;
using Elvoro.AvaloniaUI.Shell;
using Elvoro.Core.Ids;

namespace Elvoro.AvaloniaUI.BetaReading.ViewModels;

public partial class BetaReadingViewModel : NavigableSectionViewModel
{
    /// <summary>
    /// An empty group set removes every entry, so only available non-folder targets survive the
    /// narrowing.
    /// </summary>
    private static IReadOnlyList<FeedbackBucket> BucketsForGroups(
        IReadOnlyList<FeedbackBucket> buckets,
        IReadOnlySet<Guid> feedbackGroupIds)
    {
        return NarrowBuckets(
            buckets,
            entry => feedbackGroupIds.Contains(entry.FeedbackGroupId));
    }

    /// <summary>
    /// Keeps entries that pass <paramref name="keep"/>. Folder targets that lose every entry
    /// disappear from the report; available scene targets stay so the author can see the work was requested.
    /// </summary>
    private static IReadOnlyList<FeedbackBucket> NarrowBuckets(
        IReadOnlyList<FeedbackBucket> buckets,
        Func<BetaFeedbackEntry, bool> keep)
    {
        // All three entry lists get the same predicate so they stay consistent; a bucket is then
        // dropped when its filtered AllEntries is empty, unless it has no folder target and its
        // target is available. Example: a folder bucket whose 3 entries all fail is removed, while
        // an available scene bucket in the same state stays with empty lists.
        return buckets
            .Select(bucket => bucket with
            {
                Entries = bucket.Entries.Where(keep).ToList(),
                AggregateEntries = bucket.AggregateEntries.Where(keep).ToList(),
                AllEntries = bucket.AllEntries.Where(keep).ToList()
            })
            .Where(bucket => bucket.AllEntries.Count > 0 ||
                             (!bucket.FolderTargetId.HasValue && bucket.Target.IsAvailable))
            .ToList();
    }

    private void RebuildTimelineFilterChoices()
    {
        // Scoped only by active book, not by group or route, so each route count reflects every
        // visible response.
        var scoped = _project.BetaFeedback.Entries.Where(entry =>
                IsVisibleToActiveBook(entry, _targetCatalog.Resolve(entry)))
            .ToList();

        // Holds the story route ids that entries of the selected groups answered on; a route
        // outside this set is still listed but described as having no answers for the group.
        var selectedGroupIds = scoped
            .Where(entry => _resultsSelectedGroupIds.Contains(entry.FeedbackGroupId))
            .Select(entry => entry.StoryRouteId)
            .ToHashSet();

        // Entries with an empty route id get no choice of their own and only count toward the
        // all-timelines total.
        var routes = scoped
            .Where(entry => entry.StoryRouteId != Guid.Empty)
            .GroupBy(entry => entry.StoryRouteId)
            .Select(group => (
                StoryRouteId: group.Key,
                Label: TimelineLabelFor(group.Key, group.ToList()),
                Count: group.Count(),
                InSelectedGroup: selectedGroupIds.Contains(group.Key)))
            .OrderBy(route => route.Label, StringComparer.CurrentCultureIgnoreCase)
            .ToList();

        var choices = new List<BetaFeedbackTimelineChoice>();
        // With zero or one route the choice list stays empty. Otherwise an all-timelines choice
        // with a null route id and the full scoped count leads. Example: routes A (4) and B (2)
        // plus 1 unrouted entry give All (7), A (4), B (2).
        if (routes.Count > 1)
        {
            choices.Add(new BetaFeedbackTimelineChoice(
                null,
                AllTimelinesLabel,
                "Show all responses, whichever timeline they were answered for.",
                scoped.Count,
                true));

            choices.AddRange(routes.Select(route => new BetaFeedbackTimelineChoice(
                route.StoryRouteId,
                route.Label,
                route.InSelectedGroup
                    ? $"Responses for {route.Label}."
                    : $"This group has no answers on {route.Label}.",
                route.Count,
                route.InSelectedGroup)));
        }

        CollectionSync.SyncInPlace(TimelineFilterChoices, choices);

        // Keeps the previous route selection if it is still offered, otherwise falls back to the
        // first choice, or null when the list is empty; the field is then rewritten so it never
        // names a route that is no longer offered.
        SelectedTimelineFilter = TimelineFilterChoices.FirstOrDefault(choice =>
                                     choice.StoryRouteId == _selectedStoryRouteId) ??
                                 TimelineFilterChoices.FirstOrDefault();
        _selectedStoryRouteId = SelectedTimelineFilter?.StoryRouteId;
        // Raised after the choices and selection settle, so bindings reread these values with the
        // new state.
        OnPropertyChanged(nameof(HasTimelineFilter));
        OnPropertyChanged(nameof(HasTopBarChrome));
    }

    /// <summary>
    /// Label precedence: the timeline's custom title, then the first non-blank imported route name,
    /// then a shortened id; the last two get a suffix when the route is not in the project's
    /// timeline list.
    /// </summary>
    private string TimelineLabelFor(Guid storyRouteId, IReadOnlyList<BetaFeedbackEntry> entries)
    {
        if (storyRouteId == Guid.Empty)
            return NoTimelineLabel;

        var timeline = _project.TimelineManager.Entries.FirstOrDefault(candidate => candidate.Id.Value == storyRouteId);
        if (!string.IsNullOrWhiteSpace(timeline?.CustomTitle))
            return timeline.CustomTitle;

        var suffix = timeline == null ? " (not in this project)" : string.Empty;

        var importedName = entries
            .Select(entry => entry.ImportedStoryRouteName)
            .FirstOrDefault(name => !string.IsNullOrWhiteSpace(name));
        if (!string.IsNullOrWhiteSpace(importedName))
            return importedName.Trim() + suffix;

        // Takes the first StaleTimelineIdentifierLength characters of the 36-character hyphenated
        // form; a longer length would make the range throw.
        return "Timeline " + storyRouteId.ToString("D")[..StaleTimelineIdentifierLength] + suffix;
    }

    /// <summary>
    /// A null route or group id means no filter on that field; hidden readers are dropped unless
    /// includeHidden is set.
    /// </summary>
    private List<BetaFeedbackEntry> EntriesForScenes(
        IEnumerable<SceneData> scenes,
        Guid? storyRouteId,
        Guid? feedbackGroupId,
        bool includeHidden = false) =>
        scenes
            .SelectMany(scene => EntriesForTarget(scene.Id.Value, BetaFeedbackTargetKind.Scene, storyRouteId,
                feedbackGroupId))
            .Where(entry => includeHidden || !_hiddenReaders.Contains(entry.ReaderName))
            .ToList();

    private List<BetaFeedbackEntry> EntriesForFolderTarget(
        Guid folderId,
        Guid? storyRouteId,
        Guid? feedbackGroupId,
        bool includeHidden = false) =>
        EntriesForTarget(folderId, BetaFeedbackTargetKind.Folder, storyRouteId, feedbackGroupId)
            .Where(entry => includeHidden || !_hiddenReaders.Contains(entry.ReaderName))
            .ToList();

    /// <summary>
    /// Because of &amp;&amp; short-circuiting, _targetCatalog.Resolve runs only for entries that
    /// already match target, group and route.
    /// </summary>
    private List<BetaFeedbackEntry> EntriesForTarget(
        Guid targetId,
        BetaFeedbackTargetKind targetKind,
        Guid? storyRouteId,
        Guid? feedbackGroupId)
    {
        return _project.BetaFeedback.Entries
            .Where(entry =>
                entry.TargetId == targetId &&
                entry.TargetKind == targetKind &&
                (!feedbackGroupId.HasValue || entry.FeedbackGroupId == feedbackGroupId.Value) &&
                MatchesStoryRoute(entry, storyRouteId) &&
                IsVisibleToActiveBook(entry, _targetCatalog.Resolve(entry)))
            .ToList();
    }

    /// <summary>
    /// Unlike the nullable-id overload, an empty group set here matches nothing.
    /// </summary>
    private List<BetaFeedbackEntry> EntriesForTarget(
        Guid targetId,
        BetaFeedbackTargetKind targetKind,
        Guid? storyRouteId,
        IReadOnlySet<Guid> feedbackGroupIds)
    {
        return _project.BetaFeedback.Entries
            .Where(entry =>
                entry.TargetId == targetId &&
                entry.TargetKind == targetKind &&
                feedbackGroupIds.Contains(entry.FeedbackGroupId) &&
                MatchesStoryRoute(entry, storyRouteId) &&
                IsVisibleToActiveBook(entry, _targetCatalog.Resolve(entry)))
            .ToList();
    }

    private static bool MatchesStoryRoute(BetaFeedbackEntry entry, Guid? storyRouteId)
    {
        // A null route matches every entry, including those with an empty route id.
        return !storyRouteId.HasValue || entry.StoryRouteId == storyRouteId.Value;
    }

    private bool IsVisibleToActiveBook(
        BetaFeedbackEntry entry,
        BetaFeedbackTargetDescriptor descriptor)
    {
        // An entry tied to another workspace is excluded; only entries with an empty workspace id
        // fall through to the descriptor checks.
        if (entry.WorkspaceId == _project.ActiveWorkspaceId)
            return true;

        if (entry.WorkspaceId != Guid.Empty)
            return false;

        if (!descriptor.IsAvailable)
        {
            // For an unavailable target, the entry is kept when it has no imported workspace name
            // or when the trimmed name equals the active workspace's name, ignoring case.
            return string.IsNullOrWhiteSpace(entry.ImportedWorkspaceName) ||
                   string.Equals(entry.ImportedWorkspaceName.Trim(), _project.ActiveWorkspace.Name,
                       StringComparison.OrdinalIgnoreCase);
        }

        // Otherwise the resolved target's own workspace decides.
        return descriptor.WorkspaceId == _project.ActiveWorkspaceId;
    }

    private IReadOnlyList<string> ReadersFor(IReadOnlyList<FeedbackBucket> buckets)
    {
        // Names come from bucket entries plus favorites of the selected groups on the selected
        // route; names differing only in case collapse to the first spelling seen.
        return buckets
            .SelectMany(RawEntriesFor)
            .Select(entry => entry.ReaderName)
            .Where(name => !string.IsNullOrWhiteSpace(name))
            .Concat(FavoritesForGroups(_resultsSelectedGroupIds, true)
                .Where(favorite => _selectedStoryRouteId == null ||
                                   favorite.StoryRouteId == _selectedStoryRouteId.Value)
                .Select(favorite => favorite.ReaderName))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    private IReadOnlyList<BetaFeedbackEntry> RawEntriesFor(FeedbackBucket bucket) => bucket.AllEntries;

    private IReadOnlyDictionary<string, BetaReaderCoverageVm> BuildReaderCoverage(
        IReadOnlyList<string> scopedReaders,
        IReadOnlyList<FeedbackBucket> buckets,
        IReadOnlySet<Guid> feedbackGroupIds,
        Guid? storyRouteId)
    {
        var scenes = CollectSceneRows();
        var scenesPerReader = new Dictionary<string, HashSet<Guid>>(StringComparer.OrdinalIgnoreCase);
        foreach (var row in scenes)
        {
            var targetId = row.Scene.Id;
            // Scene ids go into a set, so several entries from one reader on the same scene count
            // once.
            foreach (var entry in EntriesForTarget(targetId.Value, BetaFeedbackTargetKind.Scene, storyRouteId,
                         feedbackGroupIds))
            {
                if (string.IsNullOrWhiteSpace(entry.ReaderName))
                    continue;

                if (!scenesPerReader.TryGetValue(entry.ReaderName, out var sceneIds))
                    scenesPerReader[entry.ReaderName] = sceneIds = [];

                sceneIds.Add(row.Scene.Id.Value);
            }
        }

        // Counted from the buckets, so folder-level entries add to responses even though they add
        // no scenes read.
        var responsesPerReader = buckets
            .SelectMany(RawEntriesFor)
            .Where(entry => !string.IsNullOrWhiteSpace(entry.ReaderName))
            .GroupBy(entry => entry.ReaderName, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => (
                Responses: group.Count(),
                Commented: group.Count(entry =>
                    !string.IsNullOrWhiteSpace(entry.Comment))), StringComparer.OrdinalIgnoreCase);

        var annotations = AnnotationCountByReader(feedbackGroupIds);

        var result = new Dictionary<string, BetaReaderCoverageVm>(StringComparer.OrdinalIgnoreCase);
        foreach (var reader in scopedReaders)
        {
            var scenesRead = scenesPerReader.GetValueOrDefault(reader);
            // A reader missing from the dictionary gets the default tuple, so both counts are 0.
            var written = responsesPerReader.GetValueOrDefault(reader);
            // Example: a reader with 3 of 10 scenes read, 5 responses, 2 with comments and 4
            // annotations gets (3, 10, 5, 6).
            result[reader] = new BetaReaderCoverageVm(
                scenesRead?.Count ?? 0,
                scenes.Count,
                written.Responses,
                written.Commented + annotations.GetValueOrDefault(reader));
        }

        return result;
    }

    private void SetReaderSelected(string readerName, bool isSelected)
    {
        // Selecting removes the reader from the hidden set and deselecting adds it; the summary is
        // rebuilt only when the set actually changed, so repeating the current state does nothing.
        var changed = isSelected
            ? _hiddenReaders.Remove(readerName)
            : _hiddenReaders.Add(readerName);

        if (changed)
            RebuildSummary();
    }
}
