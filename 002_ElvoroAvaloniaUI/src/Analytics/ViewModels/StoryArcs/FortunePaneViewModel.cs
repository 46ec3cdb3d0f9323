/*
 * Charts the cumulative rise and fall of one tag's fortune across story beats or scenes, with an
 * optional overlay from a compare timeline. OnReconcile loads and sorts the tag fortunes for the
 * current filter and rebuilds the tag picker, which ends in ApplySelectedFortuneProjection. That
 * method recomputes everything derived from the selected tag and point mode: projected beats,
 * x-axis groups, the compare overlay, marker icons and line data. Changes to the tag, point mode,
 * marker filter, axis layers or compare timeline all lead back to it, most of them only once
 * Initialized is true. Line data and markers live in private fields behind internal getters, and
 * ApplySelectedFortuneProjection raises a change notification only for LineVerticalMarkers.
 */
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using Elvoro.AppDomain.Analysis;
using Elvoro.AppDomain.Analysis.Results.Metrics;
using Elvoro.AppDomain.Library;
using Elvoro.AppDomain.Project;
using Elvoro.AppDomain.Workspace;
using Elvoro.AppDomain.Workspace.Items.Scenes.Data;
using Elvoro.AppDomain.Workspace.Timelines;
using Elvoro.AppDomain.Settings;
using Elvoro.Core.CommandCore.Invalidation;
using Elvoro.Core.Ids;
using Elvoro.VisualCore.Analytics.Arcs;
using Elvoro.AvaloniaUI.Mvvm;
using Elvoro.AvaloniaUI.Shared.Picker;
using Elvoro.AvaloniaUI.Shared.Media;
using Elvoro.AvaloniaUI.Analytics.ViewModels.Choices;
using Elvoro.AvaloniaUI.Analytics.ViewModels.SceneEdit;
using Elvoro.AvaloniaUI.Analytics.Canvas.Composition.Support;
using Elvoro.AvaloniaUI.Analytics.Canvas.Composition.Messages;
using Elvoro.AvaloniaUI.Analytics.Controls.Framework;

namespace Elvoro.AvaloniaUI.Analytics.ViewModels.StoryArcs;

public partial class FortunePaneViewModel : ChartPaneViewModelBase
{
    /// <summary>
    /// Passed to the icon factory as the fallback colour for marker icons on the chart.
    /// </summary>
    private static Avalonia.Media.Color FallbackMarkerColor => AnalyticsPalette.Neutral();

    /// <summary>
    /// Declares which entity kinds (scenes, annotations and story events, markers) this pane cares
    /// about, each for every change aspect.
    /// </summary>
    public override MutationInterest MutationInterest { get; } = new([
        new MutationClause(EntityKinds.Scene, ChangeAspects.Everything),
        new MutationClause(EntityKinds.Annotation | EntityKinds.StoryEvent, ChangeAspects.Everything),
        new MutationClause(EntityKinds.Marker, ChangeAspects.Everything),
    ]);

    /// <summary>
    /// Caller-supplied delegate that builds x-axis spans from beats; this class always passes
    /// int.MaxValue as its second argument.
    /// </summary>
    private readonly System.Func<IReadOnlyList<DevelopmentShift>, int, IReadOnlyList<XAxisSpan>> _buildXAxisGroupsForBeats;
    private IReadOnlyList<TagFortune> _fortunes = System.Array.Empty<TagFortune>();
    /// <summary>
    /// Keeps the unfiltered axis groups so a change of axis depth can refilter them without
    /// rebuilding from the beats.
    /// </summary>
    private IReadOnlyList<XAxisSpan>? _fullFortuneXAxisGroups;

    public ObservableCollection<ArcEntityChoice> FortuneChoices { get; } = [];
    public ObservableCollection<MarkerChoice> MarkerFilterChoices { get; } = [];
    public System.Func<IPickerEntity, bool> FortuneItemAvailability { get; private set; } = _ => true;
    public System.Func<IPickerEntity, bool> MarkerItemAvailability { get; private set; } = _ => true;
    public ObservableCollection<ArcPointModeChoice> ArcPointModeChoices { get; } = [];
    [ObservableProperty]
    private double _fortuneXStretch = 2200.0 / 440.0;

