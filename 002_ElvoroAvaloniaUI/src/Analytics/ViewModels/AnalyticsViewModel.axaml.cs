/*
 * Backs the Analytics screen and its Goals surface. Project mutations mark analysis panes dirty by
 * their declared interest. Only the panes visible for the current section and sub-tab are rebuilt,
 * either at once on activation or filter change, or after a debounce when a change arrives while
 * the screen is showing. Panes share one `AnalysisFilter` built from the current selectors.
 * Drill-in requests push state onto several surfaces after capturing what they replace. A
 * fingerprint taken after applying lets later mutations detect drift and drop the chip that offers
 * the restore.
 */
#pragma warning disable CA1707
using System.Collections.Immutable;
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.Input;
using Elvoro.AppDomain.Analysis;
using Elvoro.AppDomain.Library.Tags;
using Elvoro.AppDomain.Project;
using Elvoro.AppDomain.Workspace.Timelines;
using Elvoro.AvaloniaUI.Analytics.ViewModels.Choices;
using Elvoro.AvaloniaUI.Effects;
using Elvoro.AvaloniaUI.Shell;
using Elvoro.AvaloniaUI.Shared.Reordering;
using Elvoro.AvaloniaUI.Workspace.ViewModels;
using Elvoro.Core.CommandCore.Invalidation;
using Elvoro.Core.Ids;
using Elvoro.Core.Support.BaseClasses;
using Elvoro.VisualCore.Analytics.Timelines;

namespace Elvoro.AvaloniaUI.Analytics.ViewModels;

public partial class AnalyticsViewModel : NavigableSectionViewModel, IAmbientRendererSource
{
    /// <summary>Whether the header should show the folder/timeline control bar.</summary>
    public bool HasScopeControls => HasTimelines || (FolderPicker?.HasFolders ?? false);

    /// <summary>Tag type choices, built from the registry.</summary>
    public ObservableCollection<TagTypeChoice> TagTypeChoices { get; } = new();

    /// <summary>Presence tag-group choices.</summary>
    public ObservableCollection<PresenceScopeChoice> PresenceScopeChoices { get; } = new();

    /// <summary>
    /// Adds the six sections with contentIndex 0 to 5, which are the ActiveSectionIndex values that
    /// VisiblePanes, ApplySections and IsDrillInChipVisible switch on. `First` throws if
    /// ActiveSectionIndex is outside that range.
    /// </summary>
    private void BuildNavigationSections()
    {
        NavigationSections.Add(new ReorderableNavigationItem(new Guid("6b702b04-b276-47d8-a877-819420255001"), "Links", "Links", contentIndex: 0));
        NavigationSections.Add(new ReorderableNavigationItem(new Guid("6b702b04-b276-47d8-a877-819420255002"), "Arcs", "Arcs", contentIndex: 1));
        NavigationSections.Add(new ReorderableNavigationItem(new Guid("6b702b04-b276-47d8-a877-819420255003"), "Presence", "Presence", contentIndex: 2));
        NavigationSections.Add(new ReorderableNavigationItem(new Guid("6b702b04-b276-47d8-a877-819420255004"), "Timelines", "Path", contentIndex: 3));
        NavigationSections.Add(new ReorderableNavigationItem(new Guid("6b702b04-b276-47d8-a877-819420255005"), "Details", "Details", contentIndex: 4));
        NavigationSections.Add(new ReorderableNavigationItem(new Guid("6b702b04-b276-47d8-a877-819420255006"), "Draft", "Manuscript", contentIndex: 5));
        // The persisted order is applied before the reorder target exists, so the first layout
        // already reflects the user's saved order.
        FlatNavigationReorderTarget<ReorderableNavigationItem>.ApplyStoredOrder(NavigationSections, _settings.Current.AnalyticsNavigationOrder);
        NavigationSectionReorderTarget = new FlatNavigationReorderTarget<ReorderableNavigationItem>(
            NavigationSections,
            order =>
            {
                // The spread copies the reported order into a new collection before it is stored,
                // then Apply pushes the whole current settings object back.
                _settings.Current.AnalyticsNavigationOrder = [.. order];
                _settings.Apply(_settings.Current);
            });
        _activeNavigationSection = NavigationSections.First(item => item.ContentIndex == ActiveSectionIndex);
    }

