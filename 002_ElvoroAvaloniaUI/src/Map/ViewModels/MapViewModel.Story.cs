using System.Collections.Immutable;
using System.Collections.ObjectModel;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Elvoro.AppDomain.Library.Tags;
using Elvoro.AppDomain.Library.Tags.Defaults;
using Elvoro.AppDomain.Map;
using Elvoro.AppDomain.Workspace.Timelines;
using Elvoro.AvaloniaUI.Shell.Ribbon.Timeline;
using Elvoro.Core.Ids;
using Elvoro.VisualCore.Graph;
using Elvoro.VisualCore.Map;
using LocationTag = Elvoro.AppDomain.Library.Tags.Defaults.DefaultTags.LocationTag;

namespace Elvoro.AvaloniaUI.Map.ViewModels;

// The story side of the map: the timeline route, its located steps, the step shown, what is
// elsewhere at that step, the type filters and the tracked tag.
public partial class MapViewModel
{
    /// <summary>How long the travel between two steps animates.</summary>
    private const double StepTweenMilliseconds = 700;

    /// <summary>How long autoplay rests on each step.</summary>
    private static readonly TimeSpan AutoplayInterval = TimeSpan.FromMilliseconds(1600);

    private DispatcherTimer? _autoplayTimer;
    private TimelineView? _selectedTimeline;
    private Guid? _selectedTimelineId;
    private MapContainmentIndex _containment = MapContainmentIndex.Create([]);
    private bool _rebuildingTypeFilters;

    [ObservableProperty]
    private TimelineChooserVm _timelineChooser;

    [ObservableProperty]
    private bool _isTimelineChooserVisible;

    [ObservableProperty]
    private bool _onScreenOnly;

    [ObservableProperty]
    private bool _isAutoplaying;

    [ObservableProperty]
    private TrackTagChoice? _trackedTag;

    // MARK: - Projection

    /// <summary>The story projection over the project's maps; null until the story could be projected.</summary>
    public MapTimelineCalculator? Timeline { get; private set; }

    /// <summary>The route through the story the map plays: the chosen timeline, else every focus.</summary>
    public FocusTimelineRoute CurrentRoute { get; private set; } = new([], []);

    /// <summary>The route's located steps, in story order.</summary>
    public ImmutableArray<MapTimelineStep> Sequence { get; private set; } = [];

    /// <summary>The step shown, an index into <see cref="Sequence"/>.</summary>
    public int CurrentStep { get; private set; }

    /// <summary>The outcomes that take a character off the map (Dies, Leaves, …).</summary>
    public IReadOnlySet<Guid> ExitOutcomeIds { get; private set; } = new HashSet<Guid>();

    /// <summary>The tag types whose subjects are drawn; null when no type is filtered out.</summary>
    public IReadOnlySet<Guid>? AllowedSubjectTypeIds { get; private set; }

    /// <summary>
    /// A location's containment trail on the active map, e.g. "Within Kingdom › Old Town"; null
    /// when nothing on the map contains it.
    /// </summary>
    public Func<TagId, string?> ContainmentTrailText => ContainmentTrail;

    private string? ContainmentTrail(TagId locationTagId)
    {
        if (SelectedMap is not { } map) return null;
        var path = _containment.Path(map.Id.Value, locationTagId.Value);
        // The path runs root first and ends with the location itself.
        if (path.Length <= 1) return null;
        var names = path.Take(path.Length - 1)
            .Select(id => Definitions.Registry.FindTag(new TagId(id))?.Name)
            .Where(name => !string.IsNullOrWhiteSpace(name));
        var joined = string.Join(" › ", names);
        return joined.Length == 0 ? null : $"Within {joined}";
    }

    private TimelineChooserVm BuildTimelineChooser() =>
        TimelineChooserVm.BuildWithForkGroups(_project.WorkspaceManager, _project.TimelineManager, ApplyTimeline, "All scenes");

