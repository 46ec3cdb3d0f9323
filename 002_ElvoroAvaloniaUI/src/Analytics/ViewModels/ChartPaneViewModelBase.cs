using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Extensions.Logging;
using Elvoro.AppDomain.Analysis;
using Elvoro.AppDomain.Analysis.Results.Metrics;
using Elvoro.AppDomain.Project;
using Elvoro.AppDomain.Settings;
using Elvoro.AppDomain.Workspace;
using Elvoro.AppDomain.Workspace.Managers;
using Elvoro.AppDomain.Workspace.Timelines;
using Elvoro.AvaloniaUI.Analytics.ViewModels.Choices;
using Elvoro.AvaloniaUI.Analytics.ViewModels.SceneEdit;
using Elvoro.AvaloniaUI.Canvas;
using Elvoro.AvaloniaUI.Diagnostics;
using Elvoro.AvaloniaUI.Mvvm;
using Elvoro.AvaloniaUI.Shell.Ribbon.Timeline;
using Elvoro.Core.CommandCore.Invalidation;
using Elvoro.Core.Ids;

namespace Elvoro.AvaloniaUI.Analytics.ViewModels;

/// <summary>The shared spine of a canvas chart pane: the compare (Trail overlay) gate, the zoom camera, the axis-layer checkbox set and observed count, scene-edit open state, and the reconcile envelope. A chart pane derives from this and supplies only its own projection and rendering.</summary>
public abstract partial class ChartPaneViewModelBase : ObservableObject, ICanvasPaneViewModel, IAnalyticsPane, IOverlayComparePane, ISceneFocusPane
{
    private static readonly ILogger Log = AppLogging.CreateLoggerSafe<ChartPaneViewModelBase>();

    private readonly ISettingsService _settings;

    [ObservableProperty]
    private bool _isCompareEnabled;

    [ObservableProperty]
    private IReadOnlyList<Guid> _requestedFocusSceneIds = [];

    private string _timelineChoiceSignature = string.Empty;

    protected ChartPaneViewModelBase(
        ProjectManager project,
        AnalysisService service,
        WorkspaceManager workspace,
        IReadOnlyList<TimelineView> availableTimelines,
        Action<SceneId> openSceneEditor,
        Action dismissSceneEditor,
        ISceneEditSession editSession,
        ISettingsService settings)
    {
        Project = project ?? throw new ArgumentNullException(nameof(project));
        Service = service ?? throw new ArgumentNullException(nameof(service));
        ArgumentNullException.ThrowIfNull(workspace);
        OpenSceneEditor = openSceneEditor ?? throw new ArgumentNullException(nameof(openSceneEditor));
        DismissSceneEditor = dismissSceneEditor ?? throw new ArgumentNullException(nameof(dismissSceneEditor));
        EditSession = editSession ?? throw new ArgumentNullException(nameof(editSession));
        _settings = settings ?? throw new ArgumentNullException(nameof(settings));
        ArgumentNullException.ThrowIfNull(availableTimelines);

        // The signature is captured before the chooser is built, so the first reconcile sees no
        // topology change and keeps this chooser rather than rebuilding it.
        _timelineChoiceSignature = TimelineChoiceSignature();
        // The framing reads the chooser and compare flag through lambdas, so it always sees the
        // current chooser even after a rebuild replaces the instance.
        CompareFraming = new OverlayCompareFramingVm(
            chooser: () => CompareTimelineChooser,
            isComparing: () => IsCompareEnabled,
            applyRoute: ApplyCompareRoute);
        // Keyed on topology: rebuilt in ReconcileCompareTimelineChooser only when a fork or label edit changes the signature.
        CompareTimelineChooser = BuildCompareTimelineChooser();
        HasTimelines = workspace.HasChoiceFocuses();
        // The chooser and HasTimelines must both be set before this refresh, since the labels read
        // the chooser's selection.
        CompareFraming.Refresh();

        // These subscriptions are removed in Teardown; a pane that is dropped without Teardown
        // stays reachable from the settings service and the edit session.
        _settings.Changed += OnUserSettingsChanged;
        EditSession.Changed += OnEditSessionChanged;
    }