    private void OpenSceneInEditor(SceneId sceneId)
    {
        EditSession.Open(sceneId);
    }

    /// <summary>
    /// The Library section is requested before NavigateToTag is raised, so any handler runs with
    /// that section already requested.
    /// </summary>
    internal void NavigateToLibraryTag(TagId tagId)
    {
        RequestSection("Library");
        NavigateToTag?.Invoke(tagId);
    }

    /// <summary>Raised (via <see cref="NavigateToWorkspaceTarget"/>) when an Analytics
    /// link reveals a target in the Workspace.</summary>
    public event Action<WorkspaceSearchTarget>? WorkspaceRevealRequested;

    /// <summary>
    /// The event fires before the section switch, so subscribers receive the target before the
    /// Workspace section is requested.
    /// </summary>
    internal void NavigateToWorkspaceTarget(WorkspaceSearchTarget target)
    {
        WorkspaceRevealRequested?.Invoke(target);
        RequestSection("Workspace");
    }

    /// <summary>
    /// Counts every OnAfterMutation call, including change sets that dirty no pane.
    /// </summary>
    internal int MutationCallbackCount { get; private set; }

    /// <summary>
    /// Order matters here. The drill-in chip is checked first, so a mutation that moves its
    /// surfaces away from the applied state retires it. Selector and chooser reconciliation happen
    /// before panes are marked. Panes are only marked dirty here; a rebuild is scheduled only while
    /// the main section or the Goals surface is active. Otherwise the dirty set waits for the next
    /// activation.
    /// </summary>
    private void OnAfterMutation(ChangeSet changeSet)
    {
        MutationCallbackCount++;
        SyncDrillInChip();
        if (CanonicalSelectorInterest.Matches(changeSet))
        {
            _canonicalSelectorsDirty = true;
        }

        // Chooser reconciliation is skipped until initialization has completed.
        if (_initialized && TimelineNamingInterest.Matches(changeSet))
        {
            ReconcileTimelineChoosers();
        }

        var metadataOnly = IsSceneMetadataOnly(changeSet);
        if (metadataOnly && _initialized)
        {
            CoveragePane.RefreshSceneTitles();
        }

        foreach (var pane in _panes)
        {
            if (!pane.MutationInterest.Matches(changeSet))
            {
                continue;
            }

            // For scene-metadata-only changes the coverage pane was already updated by
            // RefreshSceneTitles above, so it is not marked for a full rebuild.
            if (!metadataOnly || !ReferenceEquals(pane, CoveragePane))
            {
                _dirtyPanes.Add(pane);
            }
        }

        // Poke goes through the debouncer, so a burst of mutations results in one
        // ReconcileVisibleDirtyPanes call when it elapses.
        if ((_isActiveSection || _isGoalsSurfaceActive) && _dirtyPanes.Count > 0)
        {
            _recomputeDebouncer.Poke();
        }
    }

    /// <summary>
    /// True only for a non-empty change set whose every clause touches no entity kind besides Scene
    /// and whose Aspects equal exactly Metadata. A Scene clause with Aspects Metadata passes. Any
    /// clause naming another entity kind, or with different aspects, makes it false. The IsNone
    /// check matters because All returns true on an empty clause list.
    /// </summary>
    private static bool IsSceneMetadataOnly(ChangeSet changeSet)
    {
        return !changeSet.IsNone
            && changeSet.Clauses.All(clause => (clause.Entities & ~EntityKinds.Scene) == 0
                && clause.Aspects == ChangeAspects.Metadata);
    }

    private void OnRecomputeDebounceElapsed()
    {
        ReconcileVisibleDirtyPanes();
    }

    /// <summary>
    /// Only marks panes. Nothing is rebuilt until the next reconcile, for example on activation or
    /// debounce.
    /// </summary>
    internal void MarkAllPanesDirty()
    {
        foreach (var pane in _panes) _dirtyPanes.Add(pane);
    }