    private void ApplyTimeline(TimelineView? timeline)
    {
        _selectedTimeline = timeline;
        _selectedTimelineId = timeline?.Id.Value;
        StopAutoplay();
        RebuildTimeline(keepStep: false);
        PushView();
    }

    partial void OnOnScreenOnlyChanged(bool value)
    {
        RebuildTimeline(keepStep: true);
        PushView();
    }

    /// <summary>The route the map plays: the chosen timeline's focuses, else every focus of the book.</summary>
    private FocusTimelineRoute ResolveRoute()
    {
        var workspace = _project.WorkspaceManager;
        // A chosen timeline is re-resolved from its saved entry, so it follows story edits; one
        // whose entry was deleted falls back to the whole story.
        if (_selectedTimelineId is { } id
            && _project.TimelineManager.Entries.FirstOrDefault(entry => entry.Id.Value == id) is { } saved
            && _project.TimelineManager.Resolve(workspace, saved.PickedChoiceFocusIds) is { } resolved)
        {
            _selectedTimeline = resolved;
        }
        else if (_selectedTimelineId is not null
                 && _project.TimelineManager.Entries.All(entry => entry.Id.Value != _selectedTimelineId))
        {
            _selectedTimeline = null;
            _selectedTimelineId = null;
        }

        if (_selectedTimeline is { } timeline)
            return new FocusTimelineRoute(timeline.IncludedFocusIds.Select(focus => focus.Value).ToImmutableArray(), []);
        return new FocusTimelineRoute(workspace.GetAllFocuses().Select(focus => focus.Id.Value).ToImmutableArray(), []);
    }

    /// <summary>Re-projects the story onto the maps and rebuilds the located steps.</summary>
    private void RebuildTimeline(bool keepStep)
    {
        _containment = MapContainmentProjector.Project(Map);
        ExitOutcomeIds = Definitions.OutcomeRegistry.Keys.Items
            .Where(outcome => outcome.IsTerminal)
            .Select(outcome => outcome.Id.Value)
            .ToHashSet();
        CurrentRoute = ResolveRoute();
        TimelineChooser.SyncSelection(_selectedTimeline);
        try
        {
            Timeline = new MapTimelineCalculator(MapTimelineFactsProjector.Project(_project.WorkspaceManager, Map));
            Sequence = Timeline.LocatedBeatSequence(CurrentRoute, includeOffScreen: !OnScreenOnly);
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or KeyNotFoundException)
        {
            // A story the projection can't read (a scene listed under two focuses) shows no steps
            // rather than failing the whole section.
            Timeline = null;
            Sequence = [];
        }

        CurrentStep = keepStep ? Math.Clamp(CurrentStep, 0, Math.Max(0, Sequence.Length - 1)) : 0;
        OnPropertyChanged(nameof(Timeline));
        OnPropertyChanged(nameof(CurrentRoute));
        OnPropertyChanged(nameof(Sequence));
        OnPropertyChanged(nameof(StoryMaximum));
        OnPropertyChanged(nameof(HasNoTrackedAppearances));
        RebuildStepState();
    }

    // MARK: - Story position

    /// <summary>The slider's value: the current step.</summary>
    public double StoryPosition
    {
        get => CurrentStep;
        set
        {
            var step = (int)Math.Round(value);
            if (step == CurrentStep) return;
            StopAutoplay();
            GoToStep(step, animate: false);
        }
    }

    public double StoryMaximum => Math.Max(0, Sequence.Length - 1);

    private MapTimelineStep? CurrentStepFacts =>
        CurrentStep >= 0 && CurrentStep < Sequence.Length ? Sequence[CurrentStep] : null;

    /// <summary>"3 / 12", or empty when the story has no located step.</summary>
    public string StoryPositionText => Sequence.IsEmpty ? string.Empty : $"{CurrentStep + 1} / {Sequence.Length}";

