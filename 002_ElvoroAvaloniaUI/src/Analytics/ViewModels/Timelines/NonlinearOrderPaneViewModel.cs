using System.Collections.Immutable;
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using Elvoro.AppDomain.Analysis;
using Elvoro.AppDomain.Analysis.Results.Metrics;
using Elvoro.AppDomain.Settings;
using Elvoro.AvaloniaUI.Analytics.Canvas.Composition.Messages;
using Elvoro.AvaloniaUI.Analytics.ViewModels.Choices;
using Elvoro.AvaloniaUI.Canvas;
using Elvoro.AvaloniaUI.Mvvm;
using Elvoro.Core.CommandCore.Invalidation;
using Elvoro.Core.Ids;
using Elvoro.VisualCore.Analytics.Timelines;
using Elvoro.VisualCore.Color;

namespace Elvoro.AvaloniaUI.Analytics.ViewModels.Timelines;

/// <summary>
/// The nonlinear-order pane's logic: the dual-axis scene-crossing route, its camera, the crossing-point
/// selection, and the line-draw message. An <see cref="IAnalyticsPane"/> bound to <c>TimelinePaneView</c>.
/// The route plots each scene's told position against its story-time position. A crossing point can be
/// selected (<see cref="SelectScene"/>) or opened in an editor (<see cref="OpenSceneAt"/>). A nonlinear story
/// (second scene told first, or jump cuts) reads as a bent line; one told chronologically reads exactly
/// straight. Scene crossings only for now.
/// </summary>
public sealed partial class NonlinearOrderPaneViewModel : ObservableObject, IAnalyticsPane, ICanvasPaneViewModel
{
    private readonly Action<SceneId> _openScene;
    private readonly AnalysisService _service;
    private readonly Func<IReadOnlyList<SceneId>, int, IReadOnlyList<XAxisSpan>> _buildXAxisGroups;
    private readonly ISettingsService _settings;
    private IReadOnlyList<XAxisSpan>? _fullNarrativeAxisGroups;
    [ObservableProperty] private IReadOnlyList<XAxisSpan>? _narrativeAxisGroups;
    [ObservableProperty] private bool _hasChronology;
    [ObservableProperty] private bool _hasScenes;
    [ObservableProperty] private bool _hasSelection;
    private DualAxisCrossingProjection _projection = DualAxisCrossingProjection.Empty;
    private int _selectedIndex = -1;

    /// <summary>
    /// The pane's reconcile cue, by what the bound projection reads: scene identity/content (Core,
    /// SceneIdentity + SceneContent) and story time or chronological order (Chronology,
    /// StoryTimePosition | ChronologicalPosition).
    /// </summary>
    public MutationInterest MutationInterest { get; } = new(new[]
    {
        new MutationClause(EntityKinds.Scene, ChangeAspects.Metadata | ChangeAspects.Content | ChangeAspects.Lifecycle),
        new MutationClause(EntityKinds.Timeline | EntityKinds.Workspace, ChangeAspects.Ordering | ChangeAspects.Layout)
    });

    /// <summary>
    /// This pane's view over its document's canvas surface (<see cref="ICanvasPaneViewModel"/>): the frame the
    /// input layer zooms and pans.
    /// </summary>
    public Camera Camera { get; } = new();

    /// <summary>The pane's per-layer span filter rows for the current narrative axis.</summary>
    public ObservableCollection<AxisLayerChoice> AxisLayerChoices { get; } = new();

    public NonlinearOrderPaneViewModel(AnalysisService service, Action<SceneId> openScene,
        Func<IReadOnlyList<SceneId>, int, IReadOnlyList<XAxisSpan>> buildXAxisGroups, ISettingsService settings)
    {
        _service = service ?? throw new ArgumentNullException(nameof(service));
        _openScene = openScene ?? throw new ArgumentNullException(nameof(openScene));
        _buildXAxisGroups = buildXAxisGroups ?? throw new ArgumentNullException(nameof(buildXAxisGroups));
        _settings = settings ?? throw new ArgumentNullException(nameof(settings));
        // Subscribed for the pane's lifetime; Teardown must be called to unhook it, or the
        // settings service keeps this pane reachable.
        _settings.Changed += OnSettingsChanged;
    }

    /// <summary>The route model: one crossing per event-bearing, position-known scene, in reading order.</summary>
    public DualAxisCrossingProjection Projection => _projection;

    /// <summary>True when there is story time but no scene positions on both axes — the one "no line here" case.</summary>
    public bool HasEmptyRoute => HasChronology && _projection.ComparedSceneCount == 0;

    /// <summary>Whether the plotted line reads exactly straight — the route was told in chronological order.</summary>
    public bool IsToldInChronologicalOrder => _projection.IsToldInChronologicalOrder;

    /// <summary>The selected crossing point's scene, or null when none.</summary>
    public DualAxisScene? SelectedScene =>
        (uint)_selectedIndex < (uint)_projection.Scenes.Length ? _projection.Scenes[_selectedIndex] : null;

    /// <summary>The selected crossing point's scene index, or -1 when none.</summary>
    public int SelectedIndex => _selectedIndex;