    /// <summary>
    /// The debouncer is stopped because the dirty panes are reconciled synchronously at the end.
    /// Panes that opt into RefreshOnActivation are forced dirty even without a mutation.
    /// </summary>
    public override void OnActivated()
    {
        _isGoalsSurfaceActive = false;
        _isActiveSection = true;
        _workspace = _project.WorkspaceManager;
        UsagePane.SetActive(false);
        FolderPicker.Reconcile(_project.LibraryManager.StoryScenePosition);
        OnPropertyChanged(nameof(HasScopeControls));
        _recomputeDebouncer.Stop();
        foreach (var pane in _panes)
        {
            if (pane.RefreshOnActivation)
            {
                _dirtyPanes.Add(pane);
            }
        }

        ReconcileVisibleDirtyPanes();
    }

    public override void OnDeactivated()
    {
        _isActiveSection = false;
        UsagePane.SetActive(false);
        _recomputeDebouncer.Stop();
    }

    /// <summary>
    /// Unlike OnActivated, only the panes visible on the Goals surface are marked. The usage pane
    /// is activated only when the Usage tab (0 or 1) is showing.
    /// </summary>
    internal void OnGoalsActivated()
    {
        _isActiveSection = false;
        _isGoalsSurfaceActive = true;
        UsagePane.SetActive(IsUsageGoalsTabVisible());
        foreach (var pane in VisiblePanes(goalsSurface: true))
        {
            if (pane.RefreshOnActivation)
            {
                _dirtyPanes.Add(pane);
            }
        }

        ReconcileVisibleDirtyPanes();
    }

    internal void OnGoalsDeactivated()
    {
        _isGoalsSurfaceActive = false;
        UsagePane.SetActive(false);
        _recomputeDebouncer.Stop();
    }

    /// <summary>
    /// Idempotent through _isTornDown. The mutation subscription is disposed first so no further
    /// OnAfterMutation can mark panes or poke the debouncer. Peek and EditSession are disposed only
    /// when this instance owns them.
    /// </summary>
    public override void Teardown()
    {
        if (_isTornDown) return;
        _isTornDown = true;
        _mutationSubscription.Dispose();
        _recomputeDebouncer.Stop();
        _recomputeDebouncer.Dispose();
        _dirtyPanes.Clear();
        _canonicalSelectorsDirty = false;
        foreach (var pane in _panes) pane.Teardown();
        if (_ownsPeek)
        {
            Peek.Dispose();
        }

        if (_ownsEditSession)
        {
            EditSession.Dispose();
        }
    }

    /// <summary>
    /// The tag-type and presence lists must each produce at least one choice, because indexing [0]
    /// throws on an empty collection. The first entry of each list becomes the initial selection.
    /// </summary>
    private void PopulateSelectorChoices(ProjectManager project)
    {
        TagTypeChoiceFactory.Sync(TagTypeChoices, project.LibraryManager.Registry.Types.Items.ToList());
        FrequencySortChoices.Add(new FrequencySortChoice(FrequencySortKey.SceneCount, "Scenes"));
        FrequencySortChoices.Add(new FrequencySortChoice(FrequencySortKey.BeatCount, "Beats"));
        SelectedFrequencySortKey = FrequencySortChoices[0];

        PresenceScopeChoices.Clear();
        foreach (var choice in PresenceScopeChoiceFactory.Build(project.LibraryManager.Registry.Types.Items.ToList()))
        {
            PresenceScopeChoices.Add(choice);
        }

        SelectedPresenceScope = PresenceScopeChoices[0];
        SelectedOutcomesTagType = TagTypeChoices[0];
    }

    protected override string GetOwnSectionName() => "Analysis";

    /// <summary>
    /// Canonical selectors are reconciled before the filter is built, so the filter never refers to
    /// a tag type the registry no longer has. With includeFilterIndependent every pane is rebuilt
    /// immediately, visible or not, and cleared from the dirty set. Otherwise only filter-dependent
    /// panes are marked. Those are rebuilt now only when the main section is active; when it is
    /// not, they stay dirty until the next activation.
    /// </summary>
    private void Recompute(bool includeFilterIndependent = false)
    {
        _recomputeDebouncer.Stop();
        GraphPane.RequestSettleFitOnNextRebuild(force: false);
        if (_canonicalSelectorsDirty)
        {
            ReconcileCanonicalSelectors();
        }

        _currentFilter = BuildCurrentFilter();
        UpdatePresenceScopeAvailability();
        UpdateResultsTagTypeAvailability();

        SyncCompareScopeLabels();
        SyncDrillInChip();

        if (includeFilterIndependent)
        {
            foreach (var pane in _panes)
            {
                ReconcilePane(pane);
                _dirtyPanes.Remove(pane);
            }
        }
        else
        {
            foreach (var pane in _panes)
            {
                if (pane.UsesAnalysisFilter) _dirtyPanes.Add(pane);
            }

            if (_isActiveSection)
            {
                ReconcileVisibleDirtyPanes();
            }
        }
    }

