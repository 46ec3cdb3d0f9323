/*
 * Charts how one tag-to-tag relationship rises and falls, picked through From and To selectors,
 * and can show the same pair on a compare timeline as an overlay. OnReconcile fetches the
 * relationship series for the current filter and rebuilds the From choices. That cascades into the
 * To choices and then into resolving SelectedRelationship, whose change hook recomputes beats,
 * start value, axis groups, overlay, marker icons and line points. The Initialized flag keeps the
 * change hooks from cascading while the constructor assigns defaults. The Sync helpers write
 * backing fields directly so that a rebuild in progress does not re-enter the hooks.
 */
namespace Elvoro.AvaloniaUI.Analytics.ViewModels.StoryArcs;
using System.Collections.Generic;
using System;
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using Elvoro.AvaloniaUI.Analytics.Canvas.Composition.Support;
using Elvoro.AvaloniaUI.Analytics.Controls.Framework;
using Elvoro.AvaloniaUI.Analytics.Canvas.Composition.Messages;
using Elvoro.AvaloniaUI.Shared.Media;
using Elvoro.AvaloniaUI.Shared.Picker;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Elvoro.AppDomain.Analysis;
using Elvoro.AppDomain.Analysis.Results.Metrics;
using Elvoro.AppDomain.Beats;
using Elvoro.AppDomain.Library;
using Elvoro.AppDomain.Library.Tags;
using Elvoro.AppDomain.Project;
using Elvoro.AppDomain.Settings;
using Elvoro.AppDomain.Workspace;
using Elvoro.Core.Ids;
using Elvoro.AppDomain.Workspace.Timelines;
using Elvoro.VisualCore.Analytics;
using Elvoro.VisualCore.Analytics.Arcs;
using Elvoro.AvaloniaUI.Analytics.ViewModels.Choices;
using Elvoro.AvaloniaUI.Mvvm;
using Elvoro.AvaloniaUI.Analytics.ViewModels.SceneEdit;

public partial class RelationshipPaneViewModel : ChartPaneViewModelBase
{
    private static Color FallbackMarkerColor => AnalyticsPalette.Neutral();