    protected ProjectManager Project { get; }

    protected AnalysisService Service { get; }

    /// <summary>The immutable user-settings snapshot the pane renders against, read at whatever moment a renderer or body runs. Settings changes land as a new snapshot on the base's <see cref="ISettingsService.Changed"/> subscription (see <see cref="OnUserSettingsChanged"/>).</summary>
    public UserSettings CurrentSettings => _settings.Current;

    protected WorkspaceManager Workspace => Project.WorkspaceManager;

    protected Action<SceneId> OpenSceneEditor { get; }

    protected Action DismissSceneEditor { get; }

    protected ISceneEditSession EditSession { get; }

    /// <summary>The shared scene-edit session, surfaced for the dock. The pane subscribes via the <see cref="EditSession"/> protected accessor.</summary>
    internal ISceneEditSession SceneEditSession => EditSession;

    protected AnalysisFilter CurrentFilter { get; private set; }

    /// <summary>
    /// Set by the subclass once its first reconcile may run; gates the selection notifications and projection refreshes so nothing heavy runs during construction.
    /// </summary>
    protected bool Initialized { get; set; }

    /// <summary>
    /// Raised when a pane interaction mutates a manual selector — its timeline chooser, the compare toggle, and the pane's own controls. Fires only while <see cref="Initialized"/>, so a change during construction or re-open defaulting doesn't bounce back.
    /// </summary>
    internal Action ManualSelectorChanged { get; set; }

    protected void NotifyManualSelectorChanged()
    {
        if (Initialized)
            ManualSelectorChanged?.Invoke();
    }

    /// <summary>
    /// Per-pane axis-label stretch range.
    /// </summary>
    public double MetricXStretchMin => 0.5;

    public double MetricXStretchMax => 6.0;

    /// <summary>
    /// The compared route's timeline for this pane's metric — the chooser's selection spent as a timeline. Null while comparing is off, or no route has been picked — either way no compared series exists and the pane computes and renders <c>base</c> alone.
    /// </summary>
    protected TimelineView CompareTimeline =>
        IsCompareEnabled ? CompareTimelineChooser.SelectedTimeline : null;

    public OverlayCompareFramingVm CompareFraming { get; }

    public TimelineChooserVm CompareTimelineChooser { get; private set; }

    /// <summary>Whether the project currently offers any choice focuses to compare against.</summary>
    public bool HasTimelines { get; private set; }

    public Camera Camera { get; } = new();

    public void Reconcile(AnalysisFilter filter)
    {
        var sw = Stopwatch.StartNew();
        // The chooser is reconciled before the filter is stored and OnReconcile runs, so the
        // subclass projects against the current topology and compare state.
        ReconcileCompareTimelineChooser();
        CurrentFilter = filter;
        OnReconcile(filter);
        sw.Stop();
        Log.LogDebug(
            "Analytics pane reconciled (pane={Pane}, durationMs={DurationMs})",
            GetType().Name,
            sw.Elapsed.TotalMilliseconds);
    }

    public abstract MutationInterest MutationInterest { get; }
    /// <summary>Subclasses supply their pane-specific reconcile over the filter already captured for this pass.</summary>
    protected abstract void OnReconcile(AnalysisFilter filter);

    /// <summary>
    /// Recompute and re-render from the current filter after a projection-affecting edit (compare timeline, axis layers), without re-picking the candidate pools or reseting defaults — the user's span/chain/metric/legend choices survive.
    /// </summary>
    protected abstract void RefreshCompareProjection();

    partial void OnIsCompareEnabledChanged(bool value)
    {
        // Refresh runs only once Initialized is set, so toggling compare during construction or
        // defaulting triggers no projection work.
        NotifyManualSelectorChanged();
        if (Initialized)
            RefreshCompareProjection();
        // The framing labels refresh regardless of Initialized, so the pill text stays right even
        // before the first reconcile.
        CompareFraming.Refresh();
    }