    /// <summary>
    /// Example: selected timeline titled "A" with a folder selection summarised as "2 folders"
    /// gives "A · 2 folders". With no timeline the label starts from the whole-draft text. Every
    /// overlay-compare pane receives the same label.
    /// </summary>
    private void SyncCompareScopeLabels()
    {
        var baseLabel = SelectedTimeline?.Title ?? "Whole draft (all paths)";
        if (FolderPicker.HasSelection)
        {
            baseLabel += " · " + FolderPicker.SummaryText;
        }

        foreach (var pane in _panes.OfType<IOverlayComparePane>())
        {
            pane.CompareFraming.ActiveScopeLabel = baseLabel;
        }
    }

    /// <summary>
    /// The scene set is used only when a timeline is selected and the set is non-empty; an empty
    /// set becomes null. MinFrequency is clamped so 0 or a negative value becomes 1. Chronology
    /// positions are built on every call, whichever axis is chosen.
    /// </summary>
    private AnalysisFilter BuildCurrentFilter()
    {
        IReadOnlySet<SceneId>? sceneIds = SelectedTimeline is { } timeline
            ? _workspace.SceneDataIdsForTimeline(timeline)
            : null;
        IReadOnlyDictionary<SceneId, int>? chronology = BuildChronologyPositions();
        return new AnalysisFilter(
            OnScreenOnly,
            SelectedTagType,
            CharactersOnly,
            Math.Max(1, MinFrequency),
            sceneIds: sceneIds is { Count: > 0 } ? sceneIds : null,
            folderIds: FolderPicker.SelectedFolderIds,
            axis: UseChronologyAxis ? SceneAxis.Chronology : SceneAxis.Discourse,
            chronologyPositions: chronology,
            pathIncludedFocusIds: SelectedTimeline?.IncludedFocusIds.Select(id => id.Value).ToHashSet());
    }

    /// <summary>
    /// Maps the current section and sub-tab indexes to the pane or panes on screen. On the Goals
    /// surface, tab 0 shows usage, tab 1 shows usage plus stats, and any other tab shows goals. An
    /// unknown main section index yields no pane.
    /// </summary>
    private IEnumerable<IAnalyticsPane> VisiblePanes(bool goalsSurface = false)
    {
        if (goalsSurface)
        {
            switch (ActiveGoalsTabIndex)
            {
                case 0:
                    yield return UsagePane;
                    break;
                case 1:
                    yield return UsagePane;
                    yield return StatsPane;
                    break;
                default:
                    yield return GoalsPane;
                    break;
            }

            yield break;
        }

        switch (ActiveSectionIndex)
        {
            case 0:
                yield return GraphPane;
                break;
            case 1:
                switch (ActiveArcsTabIndex)
                {
                    case 1:
                        yield return FortunePane;
                        break;
                    case 2:
                        yield return RelationshipPane;
                        break;
                    case 3:
                        yield return ThreadTimelinePane;
                        break;
                    default:
                        yield return MetricPane;
                        break;
                }

                break;
            case 2:
                // Presence sub-tab 1 shows the frequency bars; every other value shows the
                // heatmap.
                yield return ActivePresenceTabIndex == 1 ? FrequencyBarsPane : HeatmapPane;
                break;
            case 3:
                switch (ActiveTimelinesTabIndex)
                {
                    case 0:
                        yield return TimelinePane;
                        break;
                    case 2:
                        yield return NonlinearOrderPane;
                        break;
                    // Every Timelines sub-tab except 0 and 2 shows an outcomes pane chosen by
                    // ActiveOutcomesTabIndex.
                    default:
                        yield return ActiveOutcomesTabIndex switch
                        {
                            1 => RelationshipOutcomesPane,
                            2 => ConsequenceChainPane,
                            _ => OutcomesPane
                        };
                        break;
                }

                break;
            case 4:
                yield return CoveragePane;
                break;
            case 5:
                // Manuscript sub-tab 2 shows tag passages; any other value shows the draft.
                yield return ActiveManuscriptTabIndex == 2 ? TagPassagesPane : DraftPane;
                break;
        }
    }

