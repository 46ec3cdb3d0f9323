/*
 * Runs the group and summary side of the beta feedback bench: deleting a group, clearing imported
 * feedback, building export options, and recomputing every derived reading after the project's
 * feedback changes. Destructive actions ask through the optional DestructiveConfirm delegate, run
 * as history commands, then call RebuildSummary and _requestFlush. RebuildSummary is the central
 * pass: it rebuilds the target catalog and group rows, narrows the feedback buckets first by the
 * chosen results groups and then by the story route, and feeds the narrowed set to the reader
 * picker, pages and counts. Group rows are matched by row key, so a selection survives a rebuild
 * while its row still exists.
 */
using CommunityToolkit.Mvvm.Input;
using Elvoro.AppDomain.BetaReading;
using Elvoro.Core.CommandCore;
using Elvoro.AvaloniaUI.Mvvm;
using Elvoro.AvaloniaUI.Shell;
using Elvoro.Commands.AppDomain.BetaReading;

namespace Elvoro.AvaloniaUI.BetaReading.ViewModels;

/// <summary>
/// The Beta Feedback bench: prepare feedback sheets, import reader files, and read the results.
/// </summary>
public partial class BetaReadingViewModel : NavigableSectionViewModel
{
    [RelayCommand(CanExecute = nameof(CanDeleteFeedbackGroup))]
    private async Task DeleteFeedbackGroup()
    {
        BetaFeedbackGroupSummaryVm? selected = SelectedFeedbackGroupSummary;
        // The All row has no group id and the No group row uses Guid.Empty, so neither can be
        // deleted; only real named groups pass this guard.
        if (selected == null || selected.IsAll || selected.GroupId is not { } groupId || groupId == Guid.Empty)
        {
            return;
        }

        // Both counts only feed the confirmation text, so the user sees how many responses and
        // imported files will move to No group.
        IReadOnlyList<BetaFeedbackEntry> entries = _project.BetaFeedback.EntriesForGroup(groupId, _project.ActiveWorkspaceId);
        int receiptCount = _project.BetaFeedback.Receipts.Count(receipt => receipt.FeedbackGroupId == groupId);
        // When no confirmation delegate is set, the delete goes ahead without asking.
        Func<string, string, string, Task<bool>>? confirm = DestructiveConfirm;
        if (confirm != null && !await confirm("Delete feedback group?", $"'{selected.Label}' holds {entries.Count:N0} " +
            $"response{Plural(entries.Count)} and {receiptCount:N0} imported file{Plural(receiptCount)}. Deleting " +
            "the group moves them to No group. Only the group name is removed.", "Delete group"))
        {
            return;
        }

        CommandResult result = ExecuteHistoryCommand(new DeleteBetaFeedbackGroupCommand(() => _project.BetaFeedback, groupId));
        // A failed command leaves the selection and summary untouched.
        if (!result.Success)
        {
            return;
        }

        // Points the selection at the No group row key; if that row is not rebuilt (no responses,
        // receipts or favorites), RebuildFeedbackGroupSummaries falls back to the first row.
        _selectedFeedbackGroupId = Guid.Empty;
        RebuildSummary();
        _requestFlush();
        _statusNotifications?.Notify($"Deleted feedback group '{selected.Label}'");
    }

    /// <summary>
    /// A null selected id means the All row, so the check widens to every entry in the active
    /// workspace; a real or empty group id checks only that group.
    /// </summary>
    private bool CanClearImportedFeedback() => _selectedFeedbackGroupId is { } groupId
        ? _project.BetaFeedback.EntriesForGroup(groupId, _project.ActiveWorkspaceId).Count > 0
        : _project.BetaFeedback.EntriesForWorkspace(_project.ActiveWorkspaceId).Count > 0;