    public FortunePaneViewModel(
        ProjectManager project,
        AnalysisService service,
        WorkspaceManager workspace,
        IReadOnlyList<TimelineView> availableTimelines,
        System.Action<SceneId> openSceneEditor,
        System.Action dismissSceneEditor,
        ISceneEditSession editSession,
        System.Func<IReadOnlyList<DevelopmentShift>, int, IReadOnlyList<XAxisSpan>> buildXAxisGroupsForBeats,
        ISettingsService settings)
        : base(project, service, workspace, availableTimelines, openSceneEditor, dismissSceneEditor, editSession, settings)
    {
        _buildXAxisGroupsForBeats = buildXAxisGroupsForBeats;

        // The order of these two entries matters: IsFortuneByScene maps false to index 0 (beats)
        // and true to index 1 (scenes).
        ArcPointModeChoices.Add(new ArcPointModeChoice(ArcPointMode.BeatEvents, "Beats"));
        ArcPointModeChoices.Add(new ArcPointModeChoice(ArcPointMode.Scenes, "Scenes"));
        // Initialized is only set true at the end of this constructor, so the change handler for
        // this assignment skips the projection.
        SelectedFortunePointMode = ArcPointModeChoices[0];

        // Marker checkbox changes call OnMarkerFilterChanged, which rebuilds the projection once
        // initialization is done.
        MarkerChoiceFactory.Sync(MarkerFilterChoices, MarkerChoiceFactory.Definitions(project), OnMarkerFilterChanged);

        Initialized = true;
    }