    private bool IsUsageGoalsTabVisible() => ActiveGoalsTabIndex is 0 or 1;

    /// <summary>
    /// Rebuilds only panes that are both dirty and visible; hidden dirty panes keep their flag for
    /// later. When nothing qualifies it returns before stopping the debouncer. Selector,
    /// presence-scope, results-tag-type and timeline-choice refreshes run only on the main section,
    /// and each runs only when a pane that uses it is about to be rebuilt.
    /// </summary>
    private void ReconcileVisibleDirtyPanes()
    {
        if (_dirtyPanes.Count == 0)
        {
            return;
        }

        // The filtered result is copied to an array because the loop below removes entries from
        // _dirtyPanes while iterating.
        var visible = VisiblePanes(_isGoalsSurfaceActive).Where(_dirtyPanes.Contains).ToArray();
        if (visible.Length == 0)
        {
            return;
        }

        _recomputeDebouncer.Stop();
        if (_isActiveSection && _canonicalSelectorsDirty)
        {
            ReconcileCanonicalSelectors();
            _currentFilter = BuildCurrentFilter();
        }

        if (_isActiveSection
            && (visible.Contains(HeatmapPane) || visible.Contains(FrequencyBarsPane)))
        {
            UpdatePresenceScopeAvailability();
        }

        if (_isActiveSection
            && (visible.Contains(OutcomesPane)
                || visible.Contains(RelationshipOutcomesPane)
                || visible.Contains(ConsequenceChainPane)))
        {
            UpdateResultsTagTypeAvailability();
        }

        if (_isActiveSection && visible.Contains(TimelinePane))
        {
            ReconcileTimelineChoices();
        }

        foreach (var pane in visible)
        {
            // The pane is cleared before reconciling, and re-marked if reconcile throws, so a
            // failed pane is retried later. Panes after the failing one are not reached and stay
            // dirty.
            _dirtyPanes.Remove(pane);
            try
            {
                ReconcilePane(pane);
            }
            catch
            {
                _dirtyPanes.Add(pane);
                throw;
            }
        }
    }

    /// <summary>
    /// The nonlinear order pane is the one pane given the path filter instead of the shared filter.
    /// The graph pane gets a non-forced settle-fit request before each rebuild.
    /// </summary>
    private void ReconcilePane(IAnalyticsPane pane)
    {
        if (ReferenceEquals(pane, GraphPane))
        {
            GraphPane.RequestSettleFitOnNextRebuild(force: false);
        }

        pane.Reconcile(ReferenceEquals(pane, NonlinearOrderPane) ? BuildPathFilter() : _currentFilter);
    }

    /// <summary>
    /// Re-syncs the tag-type choices from the registry, then lets each dependent selector
    /// re-resolve against them. SelectedTagType is swapped for the registry instance with the same
    /// Id, or null if that type is gone. The backing field is written directly, with the
    /// notification raised here rather than through the property setter.
    /// </summary>
    private void ReconcileCanonicalSelectors()
    {
        var project = _project;
        var canonicalTypes = project.LibraryManager.Registry.Types.Items.ToList();
        TagTypeChoiceFactory.Sync(TagTypeChoices, canonicalTypes);
        ReconcilePresenceScopeChoice();
        GraphPane.ReconcileTagTypeSelections();
        ReconcileOutcomesTagTypeSelection();
        RelationshipPane.ReconcileTagTypeSelection();
        var lastTagTypeId = SelectedTagType?.Id;
        var replacement = lastTagTypeId is { } identifier
            ? canonicalTypes.FirstOrDefault(type => type.Id == identifier)
            : null;
        if (!ReferenceEquals(SelectedTagType, replacement))
        {
            _selectedTagType = replacement;
            OnPropertyChanged(nameof(SelectedTagType));
        }

        _canonicalSelectorsDirty = false;
    }

    private IReadOnlyDictionary<SceneId, int> BuildChronologyPositions()
    {
        return ChronologyPositionMap.Build(_project.WorkspaceManager.GetAllScenes());
    }