    [RelayCommand(CanExecute = nameof(CanClearImportedFeedback))]
    private async Task ClearImportedFeedback()
    {
        BetaFeedbackGroupSummaryVm? selected = SelectedFeedbackGroupSummary;
        // The `IsAll: false` pattern also rejects null, so a missing selection is described as all
        // feedback groups.
        string groupDescription = selected is { IsAll: false } ? $"the '{selected.Label}' feedback group" : "all feedback groups";
        Func<string, string, string, Task<bool>>? confirm = DestructiveConfirm;
        if (confirm != null)
        {
            IReadOnlyList<BetaFeedbackEntry> affected = _selectedFeedbackGroupId is { } scopedGroupId
                ? _project.BetaFeedback.EntriesForGroup(scopedGroupId, _project.ActiveWorkspaceId)
                : _project.BetaFeedback.EntriesForWorkspace(_project.ActiveWorkspaceId);
            // Reader names are counted case-insensitively and blank names are skipped, so entries
            // from "Ana", "ana" and an unnamed reader count as 1 reader.
            int readerCount = affected
                .Select(entry => entry.ReaderName)
                .Where(name => !string.IsNullOrWhiteSpace(name))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Count();
            int commentCount = affected.Count(entry => !string.IsNullOrWhiteSpace(entry.Comment));
            bool confirmed = await confirm("Clear imported feedback?",
                $"This removes {affected.Count:N0} response{Plural(affected.Count)} from {readerCount:N0} reader{Plural(readerCount)}, " +
                $"including {commentCount:N0} typed comment{Plural(commentCount)}, in {groupDescription} for {_project.ActiveWorkspace.Name}. " +
                "You can undo this afterward, or re-import the same files to restore the feedback.",
                "Clear feedback");
            if (!confirmed)
            {
                return;
            }
        }

        // The command result is not checked here; the follow-up steps run either way.
        ExecuteHistoryCommand(new ClearBetaFeedbackCommand(_project.BetaFeedback, _project.ActiveWorkspaceId, _selectedFeedbackGroupId));
        ImportWarnings = Array.Empty<string>();
        RebuildSummary();
        _requestFlush();
        // The button's enabled state is refreshed at once, because after clearing there may be no
        // entries left in scope.
        ClearImportedFeedbackCommand.NotifyCanExecuteChanged();
        _statusNotifications?.Notify($"Cleared {groupDescription} for {_project.ActiveWorkspace.Name}");
    }

    /// <summary>The export options for the working selection, with its provenance.</summary>
    private BetaFeedbackExportOptions BuildExportOptions() => new(
        IncludedMetricKeyIds,
        IncludeComments,
        ActiveFolderScope,
        SelectedSheetUnit?.Unit ?? BetaFeedbackSheetUnit.EveryScene,
        ActiveRequiredSceneIds,
        HasFolderRestriction,
        ActiveRootSceneIds,
        _settings.Current.StoryAxisLayerNames)
    {
        Context = new BetaFeedbackExportContext(
            _project.ActiveWorkspaceId,
            _project.ActiveWorkspace.Name,
            SelectedRouteLabel,
            _selectedTimeline?.Id.Value ?? Guid.Empty),
    };