    /// <summary>
    /// The line-draw message over the model's scenes in reading position: each crossing one segment, plus
    /// the narrative axis-group layer filtered to the checked depths. The renderer brushes the style; this
    /// supplies the coordinates and the narrative tree only.
    /// </summary>
    public DualAxisCrossingBatchMsg BuildBatch(RgbaColor lineColor)
    {
        // One segment per scene in the projection's order, pairing its told position with its
        // story-time position, so a chronological telling gives a straight line.
        DualAxisCrossingLineSpec[] spans = _projection.Scenes.Select(scene =>
            new DualAxisCrossingLineSpec(scene.SceneTitle, scene.ToldPosition, scene.StoryTimePosition, lineColor))
            .ToArray();

        const string NarrativeAxisLabel = "Narrative";
        const string ChronologicalAxisLabel = "Chronological";
        LineXAxisSpanSpec[]? xAxisSpans = NarrativeAxisGroups?.Select(group =>
            new LineXAxisSpanSpec(group.Label, group.StartIndex, group.EndIndex, group.Depth)).ToArray();
        return new DualAxisCrossingBatchMsg(spans, NarrativeAxisLabel, ChronologicalAxisLabel, xAxisSpans);
    }

    /// <summary>
    /// Selects the crossing point at <paramref name="index"/> (or clears the selection when out of range /
    /// already selected). Raises <see cref="SelectedScene"/> / <see cref="SelectedIndex"/>.
    /// </summary>
    public void SelectScene(int index)
    {
        // A repeat click on the selected index toggles the selection off, and any out-of-range
        // index (negative included, via the unsigned compare) clears it; only an in-range,
        // different index becomes the new selection.
        _selectedIndex = (uint)index < (uint)_projection.Scenes.Length && _selectedIndex != index ? index : -1;
        HasSelection = _selectedIndex >= 0;
        OnPropertyChanged(nameof(SelectedScene));
        OnPropertyChanged(nameof(SelectedIndex));
    }

    /// <summary>Hands a scene to the open-scene hook.</summary>
    public void OpenScene(Guid sceneId) => _openScene(new SceneId(sceneId));

    /// <summary>Opens the scene behind the crossing point at <paramref name="index"/> (ignored out of range).</summary>
    public void OpenSceneAt(int index)
    {
        // An out-of-range index, negative included through the unsigned compare, is ignored
        // instead of throwing.
        if ((uint)index >= (uint)_projection.Scenes.Length) return;
        OpenScene(_projection.Scenes[index].SceneId);
    }

    /// <summary>Recomputes the route from the filter and clears the selection.</summary>
    public void Reconcile(AnalysisFilter filter)
    {
        _projection = _service.DualAxisCrossing(filter);
        // The full axis tree is built once per reconcile with no depth limit, so layer filtering
        // later only narrows this cached list and never rebuilds it from the projection.
        _fullNarrativeAxisGroups = _buildXAxisGroups(_projection.Scenes.Select(scene => new SceneId(scene.SceneId)).ToArray(), int.MaxValue);
        // Must run after the full groups are rebuilt, since the layer rows take their row count
        // from that tree.
        RefreshAxisLayerChoices();
        HasChronology = _projection.HasStoryTime;
        HasScenes = _projection.HasScenes;
        OnPropertyChanged(nameof(HasEmptyRoute));
        OnPropertyChanged(nameof(IsToldInChronologicalOrder));
        // The selection is an index into the old projection's scenes, so it is dropped here rather
        // than left pointing at whichever scene now sits at that position.
        _selectedIndex = -1;
        HasSelection = false;
        OnPropertyChanged(nameof(Projection));
        OnPropertyChanged(nameof(SelectedScene));
        OnPropertyChanged(nameof(SelectedIndex));
    }

    /// <summary>Unhooks the settings-changed forward — the lifetime-symmetric teardown.</summary>
    public void Teardown() => _settings.Changed -= OnSettingsChanged;

    /// <summary>
    /// A settings change can alter the default layer names, so the rows are re-synced against the
    /// current tree.
    /// </summary>
    private void OnSettingsChanged(UserSettings settings) => RefreshAxisLayerChoices();

    private void RefreshAxisLayerChoices()
    {
        // Keeps at least one layer row even when the tree is empty or missing, so the filter list
        // is never left without a choice.
        int maxDepth = Math.Max(1, XAxisSpanBuilder.RowCount(_fullNarrativeAxisGroups));
        var defaults = _settings.Current.StoryAxisLayerNames;
        // Each row gets ApplyAxisLayerSelection as its callback, so toggling a checkbox re-filters
        // the visible groups straight away.
        AxisLayerChoiceFactory.Sync(AxisLayerChoices, maxDepth, SceneAxis.Discourse, defaults, ApplyAxisLayerSelection);
        // Applied once after syncing so the visible groups match the rows even when no row's check
        // state changed.
        ApplyAxisLayerSelection();
    }

    private void ApplyAxisLayerSelection()
    {
        // Depths of the checked rows; when none are checked, the filter is given an empty set.
        HashSet<int> selectedDepths = AxisLayerChoices.Where(choice => choice.IsChecked).Select(choice => choice.Depth).ToHashSet();
        // Stays null until the first reconcile has built a tree, which lets BuildBatch send no
        // axis spans rather than an empty layer.
        NarrativeAxisGroups = _fullNarrativeAxisGroups is null
            ? null
            : XAxisSpanBuilder.FilterToDepths(_fullNarrativeAxisGroups, selectedDepths);
    }
}