    private TimelineChooserVm BuildCompareTimelineChooser() =>
        TimelineChooserVm.BuildWithForkGroups(
            Project.WorkspaceManager,
            Project.TimelineManager,
            _ =>
            {
                // The chooser callback recomputes only while comparing, because with compare off
                // the selection has no series to draw.
                NotifyManualSelectorChanged();
                if (Initialized && IsCompareEnabled)
                    RefreshCompareProjection();
                CompareFraming.Refresh();
            },
            "All timelines",
            false,
            true);

    private void ApplyCompareRoute(TimelineView timeline)
    {
        // A null route is the stop-comparing path from the framing's command; it turns compare off
        // and leaves the chooser's selection as it was.
        if (timeline is null) { IsCompareEnabled = false; CompareFraming.Refresh(); return; }
        // The selection is applied before the flag flips, so the projection refresh triggered by
        // enabling compare already reads the new route.
        CompareTimelineChooser.ApplySelection(timeline);
        IsCompareEnabled = true;
        CompareFraming.Refresh();
    }

    /// <summary>Reconciled before every pass. The chooser is keyed on topology — a fresh instance per change, carrying over the prior selection when its entry still resolves.</summary>
    private void ReconcileCompareTimelineChooser()
    {
        // Only a change in whether any choice focuses exist raises HasTimelines; an unchanged
        // value skips the notification.
        if (Project.WorkspaceManager.HasChoiceFocuses() is var hasChoices && HasTimelines != hasChoices)
        {
            HasTimelines = hasChoices;
            OnPropertyChanged(nameof(HasTimelines));
            // A project that crossed into fork-free drops out of compare entirely rather than keeping a live route nothing still offers.
            if (!HasTimelines && IsCompareEnabled) IsCompareEnabled = false;
        }

        var signature = TimelineChoiceSignature();
        // An unchanged signature keeps the existing chooser and its selection; only the labels are
        // refreshed.
        if (_timelineChoiceSignature == signature) { CompareFraming.Refresh(); return; }
        _timelineChoiceSignature = signature;

        // The prior selection is carried over by id: the entry is looked up again and re-resolved
        // against the current workspace, and dropped if it no longer exists or no longer resolves.
        var prior = CompareTimelineChooser.SelectedTimeline?.Id;
        var rebuilt = BuildCompareTimelineChooser();
        var sameChoice = prior is { } candidateId
            ? Project.TimelineManager.Entries.FirstOrDefault(e => e.Id == candidateId)
            : null;
        var reResolved = sameChoice is null ? null : Project.TimelineManager.Resolve(Project.WorkspaceManager, sameChoice.PickedChoiceFocusIds);
        // SyncSelection on the new chooser is used before it is published, so no selection-changed
        // callback fires from a half-swapped state.
        if (reResolved != null) rebuilt.SyncSelection(reResolved);
        CompareTimelineChooser = rebuilt;
        // The chooser is replaced rather than mutated, so bindings need this explicit
        // notification.
        OnPropertyChanged(nameof(CompareTimelineChooser));
        CompareFraming.Refresh();
    }

    /// <summary>Keyed on the fork groups' (source, option) pairs with each option's concept and choice label, so a fork or a relabel changes the signature.</summary>
    private string TimelineChoiceSignature() =>
        string.Join(";", TimelineManager.GetForkGroups(Project.WorkspaceManager)
            .SelectMany(group => group.Options
                .Select(option => (Source: (Focus?)group.Source, Option: option)))
            .Select(row => row.Source is null
                ? $"{row.Option.Id}:{row.Option.Concept}:{row.Option.ChoiceLabel()}"
                : $"{row.Source.Id}>{row.Option.Id}:{row.Option.Concept}:{row.Option.ChoiceLabel(row.Source.Id)}"));

    private void OnUserSettingsChanged(UserSettings settings) =>
        RefreshAxisLayerChoices();

    private void OnEditSessionChanged() =>
        OnSceneEditorOpenChanged();