    private void RebuildSummary()
    {
        // Re-entry guard: a call made while a rebuild is already running returns at once, and the
        // finally block clears the flag even if a step throws.
        if (_isReconciling)
        {
            return;
        }
        _isReconciling = true;
        try
        {
        // The catalog is rebuilt first because the group summaries and the unavailable count below
        // resolve entries through it.
        _targetCatalog = BetaFeedbackTargetCatalog.Build(_project, _settings.Current.StoryAxisLayerNames);
        OnPropertyChanged(nameof(HasMultipleBooks));
        OnPropertyChanged(nameof(ActiveFeedbackBookLabel));
        RebuildFeedbackGroupSummaries();
        RebuildImportedSheets();
        RebuildChoiceLists();
        RebuildEffectiveScopeSummary();
        List<FeedbackBucket> allBuckets = BuildBuckets();
        // Group choices come first: reader choices and every downstream reading are scoped to the chosen groups, so
        // readers who contributed only to hidden groups do not appear in the reader picker at all.
        RebuildResultsGroupChoices();
        // Buckets are narrowed in two stages, groups then story route; the route-filtered set
        // drives the readers, levels, pages and counts below.
        IReadOnlyList<FeedbackBucket> groupedBuckets = BucketsForGroups(allBuckets, _resultsSelectedGroupIds);
        RebuildTimelineFilterChoices();
        IReadOnlyList<FeedbackBucket> activeBuckets = BucketsForStoryRoute(groupedBuckets, _selectedStoryRouteId);
        IReadOnlyList<string> routeReaders = ReadersFor(activeBuckets);

        ResultsLevels = BuildLevelSelector(activeBuckets, _resultsLevelKey, ApplyResultsLevel, false);
        // Keeps the previous level key when the selector still offers it; if nothing is selected
        // the key resets to an empty string.
        _resultsLevelKey = ResultsLevels.Selected?.Key ?? string.Empty;
        OnPropertyChanged(nameof(ResultsLevels));
        OnPropertyChanged(nameof(HasResultsLevels));

        RebuildReaderPicker(routeReaders, activeBuckets);
        RebuildGroupSummary(activeBuckets, routeReaders);
        RebuildPages(activeBuckets, routeReaders);
        // Compare receives every bucket, not the group- or route-filtered ones, so it can set
        // groups side by side regardless of the results filters.
        RebuildCompare(allBuckets);
        OnPropertyChanged(nameof(HasCompareView));
        OnPropertyChanged(nameof(GroupsPageTabsInScope));
        OnPropertyChanged(nameof(HasGroupsPageTabs));
        NotifyDetailShapeChanged();
        // When compare is no longer offered, the page is forced back to the first (organize) tab
        // so the compare page is not left showing.
        if (!HasCompareView)
        {
            ShowOrganizeTab();
        }

        IReadOnlyList<BetaFeedbackEntry> activeEntries = activeBuckets.SelectMany(RawEntriesFor).ToList();
        // A favorite counts toward scope when no story route is selected, or when it belongs to
        // the selected route.
        bool hasFavoriteInScope = FavoritesForGroups(_resultsSelectedGroupIds, true)
            .Any(favorite => _selectedStoryRouteId is not { } activeRouteId || favorite.StoryRouteId == activeRouteId);
        // Scope counts as non-empty when at least one entry or one favorite is in it, so a
        // favorite-only group still shows results.
        HasFeedbackInScope = activeEntries.Count > 0 || hasFavoriteInScope;
        NotifyScopeIdentityChanged();
        int readerCount = activeEntries
            .Select(entry => entry.ReaderName)
            .Where(name => !string.IsNullOrWhiteSpace(name))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Count();
        SummaryText = BuildSummaryText(activeBuckets, activeEntries.Count, readerCount);
        // Counts the entries whose target the catalog marks as not available.
        UnavailableResponseCount = activeEntries.Count(entry => !_targetCatalog.Resolve(entry).IsAvailable);
        OnPropertyChanged(nameof(HasFeedbackInScope));
        OnPropertyChanged(nameof(AreAllReadersHidden));
        OnPropertyChanged(nameof(ResultsScopeDiagnostic));
        }
        finally
        {
            _isReconciling = false;
        }
    }

    private void RebuildEffectiveScopeSummary()
    {
        IReadOnlyList<BetaFeedbackSceneRow> scenes = CollectSceneRows();
        int foldersCount = CollectUnitRows(BetaFeedbackSheetUnit.EveryFolder).Count(row => row.Kind == BetaFeedbackTargetKind.Folder);
        // The route scene count is taken before folder restriction, so the summary can show how
        // far folders narrow it, as in "Route A · selected folders · 120 route → 80 scenes · 6
        // folders".
        RouteSceneCount = BetaFeedbackSceneWalk.Collect(_project.LibraryManager, null, ActiveRequiredSceneIds, false)
            .Count;
        EffectiveSceneCount = scenes.Count;
        EffectiveFolderCount = foldersCount;
        string folderText = HasFolderRestriction ? "selected folders" : "whole story";
        EffectiveScopeSummary = $"{SelectedRouteLabel} · {folderText} · {RouteSceneCount:N0} route → {EffectiveSceneCount:N0} scenes · {EffectiveFolderCount:N0} folders";
        // Several listed properties are computed from the counts just set, so all are raised
        // together.
        OnPropertyChanged(nameof(ReaderSheetScopeSummary));
        OnPropertyChanged(nameof(RouteSceneCount));
        OnPropertyChanged(nameof(EffectiveSceneCount));
        OnPropertyChanged(nameof(EffectiveFolderCount));
        OnPropertyChanged(nameof(HasEffectiveScope));
        OnPropertyChanged(nameof(EffectiveScopeSummary));
        OnPropertyChanged(nameof(FolderScopeSummary));
        OnPropertyChanged(nameof(HasFolderRestriction));
        OnPropertyChanged(nameof(SelectedRouteLabel));
        OnPropertyChanged(nameof(ReaderBurdenText));
        OnPropertyChanged(nameof(ReaderSheetRecapText));
    }

