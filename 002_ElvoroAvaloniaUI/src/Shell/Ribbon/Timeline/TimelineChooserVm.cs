using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Elvoro.AppDomain.Workspace;
using Elvoro.AppDomain.Workspace.Timelines;
using Elvoro.AvaloniaUI.Analytics.ViewModels.Graph;
using Elvoro.AvaloniaUI.Canvas;
using Elvoro.AvaloniaUI.Mvvm;
using Elvoro.Core.CommandCore;
using Elvoro.Core.Ids;
using Elvoro.Commands.AppDomain.Workspace.Timelines;
using Elvoro.VisualCore.Analytics.Timelines;
using Elvoro.VisualCore.Graph;

namespace Elvoro.AvaloniaUI.Shell.Ribbon.Timeline;

/// <summary>
/// The view-model behind the ribbon's Timeline chooser. The button reads back the current
/// timeline's title; opening the flyout puts the decision graph on a scrollable canvas
/// (<see cref="CanvasViewModel"/>) for the user to pick choices on. Picks that leave no
/// decision undecided resolve to a timeline; Save Timeline then names it. Deleting a saved
/// preset needs its own opt-in via <see cref="TimelineOptionVm.CanDelete"/>.
/// </summary>
public sealed partial class TimelineChooserVm : ObservableObject, ICanvasPaneViewModel
{
    private readonly WorkspaceManager _workspace;
    private readonly TimelineManager _manager;
    private readonly Action<TimelineView> _onChanged;

    private RootedFocusGraph _graph;
    private FocusDecisionFilterResult _filter;
    // Every pick the user has made, in the order they were made. A pick that would cut every
    // route off is held back as blocked instead.
    private readonly List<FocusId> _picks = [];
    // Picks that Fill the rest added on the user's behalf.
    private readonly HashSet<FocusId> _filledPicks = [];
    private IReadOnlyList<FocusDecisionNode> _outline = [];
    private Dictionary<Guid, Elvoro.AppDomain.Workspace.Managers.Focus> _focusById = [];
    private Dictionary<FocusId, FocusId> _sourceIdByOptionId = [];

    /// <summary>The DropDown's options, in display order — the base entry first, when there is one.</summary>
    public ObservableCollection<TimelineOptionVm> Options { get; } = [];

    /// <summary>The decision tree the flyout's canvas shows.</summary>
    internal TimelineTreeData DecisionGraph { get; private set; } = new([], [],
        AlignTerminalNodes: false, TimelineTreeNodePresentation.FocusCard, true);

    private TimelineChooserVm(WorkspaceManager workspace, TimelineManager manager,
        Action<TimelineView> onChanged, string baseEntryLabel, bool hasBaseEntry,
        bool allowPresetDeletion)
    {
        _workspace = workspace;
        _manager = manager;
        _onChanged = onChanged;
        _baseEntryLabel = baseEntryLabel;
        _hasBaseEntry = hasBaseEntry;
        _allowPresetDeletion = allowPresetDeletion;
        // This first capture is replaced by CaptureStory during build. The empty filter keeps the
        // fields non-null until Refilter runs.
        _graph = workspace.CaptureFocusGraph();
        _filter = new FocusDecisionFilterResult(
            new Dictionary<Guid, FocusOptionVerdict>(), []);
        // The canvas reads DecisionGraph through a delegate, so it always gets the current tree
        // after CaptureStory replaces it.
        CanvasViewModel = new TimelinePaneViewModel(_ => DecisionGraph, _ => { },
            canChangeScope: false, emptyStateText: "This story has one path and no decisions to choose.");
    }

    /// <summary>The canvas that shows <see cref="DecisionGraph"/> in the flyout.</summary>
    public TimelinePaneViewModel CanvasViewModel { get; }
    public Camera Camera => CanvasViewModel.Camera;

    /// <summary>The last evaluation of the picks, for the canvas and the ribbon.</summary>
    internal FocusDecisionFilterResult Filter => _filter;
    public bool HasPicks => _picks.Count > 0;

    /// <summary>The timeline the current picks narrow down to — the sole timeline when the
    /// story has no decisions, null while any decision is still undecided.</summary>
    public TimelineView? ResolvedTimeline { get; private set; }

    /// <summary>Whether there is anything to pick from.</summary>
    public bool HasOptions => Options.Count > 0;

