/*
 * Builds a thread timeline chart: one lane per selected thread tag and one point per scene where
 * that tag is revealed. It can add a comparison overlay, vertical marker lines and per-lane health
 * hover text. A reconcile syncs the marker choices, recomputes which threads and markers are
 * pickable, syncs the thread choices, and then rebuilds the timeline. RebuildThreadTimeline
 * replaces the rows, points and axis groups, drops the committed selection, and then rebuilds the
 * overlay, the markers and the health data in that order. The lane index ties together
 * ThreadTimelineRows, ThreadTimelineLaneTagIds and each point's row. While a point is committed,
 * hovering over points or lanes changes nothing.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Elvoro.AppDomain.Analysis;
using Elvoro.AppDomain.Analysis.Results.Metrics;
using Elvoro.AppDomain.Library;
using Elvoro.AppDomain.Project;
using Elvoro.AppDomain.Settings;
using Elvoro.AppDomain.Workspace;
using Elvoro.AppDomain.Workspace.Items.Scenes.Data;
using Elvoro.AppDomain.Workspace.Timelines;
using Elvoro.AvaloniaUI.Analytics.ViewModels.SceneEdit;
using Elvoro.AppDomain.Beats;
using Elvoro.AvaloniaUI.Analytics.ViewModels.Choices;
using Elvoro.Core.Ids;
using Elvoro.VisualCore.Analytics;
using Elvoro.VisualCore.Analytics.Diagnostics;
using Elvoro.VisualCore.Analytics.Threads;
using Elvoro.Core.CommandCore.Invalidation;
using Elvoro.AvaloniaUI.Analytics.Canvas.Composition.Messages;
using Elvoro.AvaloniaUI.Analytics.Controls.Framework;
using Elvoro.AvaloniaUI.Analytics.Controls.Threads;
using Elvoro.AvaloniaUI.Analytics.ViewModels.StoryArcs;
using Elvoro.AppDomain.Library.Tags;
using Elvoro.AppDomain.Library.Tags.Defaults;
using Elvoro.AvaloniaUI.Mvvm;
using Elvoro.AvaloniaUI.Shared.Media;
using Elvoro.AvaloniaUI.Shared.Picker;
using Elvoro.AvaloniaUI.Workspace.Rendering.Core;

namespace Elvoro.AvaloniaUI.Analytics.ViewModels.Threads;

public partial class ThreadTimelinePaneViewModel : ChartPaneViewModelBase
{
	/// <summary>
	/// Receives the ordered scene ids and a depth limit, and may return null; the rebuild always
	/// passes int.MaxValue so that every depth is returned.
	/// </summary>
	private readonly System.Func<IReadOnlyList<SceneId>, int, IReadOnlyList<XAxisSpan>?> _buildXAxisGroupsForSceneIds;

	/// <summary>
	/// Unfiltered axis groups from the last rebuild, kept so a change of axis-layer selection can
	/// be re-filtered without rebuilding the timeline.
	/// </summary>
	private IReadOnlyList<XAxisSpan>? _fullThreadTimelineXAxisGroups;

	/// <summary>
	/// One choice per thread-type tag, reconciled by tag id on every reconcile; the selected
	/// choices become the chart's lanes.
	/// </summary>
	public ObservableCollection<ThreadGraphChoice> ThreadGraphChoices { get; } = new();

	public ObservableCollection<MarkerChoice> MarkerFilterChoices { get; } = new();

	/// <summary>
	/// Asks for every change aspect of scenes, tags, markers, traits and maps, because lanes,
	/// reveal cadence, marker lines and health all read from them.
	/// </summary>
	public override MutationInterest MutationInterest { get; } = new([
		new MutationClause(EntityKinds.Scene, ChangeAspects.Everything),
		new MutationClause(EntityKinds.Tag | EntityKinds.Marker, ChangeAspects.Everything),
		new MutationClause(EntityKinds.Trait | EntityKinds.Map, ChangeAspects.Everything)
	]);
	/// <summary>
	/// Passed to MarkerChartIconFactory.Build for each marker line, taken from the neutral palette
	/// entry.
	/// </summary>
	private static Color FallbackMarkerColor => AnalyticsPalette.Neutral();

	public ThreadTimelinePaneViewModel(ProjectManager project, AppDomain.Analysis.AnalysisService service, WorkspaceManager workspace, IReadOnlyList<TimelineView> availableTimelines, Action<SceneId> openSceneEditor, Action dismissSceneEditor, ISceneEditSession editSession, System.Func<IReadOnlyList<SceneId>, int, IReadOnlyList<XAxisSpan>?> buildXAxisGroupsForSceneIds, ISettingsService settings)
		: base(project, service, workspace, availableTimelines, openSceneEditor, dismissSceneEditor, editSession, settings)
	{
		// Stored before the marker sync because the constructor's Sync call may already invoke
		// OnMarkerFilterChanged.
		_buildXAxisGroupsForSceneIds = buildXAxisGroupsForSceneIds;

		// Seed from the shared marker catalog, then listen for its changes.
		MarkerChoiceFactory.Sync(MarkerFilterChoices, MarkerChoiceFactory.Definitions(project), OnMarkerFilterChanged);

		// Set last, since OnMarkerFilterChanged and ApplyAxisLayerSelection do nothing while it is
		// false.
		Initialized = true;
	}

	/// <summary>
	/// The detail chip counts as shown only while the scene editor is closed, even if a detail is
	/// set.
	/// </summary>
	public bool HasSelectedThreadTimelineDetail => SelectedThreadTimelineDetail != null
		&& !EditSession.IsOpen;

	public bool HasAnyDetailChipContent => HasSelectedThreadTimelineDetail || HasHoveredLaneHealth;

	public bool HasThreadTimelineData => ThreadTimelineRows.Count > 0;

	/// <summary>
	/// Closing the editor drops the committed point; setting the detail to null raises both Has*
	/// notifications. Opening it keeps the detail but re-raises them, because they depend on
	/// EditSession.IsOpen.
	/// </summary>
	protected override void OnSceneEditorOpenChanged()
	{
		if (!EditSession.IsOpen)
		{
			_committedThreadTimelinePointIndex = -1;
			SelectedThreadTimelineDetail = null;
			return;
		}
		OnPropertyChanged(nameof(HasSelectedThreadTimelineDetail));
		OnPropertyChanged(nameof(HasAnyDetailChipContent));
	}

	public IReadOnlyList<LineVerticalMarker>? VerticalMarkers { get; private set; }

	/// <summary>
	/// A marker stays pickable only if at least one scene in the filtered, ordered scene list
	/// carries its id.
	/// </summary>
	protected override void OnReconcile(AnalysisFilter filter)
	{
		MarkerChoiceFactory.Sync(MarkerFilterChoices, MarkerChoiceFactory.Definitions(Project), OnMarkerFilterChanged);
		var availableMarkerIds = Service.OrderedScenes(filter)
			.SelectMany(scene => scene.MarkerIds)
			.ToHashSet();
		MarkerItemAvailability = entity => entity is MarkerChoice choice && availableMarkerIds.Contains(choice.Marker.Id);
		SyncThreadGraphChoices(filter);
	}

	/// <summary>
	/// Switching the comparison timeline rebuilds everything under the current filter, including
	/// the overlay.
	/// </summary>
	protected override void RefreshCompareProjection() => RebuildThreadTimeline(CurrentFilter);

	private void SyncThreadGraphChoices(AnalysisFilter filter)
	{
		// Thread lanes are the tags whose type id equals the default Thread type, sorted by name.
		var availableThreads = Project.LibraryManager.Registry.Tags.Items
			.Where(tag => tag.Type.Id.Equals(DefaultTagTypes.Thread.Id))
			.OrderBy(tag => tag.Name)
			.ToList();
		// A thread is available only when its reveal cadence under the filter has at least one
		// appearance; other threads stay listed but fail the availability predicate.
		var revealableByTag = availableThreads.ToDictionary(tag => tag.Id, tag => Service.TagRevealCadence(tag.Id, filter).Length > 0);
		var availableThreadIds = revealableByTag.Where(pair => pair.Value).Select(pair => pair.Key).ToHashSet();
		ThreadItemAvailability = entity => entity is ThreadGraphChoice choice && availableThreadIds.Contains(choice.Tag.Id);

		// A reveal scope may strip a tag's scenes, so when nothing is selected
		// the first thread with rows in the current scope is selected.
		// By-identity key: a rename can't read as a new tag.
		CollectionSync.ReconcileById(
			ThreadGraphChoices,
			availableThreads,
			tag => tag.Id,
			choice => choice.Tag.Id,
			tag => new ThreadGraphChoice(tag, tag.Name, isSelected: false, RebuildThreadTimelineFromChoices),
			(tag, choice) => choice.Display == tag.Name
				? choice
				: new ThreadGraphChoice(tag, tag.Name, choice.IsSelected, RebuildThreadTimelineFromChoices));
		// Auto-selection runs only when nothing is selected. If no thread has appearances, nothing
		// gets selected and the rebuild below takes the empty path.
		if (ThreadGraphChoices.All(choice => !choice.IsSelected))
			ThreadGraphChoices.FirstOrDefault(choice => availableThreadIds.Contains(choice.Tag.Id))?.SyncSelected(true);

		RebuildThreadTimeline(filter);
	}

	private void RebuildThreadTimelineFromChoices()
	{
		// The manual-selector notification is raised before the rebuild, so it fires even when the
		// rebuild ends up empty.
		NotifyManualSelectorChanged();
		RebuildThreadTimeline(CurrentFilter);
	}

	protected override void ApplyAxisLayerSelection(IReadOnlySet<int> selectedDepths)
	{
		// Ignored during construction, because the cached groups do not exist yet.
		if (!Initialized)
			return;
		ThreadTimelineXAxisGroups = _fullThreadTimelineXAxisGroups == null
			? null
			: XAxisSpanBuilder.FilterToDepths(_fullThreadTimelineXAxisGroups, selectedDepths);
	}

	private void RebuildThreadTimeline(AnalysisFilter filter)
	{
		// Lane order follows the order of ThreadGraphChoices, and the position in this list
		// becomes each lane's row index.
		var selectedTags = ThreadGraphChoices
			.Where(choice => choice.IsSelected)
			.Select(choice => choice.Tag)
			.ToList();
		// With no selected thread, every chart output, the committed index, the overlay, the
		// markers and the health data are reset, so nothing from an earlier selection remains
		// visible.
		if (selectedTags.Count == 0)
		{
			ThreadTimelineRows = Array.Empty<ThreadLaneSpec>();
			ThreadTimelineLaneTagIds = Array.Empty<TagId>();
			ThreadTimelinePoints = Array.Empty<ThreadTimelinePointVm>();
			ThreadTimelineSceneCount = 0;
			ThreadTimelineXAxisGroups = null;
			_fullThreadTimelineXAxisGroups = null;
			_committedThreadTimelinePointIndex = -1;
			SelectedThreadTimelineDetail = null;
			ClearThreadOverlay();
			VerticalMarkers = null;
			OnPropertyChanged(nameof(VerticalMarkers));
			_threadHealthByTagId = EmptyThreadHealth;
			HoveredLaneHealthText = null;
			return;
		}

		var rows = new List<ThreadLaneSpec>(selectedTags.Count);
		var laneTagIds = new List<TagId>(selectedTags.Count);
		var points = new List<ThreadTimelinePointVm>();
		// Single ordered scene list used for the scene count, the axis groups and the marker
		// positions, so all three share one index space.
		IReadOnlyList<SceneId> sceneIds = Service.OrderedSceneIds(filter).Select(id => new SceneId(id)).ToArray();
		for (int rowIndex = 0; rowIndex < selectedTags.Count; rowIndex++)
		{
			var tag = selectedTags[rowIndex];
			laneTagIds.Add(tag.Id);
			rows.Add(new ThreadLaneSpec(
				tag.Name,
				BrushCache.ParseColor(tag.Color.BodyColor, AnalyticsPalette.Neutral()).ToRgbaColor()));
			var cadence = Service.TagRevealCadence(tag.Id, filter);
			foreach (var appearance in cadence)
				points.Add(BuildThreadPoint(rowIndex, tag, appearance));
		}

		ThreadTimelineRows = rows;
		ThreadTimelineLaneTagIds = laneTagIds;
		ThreadTimelinePoints = points;
		ThreadTimelineSceneCount = sceneIds.Count;
		// All depths are requested, the observed layers are reported from that full set, and only
		// then is the visible set cut down to SelectedAxisLayerDepths.
		_fullThreadTimelineXAxisGroups = _buildXAxisGroupsForSceneIds(sceneIds, int.MaxValue);
		SetObservedAxisLayers(_fullThreadTimelineXAxisGroups);
		ThreadTimelineXAxisGroups = _fullThreadTimelineXAxisGroups == null
			? null
			: XAxisSpanBuilder.FilterToDepths(_fullThreadTimelineXAxisGroups, SelectedAxisLayerDepths);
		// The points list has just been replaced, so a stored index could point at a different
		// point; the selection is dropped instead.
		_committedThreadTimelinePointIndex = -1;
		SelectedThreadTimelineDetail = null;
		BuildThreadOverlay(selectedTags, filter);
		BuildThreadMarkerOverlays(sceneIds, filter);
		RebuildThreadHealth(selectedTags, filter);
	}

	/// <summary>
	/// A theme change affects only the marker icons, so only the marker overlay is rebuilt.
	/// </summary>
	internal void RefreshThemeColors() => BuildThreadMarkerOverlays(Service.OrderedSceneIds(CurrentFilter).Select(id => new SceneId(id)).ToArray(), CurrentFilter);

	private void BuildThreadMarkerOverlays(IReadOnlyList<SceneId> sceneIds, AnalysisFilter filter)
	{
		var selectedMarkerIds = MarkerFilterChoices
			.Where(choice => choice.IsChecked)
			.Select(choice => choice.Marker.Id)
			.ToHashSet();
		// No scenes or no checked markers leave VerticalMarkers null rather than an empty list.
		if (sceneIds.Count == 0 || selectedMarkerIds.Count == 0)
		{
			VerticalMarkers = null;
			OnPropertyChanged(nameof(VerticalMarkers));
			return;
		}

		var scenes = Service.OrderedScenes(filter);
		var markers = new List<LineVerticalMarker>();
		// The scene index is the marker's x position. Indices beyond the scene list returned by
		// OrderedScenes are skipped instead of read.
		for (int rowIndex = 0; rowIndex < sceneIds.Count; rowIndex++)
		{
			if (rowIndex >= scenes.Count)
				continue;
			foreach (var markerId in scenes[rowIndex].MarkerIds)
			{
				if (!selectedMarkerIds.Contains(markerId))
					continue;
				// A marker id not found in the project is skipped silently.
				var marker = MarkerChoiceFactory.Find(Project, markerId);
				if (marker != null)
					markers.Add(MarkerChartIconFactory.Build(rowIndex, marker, FallbackMarkerColor));
			}
		}
		VerticalMarkers = markers.Count > 0 ? markers : null;
		OnPropertyChanged(nameof(VerticalMarkers));
	}

	private void OnMarkerFilterChanged()
	{
		if (Initialized)
			BuildThreadMarkerOverlays(Service.OrderedSceneIds(CurrentFilter).Select(id => new SceneId(id)).ToArray(), CurrentFilter);
	}

	private void BuildThreadOverlay(IReadOnlyList<BaseTag> selectedTags, AnalysisFilter filter)
	{
		// The overlay uses the same selected tags and row indices as the main lanes, but reads the
		// cadence under the comparison timeline's filter.
		var comparison = CompareTimeline;
		if (comparison == null || selectedTags.Count == 0)
		{
			ClearThreadOverlay();
			return;
		}
		var compareFilter = CompareFilterFor(comparison);
		var points = new List<ThreadTimelinePointVm>();
		for (int rowIndex = 0; rowIndex < selectedTags.Count; rowIndex++)
		{
			var tag = selectedTags[rowIndex];
			var cadence = Service.TagRevealCadence(tag.Id, compareFilter);
			foreach (var appearance in cadence)
				points.Add(BuildThreadPoint(rowIndex, tag, appearance));
		}
		OverlayPoints = points;
		// The overlay's scene count comes from the comparison filter, so its x range can differ
		// from the main timeline's.
		OverlaySceneCount = Service.OrderedSceneIds(compareFilter).Count;
		OverlayLabel = CompareTimelineChooser.ButtonLabel;
	}

	private void ClearThreadOverlay()
	{
		OverlayPoints = null;
		OverlaySceneCount = 0;
		OverlayLabel = null;
	}

	private ThreadTimelinePointVm BuildThreadPoint(int rowIndex, BaseTag tag, ThreadSceneAppearance appearance)
	{
		var beats = appearance.BeatRoles.Select(moment => new ThreadEventBeatVm(moment.BeatTitle,
			ThreadRoleVisuals.DesktopRole(moment.Role), moment.Role, DesktopSource(moment.Layer))).ToArray();
		// Picks the highest-priority non-null role among the appearance's beats; this is null when
		// there are no beats or every role is null.
		var rolePoint = appearance.BeatRoles.Select(m => m.Role)
			.OrderByDescending(AnalyticsThreadRolePriority.Of).FirstOrDefault(role => role != null);
		var legacyRole = ThreadRoleVisuals.DesktopRole(rolePoint);
		return new ThreadTimelinePointVm(rowIndex, appearance.SceneIndex, tag.Id,
			tag.Name, tag.Color.BodyColor,
			new SceneId(appearance.SceneId), appearance.SceneTitle,
			BuildThreadPointLabel(appearance),
			legacyRole, rolePoint,
			appearance.Source, beats);
	}

	/// <summary>
	/// Any input layer other than Plan or Draft throws instead of mapping to a default
	/// source.
	/// </summary>
	private static ThreadEventSource DesktopSource(AnalyticsInputLayer layer) => layer switch
	{
		AnalyticsInputLayer.Plan => ThreadEventSource.Plan,
		AnalyticsInputLayer.Draft => ThreadEventSource.Manuscript,
		_ => throw new ArgumentOutOfRangeException(nameof(layer), layer, "Unhandled AnalyticsInputLayer value.")
	};

	/// <summary>
	/// An out-of-range index clears the committed selection. A valid index commits the point,
	/// builds its detail and opens that point's scene in the editor.
	/// </summary>
	public void SetThreadTimelineSelected(int index)
	{
		var points = ThreadTimelinePoints;
		if (index < 0 || index >= points.Count)
		{
			_committedThreadTimelinePointIndex = -1;
			SelectedThreadTimelineDetail = null;
			return;
		}
		_committedThreadTimelinePointIndex = index;
		SelectedThreadTimelineDetail = BuildThreadTimelineDetail(points[index]);
		OpenSceneEditor(points[index].SceneId);
	}

	public void SetThreadTimelineHover(int index)
	{
		// While a point is committed, hovering cannot replace its detail.
		if (_committedThreadTimelinePointIndex >= 0)
			return;
		var points = ThreadTimelinePoints;
		SelectedThreadTimelineDetail = index < 0 || index >= points.Count
			? null
			: BuildThreadTimelineDetail(points[index]);
	}

	public void OpenLaneTagPeek(TagId tagId)
	{
		EditSession.OpenTagPeek(tagId);
	}

	private ThreadTimelineDetailVm BuildThreadTimelineDetail(ThreadTimelinePointVm point)
	{
		var primaryRole = point.PrimaryRole;
		var rows = BuildThreadTimelineEventRows(point);
		// The scene title fills both of the first two arguments, and the primary role sets the
		// icon and the brush colour.
		return new ThreadTimelineDetailVm(
			point.SceneTitle,
			point.SceneTitle,
			ThreadRoleVisuals.Icon(primaryRole),
			new SolidColorBrush(ThreadRoleVisuals.RoleColor(primaryRole)),
			rows,
			OpenSceneEditor,
			point.SceneId);
	}

	private static IReadOnlyList<ThreadTimelineEventRowVm> BuildThreadTimelineEventRows(ThreadTimelinePointVm point)
	{
		var rows = new List<ThreadTimelineEventRowVm>();
		var beats = point.BeatRoles;
		int i = 0;
		// Consecutive beats with the same role fold into one row with a count. If their sources
		// differ, the row's badge becomes Both. Example: three Plan beats with roles A, A, B
		// give two rows: A with count 2, then B with count 1.
		while (i < beats.Count)
		{
			var role = beats[i].Role;
			var source = beats[i].Source;
			var combinedSource = source;
			var beatTitle = beats[i].BeatTitle;
			var count = 1;
			i++;
			while (i < beats.Count && beats[i].Role == role)
			{
				if (beats[i].Source != combinedSource)
					combinedSource = ThreadEventSource.Both;
				count++;
				i++;
			}
			rows.Add(new ThreadTimelineEventRowVm(
				ThreadRoleVisuals.Label(role) is { Length: > 0 } text ? text : "Appears",
				ThreadRoleVisuals.Icon(role),
				new SolidColorBrush(ThreadRoleVisuals.RoleColor(role)),
				ThreadRoleVisuals.SourceBadgeLabel(combinedSource),
				beatTitle,
				count,
				source == ThreadEventSource.Manuscript));
		}
		return rows;
	}

	/// <summary>
	/// A longer label is cut to 60 characters and "…" is appended, so a 75-character beat title
	/// becomes 61 characters.
	/// </summary>
	private const int MarkerCaptionMaxChars = 60;

	private static string BuildThreadPointLabel(ThreadSceneAppearance appearance)
	{
		var label = BuildThreadPointLabel(
			appearance.BeatRoles.Select(moment => moment.BeatTitle).ToList(),
			appearance.SceneTitle);
		return label.Length <= MarkerCaptionMaxChars
			? label
			: label.Substring(0, MarkerCaptionMaxChars) + "…";
	}

	/// <summary>
	/// Uses the first beat title; when there is none, or it is null or whitespace, the scene title
	/// is used.
	/// </summary>
	private static string BuildThreadPointLabel(IReadOnlyList<string> beatTitles, string sceneTitle)
	{
		var first = beatTitles.FirstOrDefault();
		return string.IsNullOrWhiteSpace(first) ? sceneTitle : first;
	}

	// --------------------------------------------------------
	// Thread-health composite: the chart only surfaces
	// per-lane health when the lane is hovered.
	// --------------------------------------------------------

	public bool HasHoveredLaneHealth => HoveredLaneHealthText != null;

	/// <summary>
	/// Keyed by the raw Guid of each summary's TagId, matching ThreadTimelineLaneTagIds[i].Value in
	/// the lane hover lookup.
	/// </summary>
	internal IReadOnlyDictionary<Guid, ThreadHealthSummary> ThreadHealthByTagId => _threadHealthByTagId;

	private static readonly IReadOnlyDictionary<Guid, ThreadHealthSummary> EmptyThreadHealth =
		new Dictionary<Guid, ThreadHealthSummary>();

	private IReadOnlyDictionary<Guid, ThreadHealthSummary> _threadHealthByTagId = EmptyThreadHealth;

	/// <summary>
	/// Replaced as a whole on each rebuild, and only the selected tags are requested.
	/// </summary>
	private void RebuildThreadHealth(IReadOnlyList<BaseTag> selectedTags, AnalysisFilter filter)
	{
		var summaries = Service.ThreadHealth(selectedTags.Select(tag => tag.Id).ToList(), Workspace, filter);
		_threadHealthByTagId = summaries.ToDictionary(s => s.TagId);
	}

	/// <summary>
	/// Lane health text is hidden while a point is committed or when the lane index is outside the
	/// current lanes.
	/// </summary>
	internal void SetThreadLaneHealthHover(int laneIndex)
	{
		if (_committedThreadTimelinePointIndex >= 0
			|| laneIndex < 0 || laneIndex >= ThreadTimelineLaneTagIds.Count)
		{
			HoveredLaneHealthText = null;
			return;
		}
		var tagId = ThreadTimelineLaneTagIds[laneIndex].Value;
		// A lane without a health summary shows no text.
		HoveredLaneHealthText = _threadHealthByTagId.TryGetValue(tagId, out var summary) ? summary.HoverText : null;
	}

	[ObservablePropertyAttribute] private string? _overlayLabel;
	[ObservablePropertyAttribute] private IReadOnlyList<ThreadTimelinePointVm>? _overlayPoints;
	[ObservablePropertyAttribute] private int _overlaySceneCount;
	[ObservablePropertyAttribute, NotifyPropertyChangedFor(nameof(HasSelectedThreadTimelineDetail), nameof(HasAnyDetailChipContent))] private ThreadTimelineDetailVm? _selectedThreadTimelineDetail;
	[ObservablePropertyAttribute] private IReadOnlyList<ThreadTimelinePointVm> _threadTimelinePoints = [];
	/// <summary>
	/// -1 means no committed point. Any value of 0 or more blocks point hover and lane-health hover
	/// until a reset or an out-of-range selection.
	/// </summary>
	private int _committedThreadTimelinePointIndex = -1;
	[ObservablePropertyAttribute] private int _threadTimelineSceneCount;
	/// <summary>
	/// Lets every thread through until the first reconcile replaces it.
	/// </summary>
	[ObservablePropertyAttribute] private Func<IPickerEntity, bool> _threadItemAvailability = _ => true;
	/// <summary>
	/// Lets every marker through until the first reconcile replaces it.
	/// </summary>
	[ObservablePropertyAttribute] private Func<IPickerEntity, bool> _markerItemAvailability = _ => true;
	[ObservablePropertyAttribute, NotifyPropertyChangedFor(nameof(HasThreadTimelineData))] private IReadOnlyList<ThreadLaneSpec> _threadTimelineRows = [];
	[ObservablePropertyAttribute] private IReadOnlyList<TagId> _threadTimelineLaneTagIds = [];
	[ObservablePropertyAttribute] private bool _isLegendExpanded = true;
	[ObservablePropertyAttribute] private IReadOnlyList<XAxisSpan>? _threadTimelineXAxisGroups;
	/// <summary>
	/// Starts at 2800 / 550, about 5.09.
	/// </summary>
	[ObservablePropertyAttribute] private double _threadTimelineXStretch = 2800.0 / 550.0;
	[ObservablePropertyAttribute, NotifyPropertyChangedFor(nameof(HasHoveredLaneHealth), nameof(HasAnyDetailChipContent))] private string? _hoveredLaneHealthText;
}