    /// <summary>
    /// The canonical counts come from the raw entries of the scoped buckets. With every reader
    /// checked they are shown as is; otherwise the bucket entries are recounted, giving text such
    /// as "40 of 50 entries · 3 of 4 readers shown".
    /// </summary>
    private string BuildSummaryText(IReadOnlyList<FeedbackBucket> buckets, int canonicalEntryCount, int canonicalReaderCount)
    {
        if (canonicalEntryCount == 0)
        {
            return "No beta feedback imported yet";
        }
        if (!ResultsReaderChoices.Any(reader => !reader.IsChecked))
        {
            return $"{canonicalEntryCount:N0} entries from {canonicalReaderCount:N0} readers";
        }
        List<BetaFeedbackEntry> entries = buckets.SelectMany(bucket => bucket.Entries).ToList();
        int readerCount = entries
            .Select(entry => entry.ReaderName)
            .Where(name => !string.IsNullOrWhiteSpace(name))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Count();
        return $"{entries.Count:N0} of {canonicalEntryCount:N0} entries · {readerCount:N0} of {canonicalReaderCount:N0} readers shown";
    }

    private void RebuildFeedbackGroupSummaries()
    {
        // The selected row's key is captured before the collection is reconciled so the same row
        // can be reselected afterwards.
        string previousRowKey = RowKeyFor(_selectedFeedbackGroupId);
        // The summary tally and the "group exists" decision count only entries visible to the active book.
        List<BetaFeedbackEntry> visibleEntries = _project.BetaFeedback.Entries.Where(entry =>
            IsVisibleToActiveBook(entry, _targetCatalog.Resolve(entry))).ToList();
        // Group rows follow the project's group order; they are appended after All and the
        // optional No group row.
        List<GroupRowModel> rows = _project.BetaFeedback.Groups.Select(group =>
            BuildGroupRow(group.Id, group.Name, $"Feedback imported into {group.Name}.", visibleEntries)).ToList();
        List<GroupRowModel> diffed = new()
        {
            BuildGroupRow(null, AllFeedbackLabel, "All feedback for this story, across every group.", visibleEntries),
        };
        GroupRowModel noGroup = BuildGroupRow(
            Guid.Empty,
            "No group",
            "Responses without a group. Re-import their file into a group to sort them.",
            visibleEntries);
        // No group is listed only while it holds responses or receipts, or an active favorite
        // refers to the empty group id.
        if (noGroup.Tally.ResponseCount > 0 || noGroup.Tally.ReceiptCount > 0 || ActiveFavoriteGroupIds().Contains(Guid.Empty))
        {
            diffed.Add(noGroup);
        }
        diffed.AddRange(rows);
        // Rows are matched on RowKey: existing rows are updated in place through Apply and new
        // keys get a new view model, so bound selections and row objects are kept across rebuilds.
        CollectionSync.ReconcileById(
            FeedbackGroupSummaries,
            diffed,
            model => model.RowKey,
            row => row.RowKey,
            model => new BetaFeedbackGroupSummaryVm(model.GroupId, model.Name, model.Description, model.Tally),
            (model, row) =>
            {
                row.Apply(model.Name, model.Description, model.Tally);
                return row;
            });
        // If the previous row vanished, the first row is selected instead.
        SelectedFeedbackGroupSummary = FeedbackGroupSummaries.FirstOrDefault(summary => summary.RowKey == previousRowKey)
            ?? FeedbackGroupSummaries[0];
        // Copies the selected row's group id back, which is null when the All row is selected.
        _selectedFeedbackGroupId = SelectedFeedbackGroupSummary.GroupId;
        NotifyScopeIdentityChanged();
    }