    public string DrillInChipLabel => _drillInSnapshot?.ChipLabel ?? string.Empty;

    /// <summary>
    /// The chip shows only while a snapshot exists and the user is still on the section the
    /// drill-in opened.
    /// </summary>
    public bool IsDrillInChipVisible
    {
        get
        {
            var snapshot = _drillInSnapshot;
            return snapshot is not null && ActiveSectionIndex == snapshot.SectionIndex;
        }
    }

    /// <summary>Explicitly restores the pre-drill-in analytic context.</summary>
    [RelayCommand]
    private void DismissDrillIn()
    {
        // The snapshot is cleared before surfaces are restored. During the restore, the transition
        // flag makes RetireDrillIn ignore the property changes it triggers. After restoring,
        // section index 4 (the Details entry) is selected regardless of the restored section.
        var snapshot = _drillInSnapshot;
        if (snapshot is null)
        {
            return;
        }

        _isDrillInTransition = true;
        try
        {
            _drillInSnapshot = null;
            foreach (var state in snapshot.Surfaces)
            {
                state.Surface.Restore(state.Value);
            }

            ActiveSectionIndex = 4;
            RaiseDrillInChipChanged();
        }
        finally
        {
            _isDrillInTransition = false;
        }
    }

    /// <summary>
    /// All applicable surfaces capture their state before any of them applies, so every captured
    /// value predates the drill-in. Surfaces apply in DrillInSurfaces order. The fingerprint is
    /// taken after applying, so SyncDrillInChip can tell when later changes move away from the
    /// drilled-in state. The flag is reset in finally even if a surface throws.
    /// </summary>
    internal void ApplyDrillIn(AnalyticsDrillInRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        _isDrillInTransition = true;
        try
        {
            var affectedSurfaces = DrillInSurfaces.Where(surface => surface.Applies(request)).ToArray();
            var restoreStates = affectedSurfaces.Select(surface => new DrillInSurfaceState(surface, surface.Capture())).ToArray();
            foreach (var surface in affectedSurfaces)
            {
                surface.Apply(request);
            }

            // An empty chip label keeps no snapshot, so the applied state has no chip and no
            // restore path.
            _drillInSnapshot = request.ChipLabel.Length == 0
                ? null
                : new DrillInSnapshot(
                    request,
                    request.SectionIndex,
                    request.ChipLabel,
                    restoreStates,
                    FingerprintDrillInState(request));
            RaiseDrillInChipChanged();
        }
        finally
        {
            _isDrillInTransition = false;
        }
    }

    /// <summary>
    /// Drops the snapshot without restoring anything. Calls made while a drill-in is being applied
    /// or dismissed are ignored.
    /// </summary>
    internal void RetireDrillIn()
    {
        if (_isDrillInTransition)
        {
            return;
        }

        if (_drillInSnapshot is null)
        {
            return;
        }

        _drillInSnapshot = null;
        RaiseDrillInChipChanged();
    }

    /// <summary>
    /// A fingerprint mismatch retires the chip. Otherwise notifications are raised anyway, because
    /// chip visibility also depends on ActiveSectionIndex.
    /// </summary>
    private void SyncDrillInChip()
    {
        if (_drillInSnapshot is { } snapshot
            && FingerprintDrillInState(snapshot.Request) != snapshot.AppliedFingerprint)
        {
            RetireDrillIn();
            return;
        }

        RaiseDrillInChipChanged();
    }

    private void RaiseDrillInChipChanged()
    {
        OnPropertyChanged(nameof(DrillInChipLabel));
        OnPropertyChanged(nameof(IsDrillInChipVisible));
    }

    /// <summary>
    /// Built once on first use and cached for the lifetime of the view model.
    /// </summary>
    private IReadOnlyList<DrillInSurface> DrillInSurfaces => _drillInSurfaces ??= BuildDrillInSurfaces();