    /// <summary>
    /// Declares the mutations this pane is interested in: lifecycle, metadata, ordering and
    /// association changes to timelines, and any change to scenes, tags, markers or the project.
    /// </summary>
    public override Elvoro.Core.CommandCore.Invalidation.MutationInterest MutationInterest { get; } = new Elvoro.Core.CommandCore.Invalidation.MutationInterest(
    [
        new Elvoro.Core.CommandCore.Invalidation.MutationClause(
            Elvoro.Core.CommandCore.Invalidation.EntityKinds.Timeline,
            Elvoro.Core.CommandCore.Invalidation.ChangeAspects.Lifecycle
                | Elvoro.Core.CommandCore.Invalidation.ChangeAspects.Metadata
                | Elvoro.Core.CommandCore.Invalidation.ChangeAspects.Ordering
                | Elvoro.Core.CommandCore.Invalidation.ChangeAspects.Association),
        new Elvoro.Core.CommandCore.Invalidation.MutationClause(
            Elvoro.Core.CommandCore.Invalidation.EntityKinds.Scene | Elvoro.Core.CommandCore.Invalidation.EntityKinds.Tag | Elvoro.Core.CommandCore.Invalidation.EntityKinds.Marker,
            Elvoro.Core.CommandCore.Invalidation.ChangeAspects.Everything),
        new Elvoro.Core.CommandCore.Invalidation.MutationClause(
            Elvoro.Core.CommandCore.Invalidation.EntityKinds.Project,
            Elvoro.Core.CommandCore.Invalidation.ChangeAspects.Everything)
    ]);
    /// <summary>
    /// Every relationship series for the last reconciled filter. It starts empty, so CanSwap and
    /// the choice rebuilds work before the first reconcile.
    /// </summary>
    private IReadOnlyList<RelationshipSeries> _relationshipSeries = Array.Empty<RelationshipSeries>();
    /// <summary>
    /// Supplied by the owner. ApplySelectedRelationshipProjection calls it with the projected beats
    /// and int.MaxValue.
    /// </summary>
    private readonly Func<IReadOnlyList<DevelopmentShift>?, int, IReadOnlyList<XAxisSpan>?> _buildXAxisGroupsForBeats;
    /// <summary>
    /// Unfiltered axis groups for the current beats, kept so a change of axis layers can refilter
    /// them without rebuilding them.
    /// </summary>
    private IReadOnlyList<XAxisSpan>? _fullRelationshipXAxisGroups;
    [ObservableProperty]
    private double _relationshipXStretch = 5.090909090909091;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasSelectedRelationshipBeatDetail))]
    private GraphBeatDetailVm? _selectedRelationshipBeatDetail;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(RelationshipEmptyStateText))]
    private IReadOnlyList<DevelopmentShift>? _selectedRelationshipBeats;
    [ObservableProperty]
    private ArcEntityChoice? _selectedFrom;
    [ObservableProperty]
    private ArcEntityChoice? _selectedTo;
    [ObservableProperty]
    private FortuneChoice? _selectedRelationship;
    [ObservableProperty]
    private ArcPointModeChoice? _selectedRelationshipPointMode;
    [ObservableProperty]
    private int _selectedRelationshipStartValue;
    [ObservableProperty]
    private TagTypeChoice? _selectedRelationshipType;
    /// <summary>
    /// Computed in RebuildLineData and exposed only through the internal getters below. Assigning
    /// them raises no change notification of its own.
    /// </summary>
    private IReadOnlyList<LineDatumSpec>? _linePoints;
    private IReadOnlyList<LineVerticalMarker>? _relationshipVerticalMarkers;
    [ObservableProperty]
    private IReadOnlyList<XAxisSpan>? _relationshipXAxisGroups;
    private IReadOnlyList<double>? _extraYRangeValues;
    [ObservableProperty]
    private IReadOnlyList<DevelopmentShift>? _overlayBeats;
    [ObservableProperty]
    private int _overlayInitialValue;
    [ObservableProperty]
    private string? _overlayLabel;
    private IReadOnlyList<LineDatumSpec>? _overlayLinePoints;
    internal IReadOnlyList<LineDatumSpec>? LinePoints => _linePoints;
    internal IReadOnlyList<LineDatumSpec>? OverlayLinePoints => _overlayLinePoints;
    internal IReadOnlyList<LineVerticalMarker>? LineVerticalMarkers => _relationshipVerticalMarkers;
    internal IReadOnlyList<double>? LineExtraYRangeValues => _extraYRangeValues;
    public ObservableCollection<MarkerChoice> MarkerFilterChoices { get; } = new();

    public ObservableCollection<ArcEntityChoice> FromChoices { get; } = new();
    public ObservableCollection<ArcEntityChoice> ToChoices { get; } = new();
    /// <summary>
    /// Each starts by enabling every item and is replaced on every rebuild. The setter is private
    /// and not observable, so each replacement is announced by hand.
    /// </summary>
    public Func<IPickerEntity, bool> FromItemAvailability { get; private set; } = _ => true;
    public Func<IPickerEntity, bool> ToItemAvailability { get; private set; } = _ => true;

    public Func<IPickerEntity, bool> MarkerItemAvailability { get; private set; } = _ => true;

    public ObservableCollection<ArcPointModeChoice> ArcPointModeChoices { get; } = new();

    /// <summary>
    /// Defaults are assigned while Initialized is still false, so the change hooks only notify and
    /// do not rebuild. Initialized is set last, and OnReconcile does the first real build.
    /// </summary>
    public RelationshipPaneViewModel(
        ProjectManager project,
        AnalysisService service,
        WorkspaceManager workspace,
        IReadOnlyList<TimelineView> availableTimelines,
        ObservableCollection<TagTypeChoice> tagTypeChoices,
        Action<SceneId> openSceneEditor,
        Action dismissSceneEditor,
        ISceneEditSession editSession,
        Func<IReadOnlyList<DevelopmentShift>?, int, IReadOnlyList<XAxisSpan>?> buildXAxisGroupsForBeats,
        ISettingsService settings)
        : base(project, service, workspace, availableTimelines, openSceneEditor, dismissSceneEditor, editSession, settings)
    {
        _buildXAxisGroupsForBeats = buildXAxisGroupsForBeats;
        TagTypeChoices = tagTypeChoices;
        ArcPointModeChoices.Add(new ArcPointModeChoice(ArcPointMode.BeatEvents, "Beats"));
        ArcPointModeChoices.Add(new ArcPointModeChoice(ArcPointMode.Scenes, "Scenes"));

        // Index 0 is the Beats mode added above, so beat events are the default point mode.
        SelectedRelationshipPointMode = ArcPointModeChoices[0];
        SelectedRelationshipType = TagTypeChoices.FirstOrDefault();
        // The callback passed here is guarded by Initialized, so syncing during construction does
        // not project anything.
        MarkerChoiceFactory.Sync(MarkerFilterChoices, MarkerChoiceFactory.Definitions(project), OnMarkerFilterChanged);
        Initialized = true;
    }

    public ObservableCollection<TagTypeChoice> TagTypeChoices { get; }

    /// <summary>
    /// True only when both ends are selected, the reverse series (current To → current From)
    /// exists, and the current To can appear in the From list. For example, with series A→B and
    /// B→A, From A and To B can swap; with only A→B they cannot.
    /// </summary>
    public bool CanSwap => SelectedFrom is not null && SelectedTo is not null
                           && _relationshipSeries.Any(series => series.From.TagId == SelectedTo.Id.Value
                                                                && series.To.TagId == SelectedFrom.Id.Value)
                           && FromChoices.Any(choice => choice.Id == SelectedTo.Id);

    public bool IsRelationshipByScene
    {
        get => SelectedRelationshipPointMode?.Mode == ArcPointMode.Scenes;
        // Maps true to index 1 (Scenes) and false to index 0 (Beats), which relies on the order
        // the constructor adds them.
        set => SelectedRelationshipPointMode = ArcPointModeChoices[value ? 1 : 0];
    }

    /// <summary>
    /// Hidden while the scene editor is open, even if a detail is still held.
    /// </summary>
    public bool HasSelectedRelationshipBeatDetail => SelectedRelationshipBeatDetail is not null && !EditSession.IsOpen;

    /// <summary>
    /// Closing the editor drops the detail. Opening it keeps the detail but re-raises
    /// HasSelectedRelationshipBeatDetail, which depends on EditSession.IsOpen and has no other
    /// notification.
    /// </summary>
    protected override void OnSceneEditorOpenChanged()
    {
        if (!EditSession.IsOpen)
        {
            SelectedRelationshipBeatDetail = null;
        }
        else
        {
            OnPropertyChanged(nameof(HasSelectedRelationshipBeatDetail));
        }
    }

    public string? RelationshipEmptyStateText =>
        SelectedRelationshipBeats is null or { Count: 0 }
            ? "Pick a From and To tag to chart their relationship's rise and fall."
            : null;

    /// <summary>
    /// The detail is cleared because beat indices may change with the new series. Rebuilding the
    /// From choices cascades into the To choices and the relationship resolution.
    /// </summary>
    protected override void OnReconcile(AnalysisFilter filter)
    {
        MarkerChoiceFactory.Sync(MarkerFilterChoices, MarkerChoiceFactory.Definitions(Project), OnMarkerFilterChanged);
        SelectedRelationshipBeatDetail = null;
        _relationshipSeries = Service.RelationshipFortunes(filter);
        RebuildFromChoices();
    }

    [RelayCommand]
    private void Swap()
    {
        if (SelectedFrom is null || SelectedTo is null)
        {
            return;
        }

        // Captured before SyncSelectedFrom overwrites the selection.
        TagId previousFromId = SelectedFrom.Id;
        SyncSelectedFrom(FromChoices.FirstOrDefault(choice => choice.Id == SelectedTo.Id));
        // The To list must reflect the new From before the old From is looked up in it. resolve:
        // false skips resolving the temporary pair that RebuildToChoices selects.
        RebuildToChoices(resolve: false);
        SyncSelectedTo(ToChoices.FirstOrDefault(choice => choice.Id == previousFromId));
        ResolveSelectedRelationship();
    }

    /// <summary>
    /// TagTypeChoices may now hold new instances, so the current type is matched again by Guid. If
    /// it has no id or no match, the first choice is used, or null if the list is empty. For
    /// example, a selected type with id X picks the new instance carrying X, and if X is gone it
    /// falls back to the first entry.
    /// </summary>
    internal void ReconcileTagTypeSelection()
    {
        Guid? typeId = SelectedRelationshipType?.Type?.Id.Value;
        TagTypeChoice reconciled = (typeId == null
            ? TagTypeChoices.FirstOrDefault()
            : TagTypeChoices.FirstOrDefault(choice => choice.Type is { } type && type.Id.Value == typeId.Value))
            ?? TagTypeChoices.FirstOrDefault();
        if (ReferenceEquals(SelectedRelationshipType, reconciled))
        {
            return;
        }

        // Writing the field bypasses OnSelectedRelationshipTypeChanged, so the From choices are
        // not rebuilt here.
        _selectedRelationshipType = reconciled;
        OnPropertyChanged(nameof(SelectedRelationshipType));
    }

    /// <summary>
    /// Palette colors are read when overlays and line points are built, so both are rebuilt to pick
    /// up new theme colors.
    /// </summary>
    internal void RefreshThemeColors()
    {
        BuildRelationshipMarkerOverlays(SelectedRelationshipBeats);
        RebuildLineData();
    }

    /// <summary>
    /// The main line is accumulated from the start value and colored with the palette's positive,
    /// negative and neutral colors. The overlay line gets cumulative values only.
    /// </summary>
    private void RebuildLineData()
    {
        _linePoints = SelectedRelationshipBeats is null
            ? null
            : LineArcSeriesBuilder.BuildCumulative(
                SelectedRelationshipBeats,
                SelectedRelationshipStartValue,
                AnalyticsPalette.Positive().ToRgbaColor(),
                AnalyticsPalette.Negative().ToRgbaColor(),
                AnalyticsPalette.Neutral().ToRgbaColor());
        _overlayLinePoints = OverlayBeats is null
            ? null
            : LineArcSeriesBuilder.BuildCumulativeValues(OverlayBeats, OverlayInitialValue);
        // Lists the starting levels exposed as LineExtraYRangeValues. With a start of 3 and an
        // overlay with beats starting at 2 this is [3, 2]; with no overlay beats it is [3].
        _extraYRangeValues = OverlayBeats is { Count: > 0 }
            ? [SelectedRelationshipStartValue, OverlayInitialValue]
            : [SelectedRelationshipStartValue];
    }

    private void OnMarkerFilterChanged()
    {
        // MarkerChoiceFactory.Sync can call back during construction, before any relationship has
        // been resolved.
        if (Initialized)
        {
            ApplySelectedRelationshipProjection();
        }
    }

    /// <summary>
    /// Refilters the stored full groups by the chosen depths rather than rebuilding them from the
    /// beats.
    /// </summary>
    protected override void ApplyAxisLayerSelection(IReadOnlySet<int> selectedDepths)
    {
        if (Initialized)
        {
            RelationshipXAxisGroups = _fullRelationshipXAxisGroups is null
                ? null
                : XAxisSpanBuilder.FilterToDepths(_fullRelationshipXAxisGroups, selectedDepths);
        }
    }

    protected override void RefreshCompareProjection()
    {
        ApplySelectedRelationshipProjection();
    }

    /// <summary>
    /// The list holds every registry tag of the selected type plus each From tag found in the
    /// series, but only tags that start some series are enabled. The previous From is kept if it is
    /// still enabled, otherwise the first enabled choice is taken, or null if there is none.
    /// </summary>
    private void RebuildFromChoices()
    {
        TagId? previousId = SelectedFrom?.Id;
        TagType? selectedType = SelectedRelationshipType?.Type;
        var definitions = new LibraryDefinitionResolver(Project.LibraryManager, Project.LibraryRecycleBin);
        // A null selected type means any type is accepted.
        var availableFromIds = _relationshipSeries
            .Where(series => selectedType == null || series.From.TagTypeId == selectedType.Id.Value)
            .Select(series => series.From)
            .DistinctBy(tag => tag.TagId)
            .Select(from => new TagId(from.TagId))
            .ToHashSet();
        var taggedChoices = Project.LibraryManager.Registry.Tags.Items
            .Where(tag => selectedType == null || tag.Type.Id == selectedType.Id)
            .Select(tag => new ArcEntityChoice(tag.Id, tag.Name, tag.Type.Name, tag));
        // Series tags are resolved against both the library and the recycle bin, and the series'
        // own color is passed along.
        var ghostChoices = _relationshipSeries
            .Where(series => selectedType == null || series.From.TagTypeId == selectedType.Id.Value)
            .Select(series => series.From)
            .DistinctBy(tag => tag.TagId)
            .Select(from => new ArcEntityChoice(new TagId(from.TagId), from.Name, from.TagTypeName,
                definitions.FindTag(new TagId(from.TagId)), from.ColorHex));
        // DistinctBy keeps the first occurrence, and registry choices are concatenated first. A
        // tag present in both sources therefore uses its registry entry.
        var availableChoices = taggedChoices
            .Concat(ghostChoices)
            .DistinctBy(choice => choice.Id)
            .OrderBy(choice => choice.TypeName)
            .ThenBy(choice => choice.Name)
            .ToList();
        CollectionSync.SyncInPlace(FromChoices, availableChoices);
        FromItemAvailability = item => item is ArcEntityChoice choice && availableFromIds.Contains(choice.Id);
        OnPropertyChanged(nameof(FromItemAvailability));

        // SyncSelectedFrom skips OnSelectedFromChanged, so the To choices are rebuilt explicitly
        // once, right after.
        SyncSelectedFrom(FromChoices.FirstOrDefault(choice => choice.Id == previousId && availableFromIds.Contains(choice.Id))
            ?? FromChoices.FirstOrDefault(choice => availableFromIds.Contains(choice.Id)));
        RebuildToChoices();
    }

    /// <summary>
    /// Lists every registry tag of any type plus each To tag from the series, and enables only tags
    /// paired with the current From. With no From the enabled set is empty, so the selection falls
    /// to null.
    /// </summary>
    private void RebuildToChoices(bool resolve = true)
    {
        TagId? previousId = SelectedTo?.Id;
        var definitions = new LibraryDefinitionResolver(Project.LibraryManager, Project.LibraryRecycleBin);
        HashSet<TagId> availableToIds = SelectedFrom is null
            ? []
            : _relationshipSeries
                .Where(series => series.From.TagId == SelectedFrom.Id.Value)
                .Select(series => new TagId(series.To.TagId))
                .ToHashSet();
        var taggedChoices = Project.LibraryManager.Registry.Tags.Items
            .Select(tag => new ArcEntityChoice(tag.Id, tag.Name, tag.Type.Name, tag));
        var ghostChoices = _relationshipSeries
            .Select(series => series.To)
            .DistinctBy(tag => tag.TagId)
            .Select(to => new ArcEntityChoice(new TagId(to.TagId), to.Name, to.TagTypeName,
                definitions.FindTag(new TagId(to.TagId)), to.ColorHex));
        var availableChoices = taggedChoices
            .Concat(ghostChoices)
            .DistinctBy(choice => choice.Id)
            .OrderBy(choice => choice.TypeName)
            .ThenBy(choice => choice.Name)
            .ToList();
        CollectionSync.SyncInPlace(ToChoices, availableChoices);
        ToItemAvailability = item => item is ArcEntityChoice choice && availableToIds.Contains(choice.Id);
        OnPropertyChanged(nameof(ToItemAvailability));

        SyncSelectedTo(ToChoices.FirstOrDefault(choice => choice.Id == previousId && availableToIds.Contains(choice.Id))
            ?? ToChoices.FirstOrDefault(choice => availableToIds.Contains(choice.Id)));
        if (resolve)
        {
            ResolveSelectedRelationship();
        }
    }

    /// <summary>
    /// Looks for the series that exactly matches the From→To pair. Assigning SelectedRelationship
    /// runs its change hook, which rebuilds the projection.
    /// </summary>
    private void ResolveSelectedRelationship()
    {
        var series = _relationshipSeries.FirstOrDefault(s =>
            SelectedFrom is { } from
            && SelectedTo is { } to
            && s.From.TagId == from.Id.Value
            && s.To.TagId == to.Id.Value);

        SelectedRelationship = series is null
            ? null
            : new FortuneChoice($"{series.From.Name} → {series.To.Name}", series.Beats, new TagId(series.From.TagId), new TagId(series.To.TagId));
        // CanSwap depends on both selections and the series, and this is where they settle.
        OnPropertyChanged(nameof(CanSwap));
    }

    /// <summary>
    /// Runs only on direct assignment of SelectedFrom. The Sync helpers bypass this hook.
    /// </summary>
    partial void OnSelectedFromChanged(ArcEntityChoice? value)
    {
        NotifyManualSelectorChanged();
        if (Initialized)
        {
            RebuildToChoices();
        }
    }

    partial void OnSelectedToChanged(ArcEntityChoice? value)
    {
        NotifyManualSelectorChanged();
        if (Initialized)
        {
            ResolveSelectedRelationship();
        }
    }

    /// <summary>
    /// Writing the backing field and raising the notification by hand skips the generated change
    /// hooks, which keeps the rebuild cascades from re-entering.
    /// </summary>
    private void SyncSelectedFrom(ArcEntityChoice? value)
    {
        _selectedFrom = value;
        OnPropertyChanged(nameof(SelectedFrom));
    }

    private void SyncSelectedTo(ArcEntityChoice? value)
    {
        _selectedTo = value;
        OnPropertyChanged(nameof(SelectedTo));
    }

    partial void OnSelectedRelationshipTypeChanged(TagTypeChoice? value)
    {
        NotifyManualSelectorChanged();
        if (Initialized)
        {
            RebuildFromChoices();
        }
    }

    partial void OnSelectedRelationshipChanged(FortuneChoice? value)
    {
        NotifyManualSelectorChanged();
        if (Initialized)
        {
            ApplySelectedRelationshipProjection();
        }
    }

    partial void OnSelectedRelationshipPointModeChanged(ArcPointModeChoice? value)
    {
        NotifyManualSelectorChanged();
        if (Initialized)
        {
            ApplySelectedRelationshipProjection();
        }
    }

    /// <summary>
    /// The order matters. The overlay must be set before RebuildLineData reads OverlayBeats and
    /// OverlayInitialValue. The detail is cleared because the beat indices it refers to may have
    /// changed.
    /// </summary>
    private void ApplySelectedRelationshipProjection()
    {
        // A null mode counts as BeatEvents, and any other mode counts as by-scene.
        bool byScene = (SelectedRelationshipPointMode?.Mode ?? ArcPointMode.BeatEvents) != ArcPointMode.BeatEvents;
        IReadOnlyList<DevelopmentShift>? beats = ArcShiftProjection.Project(SelectedRelationship?.Beats, byScene);
        SelectedRelationshipBeats = beats;
        // Falls back to 0 when nothing is selected or no series matches the pair.
        SelectedRelationshipStartValue = _relationshipSeries.FirstOrDefault(series =>
            SelectedRelationship is { } sel
            && series.From.TagId == sel.TagId.Value
            && series.To.TagId == sel.TargetTagId.Value)?.StartValue ?? 0;
        _fullRelationshipXAxisGroups = _buildXAxisGroupsForBeats(beats, int.MaxValue);
        // The base receives the full groups before they are filtered down to the selected depths.
        SetObservedAxisLayers(_fullRelationshipXAxisGroups);
        RelationshipXAxisGroups = _fullRelationshipXAxisGroups is null
            ? null
            : XAxisSpanBuilder.FilterToDepths(_fullRelationshipXAxisGroups, SelectedAxisLayerDepths);
        SelectedRelationshipBeatDetail = null;
        ApplyRelationshipOverlay(byScene);
        BuildRelationshipMarkerOverlays(beats);
        RebuildLineData();
        OnPropertyChanged(nameof(LineVerticalMarkers));
    }

    /// <summary>
    /// Markers on any in-range scene that the beats touch become selectable. The icons are built
    /// only for checked markers, each placed at the index of the first beat in its scene. For
    /// example, with beat scene indices [0, 0, 2] and a checked marker on scene 0, one icon lands
    /// at index 0.
    /// </summary>
    private void BuildRelationshipMarkerOverlays(IReadOnlyList<DevelopmentShift>? beats)
    {
        IReadOnlyList<Elvoro.AppDomain.Workspace.Items.Scenes.Data.SceneData> orderedScenes = Service.OrderedScenes(CurrentFilter);
        // The uint casts reject negative indices and indices past the end in a single comparison.
        HashSet<MarkerId> availableMarkerIds = new((beats ?? [])
            .Select(beat => beat.SceneIndex)
            .Distinct()
            .Where(sceneIndex => (uint)sceneIndex < (uint)orderedScenes.Count)
            .SelectMany(sceneIndex => orderedScenes[sceneIndex].MarkerIds));
        MarkerItemAvailability = item => item is MarkerChoice marker && availableMarkerIds.Contains(marker.Marker.Id);
        OnPropertyChanged(nameof(MarkerItemAvailability));

        HashSet<MarkerId> activeMarkerIds = new(
            MarkerFilterChoices.Where(choice => choice.IsChecked).Select(choice => choice.Marker.Id));

        // The availability predicate above has already been updated, even when this returns early.
        if (beats is null || beats.Count == 0 || activeMarkerIds.Count == 0)
        {
            _relationshipVerticalMarkers = null;
            return;
        }

        HashSet<int> seenScenes = new();
        List<LineVerticalMarker> markers = new();
        for (int i = 0; i < beats.Count; i++)
        {
            int sceneIndex = beats[i].SceneIndex;
            // Only the first beat per scene places icons, so one scene never produces duplicate
            // icons.
            if (!seenScenes.Add(sceneIndex) || (uint)sceneIndex >= (uint)orderedScenes.Count)
            {
                continue;
            }

            foreach (MarkerId markerId in orderedScenes[sceneIndex].MarkerIds)
            {
                if (!activeMarkerIds.Contains(markerId))
                {
                    continue;
                }

                // Checked markers that the project cannot resolve are skipped.
                Marker? marker = MarkerChoiceFactory.Find(Project, markerId);
                if (marker is not null)
                {
                    markers.Add(MarkerChartIconFactory.Build(i, marker, FallbackMarkerColor));
                }
            }
        }

        // An empty result is stored as null, the same value as the no-marker case.
        _relationshipVerticalMarkers = markers.Count > 0 ? markers : null;
    }

    /// <summary>
    /// Only applies when a compare timeline is chosen and a relationship is selected. The same
    /// From→To pair is looked up in that timeline's series and projected with the same mode, and
    /// the start value is 0 if there is no match.
    /// </summary>
    private void ApplyRelationshipOverlay(bool byScene)
    {
        TimelineView? otherTimeline = CompareTimeline;
        if (otherTimeline is { } view && SelectedRelationship is { } sel)
        {
            IReadOnlyList<RelationshipSeries> otherSeries = Service.RelationshipFortunes(CompareFilterFor(view));
            RelationshipSeries? match = otherSeries.FirstOrDefault(series =>
                series.From.TagId == sel.TagId.Value && series.To.TagId == sel.TargetTagId.Value);
            OverlayBeats = ArcShiftProjection.Project(match?.Beats, byScene);
            OverlayInitialValue = match?.StartValue ?? 0;
            OverlayLabel = CompareTimelineChooser.ButtonLabel;
        }
        else
        {
            OverlayBeats = null;
            OverlayInitialValue = 0;
            OverlayLabel = null;
        }
    }

    /// <summary>
    /// The index is a position in SelectedRelationshipBeats. Building the detail is left to
    /// ArcShiftDetail.
    /// </summary>
    public void SetRelationshipHover(int index)
    {
        SelectedRelationshipBeatDetail = ArcShiftDetail.BuildStoryBeatDetail(
            SelectedRelationshipBeats, index, Service, CurrentFilter, Project.LibraryManager, OpenSceneEditor);
    }

    /// <summary>
    /// Does nothing when no scene can be resolved for the beat at that index.
    /// </summary>
    public void SetRelationshipSelected(int index)
    {
        if (ArcShiftDetail.ResolveSceneId(SelectedRelationshipBeats, index, Service, CurrentFilter) is not { } sceneId)
        {
            return;
        }

        OpenSceneEditor(sceneId);
    }

}