    /// <summary>Whether there are any named timelines, with all their picks still present,
    /// to list. Kept separate from <see cref="HasOptions"/> so the menu can show its
    /// saved-timeline section by state.</summary>
    public bool HasSavedTimelines => _hasNamedTimelines;
    private bool _hasNamedTimelines;

    public bool HasDecisions => _outline.Count > 0;

    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(SaveCommand))]
    private string _saveName = string.Empty;

    /// <summary>
    /// The option the DropDown shows as selected — bindable, so the ribbon can follow the
    /// selection without any code-behind. Setting it applies that option.
    /// </summary>
    public TimelineOptionVm? SelectedOption
    {
        get => _selectedOption;
        set => ApplyOption(value);
    }

    private TimelineOptionVm? _selectedOption;

    /// <summary>The current timeline itself — null while the base entry is current.</summary>
    public TimelineView? SelectedTimeline
    {
        get => _selectedTimeline;
        private set
        {
            if (!SetProperty(ref _selectedTimeline, value)) return;
            // ButtonLabel falls back to the current timeline's title.
            OnPropertyChanged(nameof(ButtonLabel));
        }
    }
    private TimelineView? _selectedTimeline;

    /// <summary>The label of the base entry, which the button shows when nothing else is selected.</summary>
    public string BaseEntryLabel => _baseEntryLabel;
    /// <summary>Label used by the top entry: "All timelines" for Timeline, or a blank start for creation.</summary>
    private readonly string _baseEntryLabel;
    private readonly bool _hasBaseEntry;
    private readonly bool _allowPresetDeletion;

    /// <summary>The selected option's name, else the current timeline's title, else the base
    /// entry label.</summary>
    public string ButtonLabel => _selectedOption?.Name ?? _selectedTimeline?.Title ?? _baseEntryLabel;

    /// <summary>Whether the DropDown offers deletion on saved presets — the preset menu opts
    /// in; the ribbon's Timeline chooser stays false.</summary>
    public bool AllowPresetDeletion => _allowPresetDeletion;

    /// <summary>
    /// Builds the chooser from the workspace's current story: its decision outline, the
    /// evaluation of an empty set of picks, and the saved timelines as options.
    /// </summary>
    public static TimelineChooserVm BuildWithForkGroups(WorkspaceManager workspace,
        TimelineManager manager, Action<TimelineView> onChanged,
        string emptyLabel = "All timelines", bool allowPresetDeletion = false,
        bool hasBaseEntry = true)
    {
        ArgumentNullException.ThrowIfNull(workspace);
        ArgumentNullException.ThrowIfNull(manager);
        ArgumentNullException.ThrowIfNull(onChanged);
        ArgumentNullException.ThrowIfNull(emptyLabel);

        var vm = new TimelineChooserVm(
            workspace, manager, onChanged, emptyLabel, hasBaseEntry, allowPresetDeletion);
        // Capture must come first: Refilter evaluates against the captured graph, and
        // ReconcileOptions reads HasDecisions from the outline.
        vm.CaptureStory();
        vm.Refilter();
        vm.ReconcileOptions();
        return vm;
    }

    /// <summary>Makes a timeline current and announces it as the new selection.</summary>
    public void ApplySelection(TimelineView timeline)
    {
        ArgumentNullException.ThrowIfNull(timeline);
        SelectedTimeline = timeline;
        // FindOption ignores the base entry, so a timeline with no matching named option leaves
        // the selection null, and the button falls back to the timeline's title.
        SetSelectedOption(FindOption(timeline));
        _onChanged(timeline);
    }

    /// <summary>
    /// Shows a timeline as current without announcing it as a new selection.
    /// </summary>
    public void SyncSelection(TimelineView? timeline)
    {
        SelectedTimeline = timeline;
        // A null timeline selects the base entry. When the chooser has none, the selection becomes
        // null.
        SetSelectedOption(timeline == null ? BaseOption() : FindOption(timeline));
    }

    /// <summary>
    /// Rebuilds the chooser's state from the story as it is right now: fresh focus data from
    /// the workspace, a re-evaluation of the picks, and the options list. The options list
    /// is reconciled rather than rebuilt (<see cref="ReconcileOptions"/>), so existing
    /// <c>TimelineOptionVm</c> objects keep their identity.
    /// </summary>
    public void ReconcileFromProject()
    {
        CaptureStory();
        Refilter();
        ReconcileOptions();
    }

    /// <summary>
    /// Starts authoring a new timeline from a fresh story snapshot and an empty set of picks.
    /// </summary>
    public void BeginCreation()
    {
        // The snapshot is refreshed first so the new picks are evaluated against the current
        // story. The picks are then cleared and evaluated again.
        ReconcileFromProject();
        _picks.Clear();
        _filledPicks.Clear();
        SaveName = string.Empty;
        Refilter();
    }

    /// <summary>Toggle-only: clicking what's already picked un-picks it, a blocked option
    /// can't be clicked at all, and any other option is added to the picks, replacing a pick
    /// from the same decision. Returns false (no refilter) for a click that can't do
    /// anything.</summary>
    internal bool ToggleOption(Guid focusId)
    {
        var optionId = new FocusId(focusId);
        if (!_sourceIdByOptionId.ContainsKey(optionId)) return false;
        // A blocked option ignores clicks and does not refilter. An option with no verdict yet
        // gets the default, which is not RuledOut, so the click goes through.
        if (_filter.VerdictByOptionFocusId.GetValueOrDefault(focusId)
                is { State: FocusOptionState.RuledOut }) return false;

        // Clicking an option that is already picked releases it. This also drops its auto-filled
        // mark, so a later fill can add it again.
        if (_picks.Contains(optionId))
        {
            _picks.Remove(optionId);
            _filledPicks.Remove(optionId);
            Refilter();
            return true;
        }

        // One pick per decision: choosing another option in the same decision replaces the
        // old one.
        if (_sourceIdByOptionId.TryGetValue(optionId, out var sourceId))
            foreach (var sibling in _picks.Where(pick => _sourceIdByOptionId.GetValueOrDefault(pick)
                                                         == sourceId).ToList())
            {
                _picks.Remove(sibling);
                _filledPicks.Remove(sibling);
            }
        _picks.Add(optionId);
        // An option the user clicks counts as the user's own pick, even if Fill the rest added it
        // before.
        _filledPicks.Remove(optionId);
        Refilter();
        return true;
    }

    /// <summary>What clicking one graph option means right now, and why it's blocked if it is.</summary>
    internal string InteractionLabel(Guid focusId)
    {
        var optionId = new FocusId(focusId);
        if (!_sourceIdByOptionId.ContainsKey(optionId)) return string.Empty;
        var name = OptionLabel(optionId);
        var verdict = _filter.VerdictByOptionFocusId.GetValueOrDefault(focusId);
        if (verdict is { State: FocusOptionState.Picked })
            return $"Release “{name}”";
        if (verdict is not { State: FocusOptionState.RuledOut })
            return $"Require “{name}”";

        return verdict.BlockedByPickFocusId is Guid blocker
            ? $"“{name}” is blocked by “{OptionLabel(new FocusId(blocker))}”"
            : $"No remaining route includes “{name}”";
    }

    /// <summary>Fill the rest hands the user's picks to the graph's route search
    /// (<see cref="FocusTimelineRouteEnumerator.FindRoute"/>) and adds the choices of the
    /// route it found. Available only while there are decisions and the picks don't yet
    /// resolve to a timeline.</summary>
    private bool CanFillTheRest() => HasDecisions && ResolvedTimeline == null;

    [RelayCommand(CanExecute = nameof(CanFillTheRest))]
    private void FillTheRest()
    {
        // This search is unbounded, unlike Refilter's 4000-state cap, so on a large graph the fill
        // can take much longer than a toggle.
        var routeResult = FocusTimelineRouteEnumerator.FindRoute(
            _graph, [.. _picks.Select(pick => pick.Value)], maxCandidates: int.MaxValue);
        var route = routeResult.Route;
        // When no route fits the current picks, the fill does nothing and the picks stay as they
        // were.
        if (route == null) return;

        foreach (var id in route.SelectedChoiceFocusIds.Select(id => new FocusId(id)))
        {
            // The picks the user already made are kept. Only the missing choices of the route are
            // added and marked as filled.
            if (_picks.Contains(id)) continue;
            _picks.Add(id);
            _filledPicks.Add(id);
        }
        Refilter();
    }

    [RelayCommand(CanExecute = nameof(HasPicks))]
    private void ClearPicks()
    {
        _picks.Clear();
        _filledPicks.Clear();
        Refilter();
    }

    /// <summary>Captures the story's graph once, so every toggle, auto-fill and refilter
    /// reuses the same snapshot instead of re-traversing the workspace.</summary>
    private void CaptureStory()
    {
        // The order matters: the outline needs the graph, and the option index and tree are built
        // from the outline and the focus map.
        _graph = _workspace.CaptureFocusGraph();
        _outline = FocusDecisionOutline.Build(_graph);
        // ToDictionary throws on duplicate focus ids, so the workspace must return each focus only
        // once.
        _focusById = _workspace.GetAllFocuses().ToDictionary(focus => focus.Id.Value);
        // The map is replaced rather than cleared, so options from a previous capture don't linger
        // in it.
        _sourceIdByOptionId = [];
        IndexOptions(_outline);
        DecisionGraph = TimelineTreeBuilder.Build(_graph,
            _focusById.Values.Select(focus => new TimelineTreeFocusFacts(
                focus.Id.Value,
                focus.Concept,
                focus.Color.BodyColor,
                default,
                IsChoice: focus.Type == Elvoro.AppDomain.Workspace.Support.Enums.FocusType.Choice)).ToArray(),
            _focusById.Values.SelectMany(focus => focus.Outgoing.Items)
                .DistinctBy(connection => connection.Id)
                .Select(connection => new TimelineTreeConnectionFacts(
                    connection.Id.Value,
                    connection.ConnectReason,
                    default)).ToArray(),
            TimelineTreeScope.DecisionChoices);
        OnPropertyChanged(nameof(DecisionGraph));
        CanvasViewModel.RefreshTree();
    }

    private void IndexOptions(IReadOnlyList<FocusDecisionNode> nodes)
    {
        foreach (var node in nodes)
        {
            foreach (var option in node.Options)
                _sourceIdByOptionId[new FocusId(option.Id)] = new FocusId(node.SourceFocusId);
            IndexOptions(node.Children);
        }
    }

    // Evaluates the current picks against the captured graph and resolves them.
    private void Refilter()
    {
        _filter = FocusDecisionFilter.Evaluate(
            _graph, [.. _picks.Select(pick => pick.Value)],
            probeBudget: 4000);
        // ResolvedTimeline is set before the notifications below, because CanSave and
        // CanFillTheRest read it when the commands are re-queried.
        ResolvedTimeline = ResolveTimeline();
        OnPropertyChanged(nameof(Filter));
        OnPropertyChanged(nameof(HasPicks));
        OnPropertyChanged(nameof(HasDecisions));
        OnPropertyChanged(nameof(SummaryLine));
        SaveCommand.NotifyCanExecuteChanged();
        FillTheRestCommand.NotifyCanExecuteChanged();
        ClearPicksCommand.NotifyCanExecuteChanged();
    }

    private TimelineView? ResolveTimeline()
    {
        // A story with no decisions always resolves, using empty picks, to its single timeline,
        // whatever _picks holds.
        if (!HasDecisions)
            return _manager.Resolve(_workspace, []);

        // Any undecided decision leaves the result null. That disables Save and keeps Fill the
        // rest enabled.
        if (_filter.UndecidedSourceFocusIds.Count > 0)
            return null;

        return _manager.Resolve(_workspace, _picks);
    }

    /// <summary>Commits the chosen option: the base entry clears the current timeline, any
    /// other option resolves its picks. An option whose picks no longer exist isn't applied;
    /// the chooser is rebuilt instead.</summary>
    private void ApplyOption(TimelineOptionVm? option)
    {
        // Re-selecting the option already selected is a no-op, so it never re-resolves and never
        // raises _onChanged a second time.
        if (ReferenceEquals(_selectedOption, option)) return;
        // A null option falls through to PicksAreLive(null), which counts as live, so null is
        // applied like the base entry and clears the timeline.
        if (option is not { IsBaseEntry: true } && !PicksAreLive(option?.PickedFocusIds))
        {
            ReconcileFromProject();
            // The selection is left unchanged, and this notification makes a bound DropDown read
            // back the old option instead of keeping the stale one it just sent.
            OnPropertyChanged(nameof(SelectedOption));
            return;
        }

        SetSelectedOption(option);
        // The base entry means no timeline at all — `SelectedTimeline` null does exactly
        // that already.
        SelectedTimeline = option == null || option.IsBaseEntry
            ? null
            : _manager.Resolve(_workspace, option.PickedFocusIds);
        _onChanged(SelectedTimeline);
    }

    /// <summary>Moves the selection without applying it.</summary>
    private void SetSelectedOption(TimelineOptionVm? option)
    {
        if (ReferenceEquals(_selectedOption, option)) return;
        _selectedOption = option;
        OnPropertyChanged(nameof(SelectedOption));
        OnPropertyChanged(nameof(ButtonLabel));
    }

    /// <summary>The base entry, when there is one.</summary>
    private TimelineOptionVm? BaseOption() => Options.FirstOrDefault(option => option.IsBaseEntry);

    private TimelineOptionVm? FindOption(TimelineView timeline) =>
        Options.FirstOrDefault(option => !option.IsBaseEntry && option.Id == timeline.Id);

    /// <summary>
    /// Whether every pick in <paramref name="picks"/> still names a Focus that exists in
    /// the workspace right now — a saved preset whose choices have since been deleted
    /// must not stay selectable as if it still resolved to something real.
    /// </summary>
    private bool PicksAreLive(IReadOnlyList<FocusId>? picks)
    {
        // Liveness is checked against the workspace as it is now, not the captured graph, so
        // deletions made since the last capture are caught.
        var liveFocusIds = _workspace.GetAllFocuses().Select(focus => focus.Id).ToHashSet();
        // A null list counts as live.
        return picks?.All(liveFocusIds.Contains) ?? true;
    }

    /// <summary>
    /// Brings the options in line with the timelines: the base entry (when there is one),
    /// then every named timeline whose picks all still exist. Existing options are kept and
    /// renamed rather than recreated. A selected option that dropped out of the list falls
    /// back to the base entry.
    /// </summary>
    public void ReconcileOptions()
    {
        var liveFocusIds = _workspace.GetAllFocuses().Select(focus => focus.Id).ToHashSet();
        var optionFacts = new List<TimelineOptionFacts>();
        if (_hasBaseEntry)
            optionFacts.Add(new(TimelineEntryId.None, _baseEntryLabel, [], IsBaseEntry: true));

        // Only entries with a non-blank title and all-live picks are listed. Unnamed entries and
        // entries with deleted choices are hidden, not removed.
        var savedTimelines = _manager.Entries
            .Where(entry => !string.IsNullOrWhiteSpace(entry.CustomTitle) &&
                            entry.PickedChoiceFocusIds.All(liveFocusIds.Contains))
            .Select(entry => new TimelineOptionFacts(entry.Id, entry.CustomTitle!, entry.PickedChoiceFocusIds, false))
            .ToList();
        _hasNamedTimelines = savedTimelines.Count > 0;
        optionFacts.AddRange(savedTimelines);

        // Without a base entry and without decisions, the story's sole timeline is offered as
        // an option (without persisting it), so naming it renames that timeline instead of
        // creating a second one.
        if (!_hasBaseEntry && !HasDecisions)
        {
            var sole = _manager.Resolve(_workspace, []);
            // The sole timeline is added only when no saved entry already has its id, so the list
            // never holds the same id twice.
            if (sole is not null && optionFacts.All(fact => fact.Id != sole.Id))
                optionFacts.Add(new(sole.Id, sole.Title, [], false));
        }

        // Matching is by id, so an existing option keeps its object identity and only its name is
        // updated. Deletability is fixed when the option is created.
        CollectionSync.ReconcileById(Options, optionFacts, fact => fact.Id, option => option.Id,
            fact => new TimelineOptionVm(fact.Id, fact.Name, fact.PickedFocusIds,
                fact.IsBaseEntry, _allowPresetDeletion && !fact.IsBaseEntry, DeleteOption),
            (fact, option) =>
            {
                option.Rename(fact.Name);
                return option;
            });
        OnPropertyChanged(nameof(HasOptions));
        OnPropertyChanged(nameof(HasSavedTimelines));

        // An option that was dropped from the list leaves the selection pointing at a value
        // no longer present in the options — fall back to the base entry instead.
        if (_selectedOption != null && !Options.Contains(_selectedOption))
        {
            if (_hasBaseEntry) ApplyOption(BaseOption());
            else SyncSelection(null);
        }
    }

    /// <summary>
    /// Deletes a preset row. Gates on <see cref="TimelineOptionVm.CanDelete"/> itself rather
    /// than trusting the caller, then removes the preset's name through the undoable
    /// <see cref="RenameTimelineCommand"/>, carrying null as the name.
    /// </summary>
    private void DeleteOption(TimelineOptionVm option)
    {
        if (!option.CanDelete) return;
        // Only a named entry can be deleted. An entry that is missing or unnamed makes this a
        // no-op.
        var existingName = _manager.Entries.FirstOrDefault(candidate => candidate.Id == option.Id)?.CustomTitle;
        if (existingName is null) return;
        // Passing null as the new name unnames the entry. That hides it from the options without
        // removing the timeline, and the change stays undoable.
        if (!_manager.CommandManager.Execute(new RenameTimelineCommand(
                () => _manager, option.Id, existingName, null)).Success) return;
        ReconcileOptions();
    }

    /// <summary>Save names the resolved timeline through the undoable
    /// <see cref="RenameTimelineCommand"/>, makes it current and starts over with empty
    /// picks. Available once the picks resolve to a timeline and a name is entered.</summary>
    private bool CanSave() => ResolvedTimeline != null && !string.IsNullOrWhiteSpace(SaveName);

    [RelayCommand(CanExecute = nameof(CanSave))]
    private void Save()
    {
        // The picks are checked again because focuses can be deleted after the picks resolved.
        // Stale picks trigger a rebuild instead of naming a timeline that no longer resolves to
        // real focuses.
        if (!PicksAreLive(_picks))
        {
            ReconcileFromProject();
            return;
        }
        // The name is trimmed before use. CanSave already rejects a blank name, so the trimmed
        // title is never empty.
        var title = SaveName.Trim();
        var id = ResolvedTimeline!.Id;
        // A null existing name means the timeline was never named. The rename command receives it
        // as the previous value, so undo can clear the name again.
        var existingName = _manager.Entries.FirstOrDefault(entry => entry.Id == id)?.CustomTitle;
        if (!_manager.CommandManager.Execute(new RenameTimelineCommand(
                () => _manager, id, existingName, title)).Success)
            return;
        // The options are reconciled before ApplySelection, so FindOption can already see the
        // newly named option and select it.
        ReconcileOptions();
        // The saved title is applied with a with-expression, because ResolvedTimeline still
        // carries the title it was resolved with.
        ApplySelection(ResolvedTimeline with { Title = title });
        _picks.Clear();
        _filledPicks.Clear();
        SaveName = string.Empty;
        Refilter();
        // The event fires only after the rename succeeded and the picks were reset. A failed
        // rename returns earlier and leaves the flyout open with its picks.
        CloseRequested?.Invoke();
    }

    /// <summary>Fires after a committed Save Timeline: the flyout's job is done and it
    /// should close.</summary>
    public event Action? CloseRequested;

    /// <summary>The single-line summary — how many decisions there are or remain
    /// undecided, and a fixed line for the one-path story.</summary>
    public string SummaryLine
    {
        get
        {
            // The order matters: "no decisions" is checked before the pick count, because a story
            // with no decisions has no picks to count.
            if (!HasDecisions) return "One timeline · this story has no decisions";
            if (_picks.Count == 0)
                return $"{DecisionCountLabel(CountDecisions())} · nothing picked";
            if (_filter.UndecidedSourceFocusIds.Count == 0) return "Nothing left to decide";
            return $"{DecisionCountLabel(_filter.UndecidedSourceFocusIds.Count)} left";
        }
    }

    private string OptionLabel(FocusId optionId)
    {
        if (!_focusById.TryGetValue(optionId.Value, out var focus))
            return "Untitled focus";
        return _sourceIdByOptionId.TryGetValue(optionId, out var sourceId)
            ? focus.ChoiceLabel(sourceId)
            : focus.ChoiceLabel();
    }

    private int CountDecisions() => CountDecisions(_outline);

    private static int CountDecisions(IReadOnlyList<FocusDecisionNode> nodes) =>
        nodes.Sum(node => 1 + CountDecisions(node.Children));

    private static string DecisionCountLabel(int count) =>
        count == 1 ? "1 decision" : $"{count} decisions";

    private sealed record TimelineOptionFacts(TimelineEntryId Id, string Name,
        IReadOnlyList<FocusId> PickedFocusIds, bool IsBaseEntry);

}