    /// <summary>The titles of the scenes active at the step.</summary>
    public string StorySceneText
    {
        get
        {
            if (CurrentStepFacts is not { } step || Timeline is not { } timeline)
                return "No scene names a location yet";
            var titles = step.ActiveWorkspaceSceneIds
                .Select(id => timeline.SceneByWorkspaceId.TryGetValue(id, out var scene) ? scene.Title : null)
                .Where(title => !string.IsNullOrWhiteSpace(title))
                .ToList();
            return titles.Count == 0 ? "Untitled scene" : string.Join(" · ", titles);
        }
    }

    /// <summary>"beat 2" when a scene moves partway through and the step is one of its later beats.</summary>
    public string StoryBeatText =>
        CurrentStepFacts is { SubStepIndex: > 0 } step ? $"beat {step.SubStepIndex + 1}" : string.Empty;

    public string StoryTooltip
    {
        get
        {
            if (CurrentStepFacts is not { } step) return "Tag a scene's beats with a location to give the map story steps.";
            var parts = new List<string>();
            if (!string.IsNullOrWhiteSpace(step.TimestampText)) parts.Add(step.TimestampText);
            if (!step.IsOnScreen) parts.Add("Off-screen: this happens but never appears on the page.");
            parts.Add(StorySceneText);
            return string.Join("\n", parts);
        }
    }

    [RelayCommand]
    private void PreviousScene()
    {
        StopAutoplay();
        GoToStep(CurrentStep - 1, animate: true);
    }

    [RelayCommand]
    private void NextScene()
    {
        StopAutoplay();
        GoToStep(CurrentStep + 1, animate: true);
    }

    [RelayCommand]
    private void ToggleAutoplay()
    {
        if (IsAutoplaying)
        {
            StopAutoplay();
            return;
        }

        if (Sequence.Length < 2) return;
        // Playing from the last step starts over.
        if (CurrentStep >= Sequence.Length - 1) GoToStep(0, animate: false);
        _autoplayTimer ??= new DispatcherTimer { Interval = AutoplayInterval };
        _autoplayTimer.Tick -= OnAutoplayTick;
        _autoplayTimer.Tick += OnAutoplayTick;
        _autoplayTimer.Start();
        IsAutoplaying = true;
    }

    private void OnAutoplayTick(object? sender, EventArgs e)
    {
        if (CurrentStep >= Sequence.Length - 1)
        {
            StopAutoplay();
            return;
        }

        GoToStep(CurrentStep + 1, animate: true);
    }

    private void StopAutoplay()
    {
        if (_autoplayTimer is not null)
        {
            _autoplayTimer.Stop();
            _autoplayTimer.Tick -= OnAutoplayTick;
        }

        IsAutoplaying = false;
    }

    /// <summary>Shows <paramref name="step"/>; animated moves tween the subjects from where they were.</summary>
    private void GoToStep(int step, bool animate)
    {
        if (Sequence.IsEmpty) return;
        step = Math.Clamp(step, 0, Sequence.Length - 1);
        var from = CurrentStep;
        if (step == from) return;
        CurrentStep = step;
        RebuildStepState();
        if (_canvas is null) return;
        _canvas.ClearTween();
        _canvas.PushView();
        if (animate)
        {
            _canvas.StartTween(from, step, StepTweenMilliseconds);
        }
        else
        {
            _canvas.FollowTrackedTag();
        }
    }

    // MARK: - Step state

    /// <summary>True over a map when the step puts nobody anywhere on it.</summary>
    public bool ShowNothingLocatedHint { get; private set; }

    /// <summary>The Elsewhere tray: who is active now but can't be drawn on this map.</summary>
    public ObservableCollection<ElsewhereTrayEntryVm> ElsewhereEntries { get; } = [];

    public bool HasElsewhereEntries => ElsewhereEntries.Count > 0;

    public string ElsewhereHeader => $"Elsewhere ({ElsewhereEntries.Count})";