    /// <summary>
    /// Each entry supplies a name, the predicate deciding whether a request touches it, and its
    /// capture, apply, restore and fingerprint functions. List order is the order in which surfaces
    /// are applied. The section surface applies only for SectionIndex 0 to 5.
    /// </summary>
    private IReadOnlyList<DrillInSurface> BuildDrillInSurfaces() =>
    [
        new("folder scope",
            static request => request.ScopeFolderId is not null,
            CaptureFolderScope,
            ApplyFolderScope,
            RestoreFolderScope,
            FingerprintFolderScope,
            true),
        new("section and sub-tab",
            static request => request.SectionIndex is >= 0 and <= 5,
            CaptureSections,
            ApplySections,
            RestoreSectionState,
            FingerprintSections,
            false),
        new("pane selectors",
            HasPaneSelectors,
            CapturePaneSelectors,
            ApplyPaneSelectors,
            RestorePaneSelectorState,
            FingerprintPaneSelectorState,
            true),
        new("active route",
            static request => request.ActiveRouteId is not null,
            CaptureActiveRoute,
            ApplyActiveRoute,
            RestoreActiveRoute,
            FingerprintActiveRoute,
            true),
        new("compare route",
            static request => request.CompareRouteId is not null,
            CaptureCompareStates,
            ApplyCompareRoute,
            RestoreCompareSnapshot,
            FingerprintCompareSnapshot,
            true),
    ];

    /// <summary>
    /// The pane selectors surface applies only when the request sets at least one focus, tag type,
    /// mode or graph option, or a graph scope other than Decisions.
    /// </summary>
    private static bool HasPaneSelectors(AnalyticsDrillInRequest request) =>
        request.FocusSceneIds is { Count: > 0 }
        || request.PrimaryTagTypeId is not null
        || request.SecondaryTagTypeId is not null
        || request.LinksSourceLayer is not null
        || request.LinksMode is not null
        || request.TraitLensEntityIds is { Count: > 0 }
        || request.MetricKeyId is not null
        || request.FocusTagIds is { Count: > 0 }
        || request.RelationshipFromTagId is not null
        || request.RelationshipToTagId is not null
        || request.ResultsFacet is not null
        || request.SortByBeats is not null
        || request.AggregationDepth is not null
        || request.UseBarChart is not null
        || request.GraphFocusId is not null
        || request.GraphFocusIds is { Count: > 0 }
        || request.GraphConnectorId is not null
        || request.GraphScope is not TimelineTreeScope.Decisions;

    /// <summary>
    /// Example: SectionIndex 3 with SubTabIndex 2 sets ActiveTimelinesTabIndex to 2, which makes
    /// VisiblePanes yield the nonlinear order pane. Section 0 has no sub-tab, so a sub-tab index is
    /// ignored there, and the outcomes sub-tab is never set by this path.
    /// </summary>
    private void ApplySections(AnalyticsDrillInRequest request)
    {
        ActiveSectionIndex = request.SectionIndex;
        if (request.SubTabIndex is not { } tab)
        {
            return;
        }

        switch (request.SectionIndex)
        {
            case 1:
                ActiveArcsTabIndex = tab;
                break;
            case 2:
                ActivePresenceTabIndex = tab;
                break;
            case 3:
                ActiveTimelinesTabIndex = tab;
                break;
            case 4:
                CoveragePane.ActiveDetailsTabIndex = tab;
                break;
            case 5:
                ActiveManuscriptTabIndex = tab;
                break;
        }
    }

    /// <summary>
    /// Captures every tab index, including outcomes and details, so a restore brings back tabs the
    /// drill-in may not have touched.
    /// </summary>
    private SectionState CaptureSections() => new(
        ActiveSectionIndex,
        ActiveArcsTabIndex,
        ActivePresenceTabIndex,
        ActiveTimelinesTabIndex,
        ActiveOutcomesTabIndex,
        ActiveManuscriptTabIndex,
        CoveragePane.ActiveDetailsTabIndex);

    /// <summary>
    /// The section is set before the sub-tabs, mirroring ApplySections.
    /// </summary>
    private void RestoreSections(SectionState state)
    {
        ActiveSectionIndex = state.Section;
        ActiveArcsTabIndex = state.ArcsTab;
        ActivePresenceTabIndex = state.PresenceTab;
        ActiveTimelinesTabIndex = state.TimelinesTab;
        ActiveOutcomesTabIndex = state.OutcomesTab;
        ActiveManuscriptTabIndex = state.ManuscriptTab;
        CoveragePane.ActiveDetailsTabIndex = state.DetailsTab;
    }
}