    private void RebuildResultsGroupChoices()
    {
        IReadOnlySet<Guid> activeFavoriteGroupIds = ActiveFavoriteGroupIds();
        // Every non-All row has a group id (No group uses Guid.Empty), so the null-forgiving
        // access holds. Groups with responses or an active favorite count as current.
        HashSet<Guid> currentIds = FeedbackGroupSummaries
            .Where(row => !row.IsAll && (row.Tally.ResponseCount > 0 || activeFavoriteGroupIds.Contains(row.GroupId!.Value)))
            .Select(row => row.GroupId!.Value).ToHashSet();
        if (!_hasResultsGroupSelection)
        {
            // Before any choice, every group contributes, including one whose first feedback
            // was just imported.
            _resultsSelectedGroupIds.Clear();
            // The whole set is copied, so a group whose first feedback was just imported is
            // included automatically.
            _resultsSelectedGroupIds.UnionWith(currentIds);
        }
        else
        {
            // Choices for deleted groups evaporate rather than silently holding feedback out of view.
            _resultsSelectedGroupIds.IntersectWith(currentIds);
        }
        // Only groups with responses get a checkbox; a favorite-only group can be in the selected
        // set without a visible choice.
        ResultsGroupChoices = FeedbackGroupSummaries.Where(row => !row.IsAll && row.Tally.ResponseCount > 0).Select(row => new BetaResultsGroupChoice(
            row.GroupId!.Value, row.Label, row.ResponseText, isEnabled: true, _resultsSelectedGroupIds.Contains(row.GroupId.Value),
            SetResultsGroupSelected)).ToList();
        OnPropertyChanged(nameof(ResultsGroupChoices));
        OnPropertyChanged(nameof(HasResultsGroupChoice));
        OnPropertyChanged(nameof(ResultsGroupPickerSummary));
        OnPropertyChanged(nameof(ResultsScopeDiagnostic));
    }

    private void SetResultsGroupSelected(Guid groupId, bool isSelected)
    {
        // HashSet Add and Remove return false when nothing changes, so a repeated click neither
        // marks an explicit choice nor triggers a rebuild.
        bool changed = isSelected ? _resultsSelectedGroupIds.Add(groupId) : _resultsSelectedGroupIds.Remove(groupId);
        if (changed)
        {
            // From here on RebuildResultsGroupChoices keeps the user's set and only intersects it
            // with current groups.
            _hasResultsGroupSelection = true;
            RebuildSummary();
        }
    }

    /// <summary>
    /// The compare tab is recognised by its key, compared ordinally.
    /// </summary>
    public bool IsComparingGroups => string.Equals(ActiveGroupsPageTab.Key, "page:compare", StringComparison.Ordinal);
    public bool IsShowingRailDetail => !IsComparingGroups;
    /// <summary>
    /// Compare is offered only when more than one group, other than the all-feedback row, holds responses.
    /// </summary>
    public bool HasCompareView => FeedbackGroupSummaries.Count(row => !row.IsAll && row.Tally.ResponseCount > 0) > 1;
    /// <summary>
    /// Without a compare view no tabs are offered, and HasGroupsPageTabs needs more than one tab
    /// before the tab strip is shown.
    /// </summary>
    public IReadOnlyList<BetaGroupsPageTab> GroupsPageTabsInScope => HasCompareView ? GroupsPageTabs : Array.Empty<BetaGroupsPageTab>();
    public bool HasGroupsPageTabs => GroupsPageTabsInScope.Count > 1;

    /// <summary>
    /// Treats the first entry of GroupsPageTabs as the organize tab.
    /// </summary>
    private void ShowOrganizeTab() => ActiveGroupsPageTab = GroupsPageTabs[0];

    /// <summary>
    /// The All row has no group id and is keyed by a fixed label; any group id, including the empty
    /// one for No group, is keyed by its hyphenated "D" text, so the two never collide.
    /// </summary>
    private static string RowKeyFor(Guid? groupId) => groupId?.ToString("D") ?? "all-feedback";
}
