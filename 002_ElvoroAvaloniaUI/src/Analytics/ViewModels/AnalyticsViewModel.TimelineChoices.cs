/*
 * Keeps the analytics page's timeline choice state in line with the project: the scope chooser,
 * the path chooser, the checked set of result-comparison routes, the compare routes on the overlay
 * panes, and the predicates that grey out presence scopes and outcome tag types.
 * ReconcileTimelineChoices reconciles or rebuilds both choosers, then
 * RefreshResultsTimelineChoices derives the result routes from the path chooser's options.
 * Checking a result route calls OnResultsComparisonChanged, which retires the drill-in and
 * reprojects the outcome panes. The _synchronizingResultsComparisons flag mutes that callback
 * during bulk changes, so each bulk change reprojects at most once. The fingerprint methods turn
 * compare and drill-in state into comparable strings.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging.Abstractions;
using Elvoro.AppDomain.Analysis;
using Elvoro.AppDomain.Library.Tags;
using Elvoro.AppDomain.Workspace.Timelines;
using Elvoro.Core.Ids;
using Elvoro.Core.Support;
using Elvoro.VisualCore.Analytics.Frequency;
using Elvoro.VisualCore.Analytics.Timelines;
using DevelopmentShift = Elvoro.VisualCore.Analytics.Arcs.DevelopmentShift;
using Elvoro.AvaloniaUI.Analytics.ViewModels.Choices;
using Elvoro.AvaloniaUI.Analytics.ViewModels.Graph;
using Elvoro.AvaloniaUI.Analytics.ViewModels.Outcomes;
using Elvoro.AvaloniaUI.Analytics.ViewModels.Timelines;
using Elvoro.AvaloniaUI.Effects;
using System.Collections.Immutable;
using Elvoro.AvaloniaUI.Shared.Picker;
using Elvoro.AvaloniaUI.Mvvm;
using Elvoro.AvaloniaUI.Shell.Ribbon.Timeline;
using Elvoro.AvaloniaUI.Shell;
using SkiaSharp;

namespace Elvoro.AvaloniaUI.Analytics.ViewModels;

public partial class AnalyticsViewModel
{
    /// <summary>
    /// Requests without a compare route change nothing. Section 3 replaces the whole checked result
    /// set with this one route. Any other section looks the route up by Guid in AvailableTimelines
    /// and silently ignores an unknown id.
    /// </summary>
    private void ApplyCompareRoute(AnalyticsDrillInRequest request)
    {
        if (request.CompareRouteId is not { } routeId)
            return;

        // Tagtype Outcomes projects one Outcomes pane over multiple routes,
        // so the route lands in the result comparison rather than an arc pane.
        if (request.SectionIndex == 3)
        {
            SetResultComparisonRoutes([routeId]);
            return;
        }

        var route = AvailableTimelines.FirstOrDefault(candidate => candidate.Id.Value == routeId);
        if (route is null)
            return;

        // All four overlay panes are switched on and given the same route.
        foreach (var pane in ComparePanes())
        {
            pane.IsCompareEnabled = true;
            pane.CompareTimelineChooser.ApplySelection(route);
        }
    }

    /// <summary>
    /// Enabled flags are restored even when a route id no longer resolves; that pane's chooser then
    /// keeps its current selection. The result routes are applied last, which reprojects the
    /// outcome panes once.
    /// </summary>
    private void RestoreCompareStates(CompareSnapshot snapshot)
    {
        foreach (var state in snapshot.ArcStates)
        {
            state.Pane.IsCompareEnabled = state.Enabled;
            if (state.RouteId is { } routeId
                && AvailableTimelines.FirstOrDefault(candidate => candidate.Id.Value == routeId) is { } route)
                state.Pane.CompareTimelineChooser.ApplySelection(route);
        }

        SetResultComparisonRoutes(snapshot.ResultRouteIds);
    }

    /// <summary>
    /// Pane entries follow ComparePanes order, and result ids are sorted so check order doesn't
    /// matter. Example: only the metric pane is enabled, on route A, and results {B, A} are
    /// checked; this gives "True:A;False:-;False:-;False:-|results=A,B".
    /// </summary>
    private string FingerprintCompareStates() =>
        string.Join(";", ComparePanes().Select(pane =>
            $"{pane.IsCompareEnabled}:{pane.CompareTimelineChooser.SelectedTimeline?.Id.Value.ToString() ?? "-"}"))
        + "|results="
        + string.Join(",", CaptureResultComparisonRouteIds().OrderBy(id => id));

    /// <summary>
    /// The fixed order here is part of the fingerprint format, so reordering changes every
    /// fingerprint.
    /// </summary>
    private IEnumerable<IOverlayComparePane> ComparePanes() =>
        [MetricPane, FortunePane, RelationshipPane, ThreadTimelinePane];

    /// <summary>
    /// Only surfaces that opt in and apply to this request contribute, joined by "|". The result is
    /// empty when none qualify.
    /// </summary>
    private string FingerprintDrillInState(AnalyticsDrillInRequest request) =>
        string.Join("|", DrillInSurfaces
            .Where(surface => surface.ParticipatesInFingerprint && surface.Applies(request))
            .Select(surface => surface.Fingerprint(request)));

    public ObservableCollection<FrequencySortChoice> FrequencySortChoices { get; } = [];

    /// <summary>
    /// Stays null until UpdatePresenceScopeAvailability first runs.
    /// </summary>
    public Func<IPickerEntity, bool>? PresenceScopeAvailability
    {
        get => _presenceScopeAvailability;
        private set => SetProperty(ref _presenceScopeAvailability, value);
    }

    /// <summary>
    /// Reconciles the presence scope availability and every presence pane
    /// to the current filter.
    /// </summary>
    private void ReconcilePresencePanes()
    {
        UpdatePresenceScopeAvailability();
        HeatmapPane.Reconcile(_currentFilter);
        FrequencyBarsPane.Reconcile(_currentFilter);
    }

    private void UpdatePresenceScopeAvailability()
    {
        // Clearing the type restriction and the characters-only flag makes availability
        // independent of those two filter settings. Otherwise the current scope would decide which
        // other scopes look available.
        var scopeFilter = _currentFilter with { RestrictToType = null, CharactersOnly = false };
        var availableTypeIds = _service.TagFrequencies(scopeFilter, null).Select(frequency => frequency.Tag.TagTypeId).ToHashSet();
        var hasNoteReferences = _service.NoteFrequencies(scopeFilter).Count > 0;
        // A fresh closure is assigned each time, so SetProperty sees a new value and raises
        // change. Non-scope entities always pass. A typed scope needs its type among the counted
        // tags. An untyped scope passes unless it is the note-references scope and no notes are
        // referenced.
        PresenceScopeAvailability = entity => entity is not PresenceScopeChoice scope
            || scope.Type is { } type && availableTypeIds.Contains(type.Id.Value)
            || scope.Type is null && (!scope.IsNoteReferences || hasNoteReferences);
    }

    /// <summary>
    /// Keeps the choice whose type id matches the current one. When the current selection is null
    /// or untyped, it falls back to the first choice. It writes the backing field and raises change
    /// itself, so nothing runs for the new value beyond that notification.
    /// </summary>
    private void ReconcilePresenceScopeChoice()
    {
        var identifier = SelectedPresenceScope?.Type?.Id;
        var preferred = identifier is { } current
            ? PresenceScopeChoices.FirstOrDefault(choice => choice.Type?.Id == current)
            : PresenceScopeChoices.FirstOrDefault();
        var replacement = preferred
            ?? PresenceScopeChoices.FirstOrDefault();
        if (ReferenceEquals(SelectedPresenceScope, replacement))
            return;

        _selectedPresenceScope = replacement;
        OnPropertyChanged(nameof(SelectedPresenceScope));
    }

    [RelayCommand]
    private void DecrementMinFrequency()
    {
        // Takes the last step below the current value. With steps [1, 2, 5, 10] and MinFrequency 5
        // this gives 2. With no lower step the default 0 falls through, and the value drops by one
        // but never below 1.
        var lowerStep = GraphPane.FrequencySteps.LastOrDefault(step => step < MinFrequency);
        MinFrequency = lowerStep > 0 ? lowerStep : Math.Max(1, MinFrequency - 1);
    }

    [RelayCommand]
    private void IncrementMinFrequency()
    {
        // With steps [1, 2, 5, 10] and MinFrequency 5 this gives 10. Above 10 the value rises by
        // one. In both cases MinFrequencyCeiling caps it.
        var higherStep = GraphPane.FrequencySteps.FirstOrDefault(step => step > MinFrequency);
        MinFrequency = Math.Min(MinFrequencyCeiling, higherStep > 0 ? higherStep : MinFrequency + 1);
    }

    // Analytics drives the ribbon's timeline chooser through its *local*
    // choice state, independent of the workspace's active focus.
    public TimelineView? SelectedTimeline
    {
        get => _selectedTimeline;
        set
        {
            // An unchanged value returns early, so the drill-in survives a reassignment of the
            // same timeline.
            if (!SetProperty(ref _selectedTimeline, value))
                return;

            // The presented drill-in belongs to the outgoing timeline; its
            // detail is dead while the page recomputes underneath.
            RetireDrillIn();

            // Before initialization only the field changes and the drill-in is retired; nothing is
            // recomputed.
            if (_initialized)
            {
                RefreshResultsTimelineChoices();
                Recompute(false);
            }
        }
    }

    public TimelinePaneViewModel TimelinePane { get; }
    public EndingFortunePaneViewModel OutcomesPane { get; }
    public EndingFortunePaneViewModel RelationshipOutcomesPane { get; }
    public ConsequenceChainPaneViewModel ConsequenceChainPane { get; }
    public NonlinearOrderPaneViewModel NonlinearOrderPane { get; }

    public Func<IPickerEntity, bool>? ResultsTagTypeAvailability
    {
        get => _resultsTagTypeAvailability;
        private set => SetProperty(ref _resultsTagTypeAvailability, value);
    }

    /// <summary>
    /// Same reconciliation rule as ReconcilePresenceScopeChoice, applied to the outcomes tag type.
    /// </summary>
    private void ReconcileOutcomesTagTypeSelection()
    {
        var identifier = SelectedOutcomesTagType?.Type?.Id;
        var replacement = identifier is { } current
            ? TagTypeChoices.FirstOrDefault(choice => choice.Type?.Id == current)
            : TagTypeChoices.FirstOrDefault();
        replacement ??= TagTypeChoices.FirstOrDefault();
        if (ReferenceEquals(SelectedOutcomesTagType, replacement))
            return;

        _selectedOutcomesTagType = replacement;
        OnPropertyChanged(nameof(SelectedOutcomesTagType));
    }

    /// <summary>
    /// A type counts if, in any checked outcome timeline, a tag fortune or either end of a
    /// relationship has non-zero net weight. It also counts if a consequence chain names one of its
    /// tags as a subject. With no checked timelines only chain subjects count.
    /// </summary>
    private void UpdateResultsTagTypeAvailability()
    {
        var availableTypeIds = new HashSet<Guid>();
        foreach (var timeline in ResolveOutcomeTimelines())
        {
            // Each timeline is measured on its own scene data only.
            var filter = _currentFilter with
            {
                RequiredSceneDataIds = _workspace.SceneDataIdsForTimeline(timeline)
            };
            // Net weight is the sum over beats, so beats of +2 and -2 cancel and the tag's type is
            // not counted.
            foreach (var fortune in _service.TagFortunes(filter).Where(fortune => fortune.Log.Sum(beat => beat.Weight) != 0))
                availableTypeIds.Add(fortune.Tag.TagTypeId);
            foreach (var relationship in _service.RelationshipFortunes(filter).Where(relationship => relationship.Beats.Sum(beat => beat.Weight) != 0))
            {
                availableTypeIds.Add(relationship.From.TagTypeId);
                availableTypeIds.Add(relationship.To.TagTypeId);
            }
        }

        // Chain subject tag ids that are not in the registry are skipped by TryGetValue.
        var typeIdsByTag = _project.LibraryManager.Registry.Tags.Items
            .ToDictionary(tag => tag.Id.Value, tag => tag.Type.Id.Value);
        foreach (var chain in BuildConsequenceChains())
        foreach (var identifier in chain.Events.SelectMany(entry => entry.SubjectTagIds))
            if (typeIdsByTag.TryGetValue(identifier, out var typeId))
                availableTypeIds.Add(typeId);

        ResultsTagTypeAvailability = entity =>
            entity is not TagTypeChoice { Type: { } type } || availableTypeIds.Contains(type.Id.Value);
    }

    /// <summary>
    /// Updated only by ReconcileTimelineChoosers, which raises HasScopeControls with it.
    /// </summary>
    public bool HasTimelines { get; private set; }
    public ObservableCollection<TimelineView> AvailableTimelines { get; } = [];
    public ObservableCollection<ResultsTimelineChoice> ResultsTimelineChoices { get; } = [];

    /// <summary>
    /// Both choosers are null until first built, and RefreshResultsTimelineChoices dereferences
    /// PathTimelineChooser, so a build has to come first.
    /// </summary>
    public TimelineChooserVm TimelineChooser { get; private set; } = null!;
    public TimelineChooserVm PathTimelineChooser { get; private set; } = null!;

    private void ReconcileTimelineChoices()
    {
        ReconcileTimelineChoosers();
        // Resolve up to 5000 routes so no live route drops out of the
        // available set.
        AvailableTimelines.SyncInPlace(_project.TimelineManager.Enumerate(_project.WorkspaceManager, maxRoutes: 5000));
    }

    private void ReconcileTimelineChoosers()
    {
        // The choosers are bound to one workspace manager instance. The same instance is
        // reconciled in place; a different instance gets new choosers.
        if (ReferenceEquals(_timelineChooserWorkspace, _project.WorkspaceManager))
        {
            TimelineChooser.ReconcileFromProject();
            PathTimelineChooser.ReconcileFromProject();
        }
        else
        {
            RebuildTimelineChoosers();
        }

        SyncSelectedTimeline(TimelineChooser.SelectedTimeline);
        RefreshResultsTimelineChoices();

        var hasChoices = _project.WorkspaceManager.HasChoiceFocuses();
        if (HasTimelines != hasChoices)
        {
            HasTimelines = hasChoices;
            OnPropertyChanged(nameof(HasTimelines));
            OnPropertyChanged(nameof(HasScopeControls));
        }
    }

    /// <summary>
    /// The scope selection is re-resolved by id against the new workspace, so a timeline with no
    /// matching entry leaves the new scope chooser with no active timeline.
    /// </summary>
    private void RebuildTimelineChoosers()
    {
        var selectedId = SelectedTimeline?.Id;
        var entry = selectedId is null ? null : _project.TimelineManager.Entries.FirstOrDefault(e => e.Id == selectedId);
        var activeTimeline = entry is null ? null
                                    : _project.TimelineManager.Resolve(_project.WorkspaceManager, entry.PickedChoiceFocusIds);

        var scopeChooser = BuildScopeTimelineChooser();
        scopeChooser.SyncSelection(activeTimeline);
        TimelineChooser = scopeChooser;
        OnPropertyChanged(nameof(TimelineChooser));

        var pathChooser = BuildPathTimelineChooser();
        pathChooser.SyncSelection(_selectedPathTimeline);
        PathTimelineChooser = pathChooser;
        OnPropertyChanged(nameof(PathTimelineChooser));
        // Recording the workspace last means a build that throws is attempted again on the next
        // reconcile.
        _timelineChooserWorkspace = _project.WorkspaceManager;
    }

    private TimelineChooserVm BuildScopeTimelineChooser() => TimelineChooserVm.BuildWithForkGroups(
        _project.WorkspaceManager,
        _project.TimelineManager,
        SelectTimelineFromChooser,
        "All timelines");

    private TimelineChooserVm BuildPathTimelineChooser() => TimelineChooserVm.BuildWithForkGroups(
        _project.WorkspaceManager,
        _project.TimelineManager,
        SelectPathTimelineFromChooser,
        "Create one…");

    internal void RefreshResultsTimelineChoices()
    {
        // The options are reconciled first, so the routes below come from the current project.
        PathTimelineChooser.ReconcileOptions();

        // The base entry is left out, and OfType drops options that don't resolve to a
        // TimelineView.
        var routes = PathTimelineChooser.Options
            .Where(option => !option.IsBaseEntry)
            .Select(option => _project.TimelineManager.Resolve(_workspace, option.PickedFocusIds))
            .OfType<TimelineView>()
            .ToArray();

        // The path selection is kept by id if it still exists, otherwise the first route,
        // otherwise null.
        var selected = _selectedPathTimeline;
        var replacement = selected is null
            ? null
            : routes.FirstOrDefault(timeline => timeline.Id == selected.Id);
        replacement ??= routes.FirstOrDefault();
        _selectedPathTimeline = replacement;
        var activeTimelineId = replacement?.Id;
        PathTimelineChooser.SyncSelection(replacement);

        // Choices raise OnResultsComparisonChanged while being reconciled or checked. The flag
        // mutes that, and finally clears it even if reconciliation throws.
        _synchronizingResultsComparisons = true;
        try
        {
            // New routes get a choice wired to the change callback. Existing routes keep their
            // choice object, updated in place, so its checked state carries over.
            ResultsTimelineChoices.ReconcileById(
                routes,
                timeline => timeline.Id,
                choice => choice.Timeline.Id,
                timeline => new ResultsTimelineChoice(timeline, OnResultsComparisonChanged),
                (timeline, choice) =>
                {
                    choice.Update(timeline);
                    return choice;
                });

            // The default is checked only once per view model. A later refresh leaves an emptied
            // checked set empty, and this check runs under the mute flag, so it doesn't reproject.
            if (!_resultsTimelineSelectionInitialized && ResultsTimelineChoices.Count > 0)
            {
                _resultsTimelineSelectionInitialized = true;
                // The selected path route is the default; without one the
                // first route is checked.
                var active = ResultsTimelineChoices.FirstOrDefault(choice =>
                                 choice.Timeline.Id == activeTimelineId)
                             ?? ResultsTimelineChoices[0];
                active.IsChecked = true;
            }
        }
        finally
        {
            _synchronizingResultsComparisons = false;
        }
    }

    /// <summary>
    /// Order matters here: retire the stale detail, reproject both outcome panes, then rebuild
    /// chain routes. Availability is recomputed only after initialization, because it queries the
    /// service and builds chains.
    /// </summary>
    private void OnResultsComparisonChanged()
    {
        if (_synchronizingResultsComparisons)
            return;

        // The presented detail is a projection of the comparison that made it;
        // changing that comparison retires the read.
        RetireDrillIn();

        // Reproject the outcome panes onto the changed comparison.
        OutcomesPane.ReprojectScope();
        RelationshipOutcomesPane.ReprojectScope();
        ConsequenceChainPane.RebuildRoutes();
        if (_initialized)
            UpdateResultsTagTypeAvailability();
    }

    /// <summary>
    /// Timelines come back in ResultsTimelineChoices order, filtered to checked ones; the result is
    /// empty when none are checked.
    /// </summary>
    internal IReadOnlyList<TimelineView> ResolveOutcomeTimelines() =>
        ResultsTimelineChoices
            .Where(choice => choice.IsChecked)
            .Select(choice => choice.Timeline)
            .ToArray();

    internal IReadOnlyList<Guid> CaptureResultComparisonRouteIds() =>
        ResultsTimelineChoices
            .Where(choice => choice.IsChecked)
            .Select(choice => choice.Timeline.Id.Value)
            .ToArray();

    /// <summary>
    /// Ids that match no choice are ignored. The callback fires once after the loop, even if no
    /// checked state changed.
    /// </summary>
    internal void SetResultComparisonRoutes(IEnumerable<Guid> routeIds)
    {
        var selected = routeIds.ToHashSet();
        _synchronizingResultsComparisons = true;
        try
        {
            foreach (var choice in ResultsTimelineChoices)
                choice.IsChecked = selected.Contains(choice.Timeline.Id.Value);
        }
        finally
        {
            _synchronizingResultsComparisons = false;
        }

        OnResultsComparisonChanged();
    }

    /// <summary>
    /// Goes through the SelectedTimeline setter, so chooser picks get the full retire-and-recompute
    /// path.
    /// </summary>
    private void SelectTimelineFromChooser(TimelineView? timeline) => SelectedTimeline = timeline;

    /// <summary>
    /// A null pick is ignored, so the path chooser can't clear the path selection.
    /// </summary>
    private void SelectPathTimelineFromChooser(TimelineView? timeline)
    {
        if (timeline is null)
            return;
        SelectPathTimeline(timeline);
    }
}