    public bool IsFortuneByScene
    {
        // A null mode reads as not by scene.
        get => SelectedFortunePointMode?.Mode == ArcPointMode.Scenes;
        set => SelectedFortunePointMode = ArcPointModeChoices[value ? 1 : 0];
    }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasSelectedFortuneBeatDetail))]
    private GraphBeatDetailVm? _selectedFortuneBeatDetail;

    /// <summary>
    /// Detail is hidden while the scene editor is open, even when a detail object exists.
    /// </summary>
    public bool HasSelectedFortuneBeatDetail => SelectedFortuneBeatDetail is not null && !EditSession.IsOpen;
    /// <summary>
    /// Closing the editor clears the detail, and that assignment notifies the flag. Opening it
    /// leaves the detail in place, so the flag must be re-raised by hand because EditSession.IsOpen
    /// does not notify this property.
    /// </summary>
    protected override void OnSceneEditorOpenChanged()
    {
        if (!EditSession.IsOpen)
        {
            SelectedFortuneBeatDetail = null;
            return;
        }

        OnPropertyChanged(nameof(HasSelectedFortuneBeatDetail));
    }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(FortuneEmptyStateText))]
    private IReadOnlyList<DevelopmentShift>? _selectedFortuneBeats;
    [ObservableProperty]
    private IReadOnlyList<XAxisSpan>? _fortuneXAxisGroups;
    [ObservableProperty]
    private ArcEntityChoice? _selectedFortune;
    [ObservableProperty]
    private int _selectedFortuneStartValue;
    [ObservableProperty]
    private IReadOnlyList<DevelopmentShift>? _overlayBeats;
    [ObservableProperty]
    private int _overlayInitialValue;
    [ObservableProperty]
    private string? _overlayLabel;
    private IReadOnlyList<LineDatumSpec>? _linePoints;
    private IReadOnlyList<LineDatumSpec>? _overlayLinePoints;
    private IReadOnlyList<LineVerticalMarker>? _fortuneVerticalMarkers;
    private IReadOnlyList<double>? _extraYRangeValues;

    internal IReadOnlyList<LineDatumSpec>? LinePoints => _linePoints;
    internal IReadOnlyList<LineDatumSpec>? OverlayLinePoints => _overlayLinePoints;
    internal IReadOnlyList<LineVerticalMarker>? LineVerticalMarkers => _fortuneVerticalMarkers;
    internal IReadOnlyList<double>? LineExtraYRangeValues => _extraYRangeValues;

    protected override void OnReconcile(AnalysisFilter filter)
    {
        // Marker definitions are resynced from the project because reconciliation may follow
        // changes to markers.
        MarkerChoiceFactory.Sync(MarkerFilterChoices, MarkerChoiceFactory.Definitions(Project), OnMarkerFilterChanged);
        SelectedFortuneBeatDetail = null;

        // Sorting by tag type name and then by name gives a stable order for picking a default
        // selection.
        _fortunes = Service.TagFortunes(filter).OrderBy(f => f.Tag.TagTypeName).ThenBy(f => f.Tag.Name).ToList();
        RebuildFortuneChoices();
    }

    [ObservableProperty]
    private ArcPointModeChoice? _selectedFortunePointMode;
    private void RebuildFortuneChoices()
    {
        // Captured before the list is rebuilt so the same tag can be selected again afterward.
        var previousId = SelectedFortune?.Id;
        var definitions = new LibraryDefinitionResolver(Project.LibraryManager, Project.LibraryRecycleBin);
        var availableTagIds = _fortunes.Select(fortune => new TagId(fortune.Tag.TagId)).ToHashSet();
        // Merges every registry tag with the tags that have fortune data. DistinctBy keeps the
        // first entry, so a registry tag wins over the fortune-derived entry with the same id.
        // Fortune-only tags are resolved through the library and its recycle bin and carry their
        // colour hex.
        var nextChoices = Project.LibraryManager.Registry.Tags.Items
            .Select(tag => new ArcEntityChoice(tag.Id, tag.Name, tag.Type.Name, tag))
            .Concat(_fortunes.Select(fortune => new ArcEntityChoice(
                new TagId(fortune.Tag.TagId),
                fortune.Tag.Name,
                fortune.Tag.TagTypeName,
                definitions.FindTag(new TagId(fortune.Tag.TagId)),
                fortune.Tag.ColorHex)))
            .DistinctBy(choice => choice.Id)
            .OrderBy(choice => choice.TypeName)
            .ThenBy(choice => choice.Name)
            .ToList();
        CollectionSync.SyncInPlace(FortuneChoices, nextChoices);
        // Only tags that have fortune data are pickable. The lambda captures this rebuild's id
        // set, and the notification is raised by hand because the setter does not raise it.
        FortuneItemAvailability = item => item is ArcEntityChoice choice && availableTagIds.Contains(choice.Id);
        OnPropertyChanged(nameof(FortuneItemAvailability));
        // Keeps the previous tag if it is still listed, otherwise takes the first tag with fortune
        // data in type-then-name order, or null if there is none.
        SelectedFortune = FortuneChoices.FirstOrDefault(choice => choice.Id == previousId) ??
                          FortuneChoices.FirstOrDefault(choice => availableTagIds.Contains(choice.Id));
        // Called explicitly because the setter's change handler does not run when the selection is
        // unchanged.
        ApplySelectedFortuneProjection();
    }

    public string? FortuneEmptyStateText =>
        SelectedFortuneBeats is { Count: > 0 }
            ? null
            : "Pick a tag with fortune beats to chart its rise and fall.";

    /// <summary>
    /// Rebuilds the markers and line series so they pick up the current palette colours; it raises
    /// no change notification itself.
    /// </summary>
    internal void RefreshThemeColors()
    {
        BuildFortuneMarkerOverlays(SelectedFortuneBeats);
        RebuildLineData();
    }

    private void RebuildLineData()
    {
        // The cumulative series starts from the start value and takes the positive, negative and
        // neutral palette colours.
        _linePoints = SelectedFortuneBeats is null
            ? null
            : LineArcSeriesBuilder.BuildCumulative(SelectedFortuneBeats, SelectedFortuneStartValue, AnalyticsPalette.Positive().ToRgbaColor(), AnalyticsPalette.Negative().ToRgbaColor(), AnalyticsPalette.Neutral().ToRgbaColor());
        _overlayLinePoints = OverlayBeats is null
            ? null
            : LineArcSeriesBuilder.BuildCumulativeValues(OverlayBeats, OverlayInitialValue);
        // Start values are fed to the y range so the axis covers them even when no beat moves away
        // from them; for example, starts of 3 and -2 give [3, -2].
        _extraYRangeValues = OverlayBeats is { Count: > 0 }
            ? [SelectedFortuneStartValue, OverlayInitialValue]
            : [SelectedFortuneStartValue];
    }

    private void OnMarkerFilterChanged()
    {
        if (Initialized)
            ApplySelectedFortuneProjection();
    }

    protected override void ApplyAxisLayerSelection(IReadOnlySet<int> selectedDepths)
    {
        // Reuses the stored full groups and filters them to the chosen depths.
        if (Initialized)
            FortuneXAxisGroups = _fullFortuneXAxisGroups is null
                ? null
                : XAxisSpanBuilder.FilterToDepths(_fullFortuneXAxisGroups, selectedDepths);
    }

    protected override void RefreshCompareProjection()
    {
        ApplySelectedFortuneProjection();
    }

    private void ApplySelectedFortuneProjection()
    {
        // A null mode counts as BeatEvents, and any other mode projects by scene.
        var byScene = (SelectedFortunePointMode?.Mode ?? ArcPointMode.BeatEvents) != ArcPointMode.BeatEvents;
        // Matches on the raw tag id. With no selection there is no match, and Project receives a
        // null log.
        var selectedFortuneFortune = _fortunes.FirstOrDefault(f => f.Tag.TagId == SelectedFortune?.Id.Value);
        var beats = ArcShiftProjection.Project(selectedFortuneFortune?.Log, byScene);
        SelectedFortuneBeats = beats;
        SelectedFortuneStartValue = selectedFortuneFortune?.StartValue ?? 0;
        _fullFortuneXAxisGroups = _buildXAxisGroupsForBeats(beats, int.MaxValue);
        SetObservedAxisLayers(_fullFortuneXAxisGroups);
        FortuneXAxisGroups = _fullFortuneXAxisGroups is null
            ? null
            : XAxisSpanBuilder.FilterToDepths(_fullFortuneXAxisGroups, SelectedAxisLayerDepths);
        // Cleared because a stale detail could refer to a beat index from the previous projection.
        SelectedFortuneBeatDetail = null;
        // Runs before RebuildLineData, which reads OverlayBeats and OverlayInitialValue.
        ApplyFortuneOverlay(byScene);
        BuildFortuneMarkerOverlays(beats);
        RebuildLineData();
        OnPropertyChanged(nameof(LineVerticalMarkers));
    }

    private void BuildFortuneMarkerOverlays(IReadOnlyList<DevelopmentShift>? beats)
    {
        var orderedScenes = Service.OrderedScenes(CurrentFilter);
        // The uint cast rejects negative and too-large scene indexes in one comparison; for
        // example, -1 becomes a huge unsigned value and fails the test. Markers on scenes touched
        // by beats become pickable, whether or not they are checked.
        var recognizedMarkerIds = (beats ?? System.Array.Empty<DevelopmentShift>())
            .Select(beat => beat.SceneIndex)
            .Distinct()
            .Where(sceneIndex => (uint)sceneIndex < (uint)orderedScenes.Count)
            .SelectMany(sceneIndex => orderedScenes[sceneIndex].MarkerIds)
            .ToHashSet();
        MarkerItemAvailability = item => item is MarkerChoice choice
            && recognizedMarkerIds.Contains(choice.Marker.Id);
        OnPropertyChanged(nameof(MarkerItemAvailability));

        var selectedIds = MarkerFilterChoices
            .Where(choice => choice.IsChecked)
            .Select(choice => choice.Marker.Id)
            .ToHashSet();
        // No beats or no checked markers leaves no icons at all.
        if (beats is null || beats.Count == 0 || selectedIds.Count == 0)
        {
            _fortuneVerticalMarkers = null;
            return;
        }

        var seenScenes = new HashSet<int>();
        var icons = new List<LineVerticalMarker>();
        for (var i = 0; i < beats.Count; i++)
        {
            var sceneIndex = beats[i].SceneIndex;
            // Each scene is handled once. Its icons go at the index of its first beat, so beats in
            // scenes [4, 4, 7] put icons at indexes 0 and 2.
            if (!seenScenes.Add(sceneIndex)) continue;
            if ((uint)sceneIndex >= (uint)orderedScenes.Count) continue;
            foreach (var markerId in orderedScenes[sceneIndex].MarkerIds)
            {
                if (!selectedIds.Contains(markerId)) continue;
                var marker = MarkerChoiceFactory.Find(Project, markerId);
                // Marker ids that no longer resolve in the project are skipped.
                if (marker is null) continue;
                icons.Add(MarkerChartIconFactory.Build(i, marker, FallbackMarkerColor));
            }
        }

        _fortuneVerticalMarkers = icons.Count > 0 ? icons : null;
    }

    private void ApplyFortuneOverlay(bool byScene)
    {
        if (CompareTimeline is { } timeline && SelectedFortune is { } sel)
        {
            // Looks up the same tag in the compare timeline's fortunes. If it is missing there,
            // the overlay gets a null projection and a start value of 0.
            var compareFortune = Service.TagFortunes(CompareFilterFor(timeline))
                .FirstOrDefault(fortune => fortune.Tag.TagId == sel.Id.Value);
            OverlayBeats = ArcShiftProjection.Project(compareFortune?.Log, byScene);
            OverlayInitialValue = compareFortune?.StartValue ?? 0;
            OverlayLabel = CompareTimelineChooser.ButtonLabel;
        }
        else
        {
            OverlayBeats = null;
            OverlayInitialValue = 0;
            OverlayLabel = null;
        }
    }

    public void SetFortuneHover(int index)
    {
        // Builds the detail for the hovered beat index against the current filter.
        SelectedFortuneBeatDetail = ArcShiftDetail.BuildStoryBeatDetail(
            SelectedFortuneBeats, index, Service, CurrentFilter, Project.LibraryManager, OpenSceneEditor);
    }

    public void SetFortuneSelected(int index)
    {
        // Opens the editor only when the index resolves to a scene; otherwise the click is
        // ignored.
        var sceneId = ArcShiftDetail.ResolveSceneId(SelectedFortuneBeats, index, Service, CurrentFilter);
        if (sceneId is null)
        {
            return;
        }

        OpenSceneEditor(sceneId.Value);
    }

    partial void OnSelectedFortuneChanged(ArcEntityChoice? value)
    {
        // Notifies the base of the manual change first, then reprojects once initialization is
        // done.
        NotifyManualSelectorChanged();
        if (Initialized)
            ApplySelectedFortuneProjection();
    }

    partial void OnSelectedFortunePointModeChanged(ArcPointModeChoice? value)
    {
        // Same flow as a tag change: a new point mode changes the beat projection and every value
        // derived from it.
        NotifyManualSelectorChanged();
        if (Initialized)
            ApplySelectedFortuneProjection();
    }
}