    /// <summary>Subclasses override on an editor open or close. Default is a no-op.</summary>
    protected virtual void OnSceneEditorOpenChanged()
    {
    }

    // ===== Axis-layer set (every canvas chart pane) =====

    /// <summary>
    /// The layer axis's selectable layers, built from the layers the axis has actually observed.
    /// </summary>
    public ObservableCollection<AxisLayerChoice> AxisLayerChoices { get; } = [];

    /// <summary>
    /// How many layers the current lens reads, measured at reconcile. Set by <see cref="SetObservedAxisLayers"/>; min 1.
    /// </summary>
    [ObservableProperty]
    private int _observedMaxLayers = 1;

    partial void OnObservedMaxLayersChanged(int value) =>
        RefreshAxisLayerChoices();

    /// <summary>
    /// Seam for the checked layer set; the base has already refreshed the choices by the time this runs. Default is a no-op — the usages pane has no axis set.
    /// </summary>
    protected virtual void ApplyAxisLayerSelection(IReadOnlySet<int> selectedDepths)
    {
    }

    /// <summary>
    /// Run once per reconcile with the lens's unpaged axis query to keep <see cref="ObservedMaxLayers"/> current. Always refreshes the choices — even when the count is unchanged — so the names track renames; a changed count refreshes them through the property change.
    /// </summary>
    protected void SetObservedAxisLayers(IReadOnlyList<XAxisSpan> fullAxisGroups)
    {
        // Max keeps the count at least 1, so an empty axis query still offers one layer choice.
        int observed = Math.Max(1, XAxisSpanBuilder.RowCount(fullAxisGroups));
        if (ObservedMaxLayers == observed)
        {
            // With an unchanged count the property setter would not raise a change, so choices are
            // refreshed here directly to pick up layer renames.
            RefreshAxisLayerChoices();
            return;
        }
        ObservedMaxLayers = observed;
    }

    /// <summary>
    /// The current filter with its required scene data widened to <paramref name="timeline"/>'s own (<see cref="WorkspaceManager.SceneDataIdsForTimeline"/>).
    /// </summary>
    protected AnalysisFilter CompareFilterFor(TimelineView timeline)
    {
        // CurrentFilter is copied and only the copy is edited; the stored filter keeps the base
        // scene data.
        var compare = CurrentFilter with { };
        compare.RequiredSceneDataIds = Project.WorkspaceManager.SceneDataIdsForTimeline(timeline);
        return compare;
    }

    private void OnAxisLayerCheckedChanged()
    {
        if (Initialized)
            ApplyAxisLayerSelection(SelectedAxisLayerDepths);
    }

    /// <summary>Rebuilds <see cref="AxisLayerChoices"/> from the observed count and the stored layer names. Called by <see cref="SetObservedAxisLayers"/> after each reconcile and from <see cref="OnUserSettingsChanged"/>, so a rename lands with no reconcile in between.</summary>
    private void RefreshAxisLayerChoices()
    {
        // Sync receives the checked-changed callback so each choice reports toggles back through
        // OnAxisLayerCheckedChanged.
        AxisLayerChoiceFactory.Sync(
            AxisLayerChoices,
            ObservedMaxLayers,
            CurrentFilter.Axis,
            _settings.Current.StoryAxisLayerNames,
            OnAxisLayerCheckedChanged);
        // The subclass sees the checked set only after the choices are rebuilt, and only once
        // initialized.
        if (Initialized)
            ApplyAxisLayerSelection(SelectedAxisLayerDepths);
    }

    /// <summary>
    /// The checked layer depths, as the set a projection reads.
    /// </summary>
    protected IReadOnlySet<int> SelectedAxisLayerDepths =>
        AxisLayerChoices.Where(c => c.IsChecked).Select(c => c.Depth).ToHashSet();

    public virtual void Teardown()
    {
        _settings.Changed -= OnUserSettingsChanged;
        EditSession.Changed -= OnEditSessionChanged;
    }
}