    /// <summary>Rebuilds what depends on the step: the story texts, the hint and the Elsewhere tray.</summary>
    private void RebuildStepState()
    {
        ElsewhereEntries.Clear();
        var nothingLocated = HasActiveMap;
        if (Timeline is { } timeline && SelectedMap is { } map && CurrentStepFacts is not null)
        {
            var mapId = map.Id.Value;
            var current = timeline.ClustersAt(Sequence, CurrentStep, mapId, AllowedSubjectTypeIds);
            var held = timeline.HeldClustersAt(Sequence, CurrentStep, mapId, current, AllowedSubjectTypeIds);
            nothingLocated = current.IsEmpty && held.IsEmpty;

            var seen = new HashSet<Guid>();
            foreach (var entry in timeline.ExitedSubjectsAt(Sequence, CurrentStep, CurrentRoute, ExitOutcomeIds))
                AddElsewhereEntry(entry, seen);
            foreach (var entry in timeline.ElsewhereAt(Sequence, CurrentStep, CurrentRoute, !OnScreenOnly, mapId,
                         current, held, AllowedSubjectTypeIds))
                AddElsewhereEntry(entry, seen);
        }

        ShowNothingLocatedHint = nothingLocated;
        OnPropertyChanged(nameof(ShowNothingLocatedHint));
        OnPropertyChanged(nameof(HasElsewhereEntries));
        OnPropertyChanged(nameof(ElsewhereHeader));
        OnPropertyChanged(nameof(StoryPosition));
        OnPropertyChanged(nameof(StoryPositionText));
        OnPropertyChanged(nameof(StorySceneText));
        OnPropertyChanged(nameof(StoryBeatText));
        OnPropertyChanged(nameof(StoryTooltip));
    }

    private void AddElsewhereEntry(MapTimelineElsewhereEntry entry, HashSet<Guid> seen)
    {
        if (!seen.Add(entry.SubjectTagId)) return;
        if (Definitions.Registry.FindTag(new TagId(entry.SubjectTagId)) is not { } subject) return;
        if (AllowedSubjectTypeIds is { } allowed && !allowed.Contains(subject.Type.Id.Value)) return;
        var kindName = entry.OutcomeId is { } outcomeId
            ? Definitions.OutcomeRegistry.Keys.Items.FirstOrDefault(outcome => outcome.Id.Value == outcomeId)?.Name ?? "Exited"
            : string.Empty;
        Action<TagId>? place = entry.Reason == MapTimelineElsewhereReason.UnplacedOnActiveMap && HasActiveMap
            ? PlaceFromTray
            : null;
        ElsewhereEntries.Add(new ElsewhereTrayEntryVm(entry, subject, place, kindName));
    }

    /// <summary>Arms placement of a location named by an Elsewhere row.</summary>
    private void PlaceFromTray(TagId locationTagId)
    {
        if (Definitions.Registry.FindTag(locationTagId) is LocationTag location)
            LocationToPlace = new PlaceLocationChoice(location);
    }

    // MARK: - Place a location

    /// <summary>The Location tags not yet placed on the active map.</summary>
    public ObservableCollection<PlaceLocationChoice> UnplacedLocations { get; } = [];

    public bool HasNoLocationTags { get; private set; }

    public bool AllLocationsPlaced => !HasNoLocationTags && HasActiveMap && UnplacedLocations.Count == 0;

    private void RebuildLocationChoices()
    {
        var locations = Definitions.Registry.Tags.Items.OfType<LocationTag>().OrderBy(tag => tag.Name).ToList();
        var placed = SelectedMap is { } map
            ? Map.PointsOn(map.Id).Select(point => point.LocationTagId).ToHashSet()
            : [];
        var unplaced = locations.Where(tag => !placed.Contains(tag.Id)).ToList();
        if (!UnplacedLocations.Select(choice => choice.Tag).SequenceEqual(unplaced))
        {
            UnplacedLocations.Clear();
            foreach (var tag in unplaced) UnplacedLocations.Add(new PlaceLocationChoice(tag));
        }

        HasNoLocationTags = locations.Count == 0;
        OnPropertyChanged(nameof(HasNoLocationTags));
        OnPropertyChanged(nameof(AllLocationsPlaced));
    }

    // MARK: - Type filters

    /// <summary>One toggle per tag type whose tags can appear at a location (every type but Location's).</summary>
    public ObservableCollection<MapTagTypeFilterVm> TypeFilters { get; } = [];

    private void RebuildTypeFilters()
    {
        var locationTypeIds = Definitions.Registry.Tags.Items.OfType<LocationTag>().Select(tag => tag.Type.Id)
            .Append(DefaultTagTypes.Location.Id)
            .ToHashSet();
        var types = Definitions.Registry.Types.Items.Where(type => !locationTypeIds.Contains(type.Id)).ToList();
        if (TypeFilters.Select(filter => filter.Type).SequenceEqual(types)) return;

        // A type's visibility survives the rebuild.
        var hidden = TypeFilters.Where(filter => !filter.IsVisible).Select(filter => filter.TypeId).ToHashSet();
        _rebuildingTypeFilters = true;
        try
        {
            TypeFilters.Clear();
            foreach (var type in types)
                TypeFilters.Add(new MapTagTypeFilterVm(type, OnTypeFilterChanged) { IsVisible = !hidden.Contains(type.Id) });
        }
        finally
        {
            _rebuildingTypeFilters = false;
        }

        UpdateAllowedTypes();
    }

    private void OnTypeFilterChanged()
    {
        // Rows restored hidden during a rebuild don't each re-render the map.
        if (_rebuildingTypeFilters) return;
        UpdateAllowedTypes();
        RebuildStepState();
        PushView();
    }

    private void UpdateAllowedTypes()
    {
        AllowedSubjectTypeIds = TypeFilters.All(filter => filter.IsVisible)
            ? null
            : TypeFilters.Where(filter => filter.IsVisible).Select(filter => filter.TypeId.Value).ToHashSet();
        OnPropertyChanged(nameof(AllowedSubjectTypeIds));
    }

    // MARK: - Tracking

    /// <summary>The Track picker's rows: "Not tracking", then every tag that can appear at a location.</summary>
    public ObservableCollection<TrackTagChoice> TrackableTags { get; } = [];

    /// <summary>True when the tracked tag never appears on the active map along the route (the picker dims).</summary>
    public bool HasNoTrackedAppearances =>
        TrackedTag is { IsStopSentinel: false } tracked
        && (Timeline is not { } timeline || SelectedMap is not { } map || Sequence.IsEmpty
            || timeline.TrailFor(Sequence, tracked.Id.Value, Sequence.Length - 1, map.Id.Value).IsEmpty);

    private void RebuildTrackableTags()
    {
        var tags = Definitions.Registry.Tags.Items
            .Where(tag => tag is not LocationTag)
            .OrderBy(tag => tag.Type.Name)
            .ThenBy(tag => tag.Name)
            .ToList();
        if (TrackableTags.Skip(1).Select(choice => choice.Tag).SequenceEqual(tags) && TrackableTags.Count > 0) return;

        TrackableTags.Clear();
        TrackableTags.Add(new TrackTagChoice(null));
        foreach (var tag in tags) TrackableTags.Add(new TrackTagChoice(tag));
        // A tracked tag that was deleted stops being tracked.
        if (TrackedTag is { Tag: { } trackedTag } && !tags.Contains(trackedTag)) TrackedTag = null;
    }

    partial void OnTrackedTagChanged(TrackTagChoice? value)
    {
        // Picking "Not tracking" clears the choice, so the picker shows its placeholder again.
        if (value is { IsStopSentinel: true })
        {
            TrackedTag = null;
            return;
        }

        OnPropertyChanged(nameof(HasNoTrackedAppearances));
        PushView();
        _canvas?.FollowTrackedTag();
    }
}
