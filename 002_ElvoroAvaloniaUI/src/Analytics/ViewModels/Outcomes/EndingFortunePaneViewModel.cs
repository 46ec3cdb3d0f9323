using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Collections.ObjectModel;
using System.Linq;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using Elvoro.AppDomain.Analysis;
using Elvoro.AppDomain.Library.Tags;
using Elvoro.AppDomain.Project;
using Elvoro.AppDomain.Workspace.Timelines;
using Elvoro.AppDomain.Workspace.Items.Scenes.Data;
using Elvoro.AvaloniaUI.Mvvm;
using Elvoro.AvaloniaUI.Canvas;
using Elvoro.AvaloniaUI.Analytics.ViewModels.Outcomes;
using Elvoro.Core.CommandCore.Invalidation;
using Elvoro.Core.Ids;
using Elvoro.VisualCore.Analytics.Arcs;
using Elvoro.VisualCore.Analytics.Timelines;

namespace Elvoro.AvaloniaUI.Analytics.ViewModels.Outcomes;

// A heatmap of where entities LAND across the selected timelines: rows are tags (Tag scope) or
// tag-to-tag relationships (Relationships scope); columns are the selected timelines. Each cell
// is the SUM of the entity's fortune deltas in that timeline's scope. Clicking a cell lists the
// scenes where the entity's value changed in that timeline.
public partial class EndingFortunePaneViewModel : ObservableObject, ICanvasPaneViewModel, IAnalyticsPane, IMutationReconciler<AnalysisFilter>
{
	private readonly ProjectManager _project;
	private readonly AnalysisService _service;
	private readonly Func<IReadOnlyList<TimelineView>> _resolveTimelines;
	private readonly Action<SceneId>? _openSceneEditor;
	private readonly Action<TagId> _openTagPeek;
	private readonly Func<TagType?> _resolveScope;
	private readonly bool _showRelationships;
	private AnalysisFilter? _currentFilter;

	// Timeline changes relabel the columns; tag and character changes rebuild the rows.
	public MutationInterest MutationInterest { get; } = new(
	[
		new MutationClause(EntityKinds.Timeline, ChangeAspects.Everything),
		new MutationClause(EntityKinds.Tag | EntityKinds.Library, ChangeAspects.Everything),
		new MutationClause(EntityKinds.Trait | EntityKinds.Scene | EntityKinds.Annotation, ChangeAspects.Everything),
	]);

	// Rows for the view, rebuilt on load. Notify HasNoData so the empty state appears when a
	// filter yields no fortunes.
	[ObservableProperty, NotifyPropertyChangedFor(nameof(HasNoData))]
	private EndingFortuneRowVm[] _rows = Array.Empty<EndingFortuneRowVm>();

	[ObservableProperty]
	private string[] _columnTitles = Array.Empty<string>();

	// The greatest cell magnitude in the matrix; 1 (not 0) when nothing is loaded.
	[ObservableProperty]
	private int _maxMagnitude = 1;

	public Camera Camera { get; } = new() { PanMarginScreen = 150.0 };

	// The scenes where the clicked cell's entity changed, rebuilt on cell-click.
	public ObservableCollection<EndingFortuneCellSceneVm> CellScenes { get; } = new();

	public EndingFortunePaneViewModel(
		ProjectManager project,
		AnalysisService service,
		Func<IReadOnlyList<TimelineView>> resolveTimelines,
		Func<TagType?> resolveScope,
		Action<SceneId>? openSceneEditor,
		Action<TagId> openTagPeek,
		bool showRelationships)
	{
		_project = project;
		_service = service;
		// Only the delegates are checked for null here. _openSceneEditor may stay null and is
		// passed on to each scene entry as given.
		_resolveTimelines = resolveTimelines ?? throw new ArgumentNullException(nameof(resolveTimelines));
		_openSceneEditor = openSceneEditor;
		_openTagPeek = openTagPeek ?? throw new ArgumentNullException(nameof(openTagPeek));
		_showRelationships = showRelationships;
		_resolveScope = resolveScope ?? throw new ArgumentNullException(nameof(resolveScope));
	}

	public bool HasNoData => Rows.Length == 0;

	// The metric's name follows the pane's scope: a tag's net change in one, a relationship's in
	// the other.
	public string MetricLabel =>
		_showRelationships
			? "RELATIONSHIP NET CHANGE"
			: "TAG NET CHANGE";

	public void Reconcile(AnalysisFilter filter)
	{
		// The filter is stored before anything else, so that ReprojectScope and later cell clicks
		// rebuild against it.
		_currentFilter = filter;

		// Any previously-rendered cell scenes belong to the prior filter. New content requires an
		// explicit click before the lower section is populated.
		CollectionSync.SyncInPlace(CellScenes, Array.Empty<EndingFortuneCellSceneVm>());

		BuildMatrix();
	}

	// Rebuilds the matrix against the current filter.
	internal void ReprojectScope() => BuildMatrix();

	private void BuildMatrix()
	{
		AnalysisFilter filter;
		if (_currentFilter is { } loaded)
		{
			filter = loaded;
		}
		else
		{
			// With no filter loaded, the matrix is reset to the same empty state the properties
			// start with.
			Rows = Array.Empty<EndingFortuneRowVm>();
			ColumnTitles = Array.Empty<string>();
			MaxMagnitude = 1;
			return;
		}

		if (_showRelationships)
		{
			BuildRelationshipMatrix(filter);
			return;
		}

		BuildTagMatrix(filter);
	}

	// Per-tag net change per timeline: each slot sums the tag's weighted beats within that
	// timeline's scenes, and the calculator anchors the first delta on the tag's story-start value.
	private void BuildTagMatrix(AnalysisFilter filter)
	{
		var timelines = SelectedTimelines();
		var count = timelines.Length;

		// Per-timeline column dictionaries keyed by TagId, summing the weights of the tag's beats.
		var fortunesPerColumn = new IReadOnlyDictionary<TagId, int>[count];
		for (var column = 0; column < count; column++)
		{
			// `with` copies the filter and replaces only the scene restriction, so every other
			// criterion still applies within the column's timeline.
			var scoped = filter with { RequiredSceneDataIds = _project.WorkspaceManager.SceneDataIdsForTimeline(timelines[column]) };
			// ToDictionary throws on a repeated key, so this needs at most one fortune per tag in
			// each column.
			fortunesPerColumn[column] = _service.TagFortunes(scoped)
				.ToDictionary(
					fortune => new TagId(fortune.Tag.TagId),
					fortune => fortune.Log.Sum(beat => beat.Weight));
		}

		// A null scope keeps every tag. Otherwise only tags whose Type equals the scope become
		// rows.
		var tagType = _resolveScope();
		var tags = _project.LibraryManager.Registry.Tags.Items
			.Where(tag => tagType is null || tag.Type.Equals(tagType))
			.ToDictionary(tag => tag.Id);

		OutcomeMatrix<TagId> matrix = OutcomeMatrixCalculator.Calculate(
			tags.Values.Select(tag => new OutcomeSeed<TagId>(tag.Id, tag.StoryStartValue)).ToArray(),
			fortunesPerColumn,
			showNetChange: false);

		ColumnTitles = timelines.Select(timeline => timeline.Title).ToArray();
		Rows = matrix.Rows
			.Select(row =>
			{
				// Every row identity comes from the seeds built out of `tags`, so this lookup
				// finds its tag.
				var tag = tags[row.Identity];
				return new EndingFortuneRowVm(tag.Name, tag.Color.BodyColor, row.Values.ToArray(), entityTagId: row.Identity);
			})
			.OrderBy(row => row.Label)
			.ToArray();
		MaxMagnitude = matrix.MaximumMagnitude;
	}

	// Per-(From,To) relationship net change per timeline from RelationshipFortunes. Each
	// direction of a pair is its own row.
	private void BuildRelationshipMatrix(AnalysisFilter filter)
	{
		var timelines = SelectedTimelines();
		var count = timelines.Length;

		var allTags = _project.LibraryManager.Registry.Tags.Items;
		var tagById = allTags.ToDictionary(tag => tag.Id);

		// Gather declared relationship starts (tag → TargetTagId) from every project tag. A seed
		// whose target tag does not exist in the project is skipped.
		var seededStart = new Dictionary<(TagId From, TagId To), int>();
		foreach (var tag in allTags)
		{
			foreach (var seed in tag.RelationshipStarts)
			{
				var toTagId = new TagId(seed.TargetTagId);
				// A seed whose target tag is not in the project is skipped, so no row can name a
				// tag that does not exist.
				if (!tagById.ContainsKey(toTagId))
				{
					continue;
				}

				// The indexer overwrites, so if one tag declares the same target twice, the later
				// StartScore wins.
				seededStart[(tag.Id, toTagId)] = seed.StartScore;
			}
		}

		var fortunesPerColumn = new IReadOnlyDictionary<(TagId From, TagId To), int>[count];
		for (var column = 0; column < count; column++)
		{
			var scoped = filter with { RequiredSceneDataIds = _project.WorkspaceManager.SceneDataIdsForTimeline(timelines[column]) };
			// Keys are directional, so A→B and B→A are summed separately and become two rows.
			fortunesPerColumn[column] = _service.RelationshipFortunes(scoped)
				.ToDictionary(
					series => (From: new TagId(series.From.TagId), To: new TagId(series.To.TagId)),
					series => series.Beats.Sum(beat => beat.Weight));
		}

		// Scope behaviour: a relationship qualifies when at least one side has the selected
		// scope category.
		var tagType = _resolveScope();

		// The row set is the seeded pairs plus every pair with beats in any column (a
		// relationship with no seed starts at 0).
		OutcomeMatrix<(TagId From, TagId To)> matrix = OutcomeMatrixCalculator.Calculate(
			seededStart.Keys
				.Concat(fortunesPerColumn.SelectMany(column => column.Keys))
				.Distinct()
				.Where(pair => tagById.ContainsKey(pair.From) && tagById.ContainsKey(pair.To))
				.Where(pair => tagType is null || tagById[pair.From].Type.Equals(tagType) || tagById[pair.To].Type.Equals(tagType))
				.Select(pair => new OutcomeSeed<(TagId From, TagId To)>(pair, seededStart.GetValueOrDefault(pair)))
				.ToArray(),
			fortunesPerColumn,
			showNetChange: false);

		ColumnTitles = timelines.Select(timeline => timeline.Title).ToArray();
		Rows = matrix.Rows
			.Select(row =>
			{
				var from = tagById[row.Identity.From];
				var to = tagById[row.Identity.To];
				return new EndingFortuneRowVm(
					from.Name + " → " + to.Name,
					from.Color.BodyColor,
					row.Values.ToArray(),
					entityTagId: null,
					relationshipPair: row.Identity,
					relationshipNames: (from.Name, to.Name));
			})
			.OrderBy(row => row.Label)
			.ToArray();
		MaxMagnitude = matrix.MaximumMagnitude;
	}

	// Reload the cell-scenes panel for the clicked cell.
	public void PopulateCellScenes(int rowIndex, int columnIndex)
		=> CollectionSync.SyncInPlace(CellScenes, ResolveScenesForCell(rowIndex, columnIndex));

	// Opens the Tag Peek for this row's entity. Relationship rows carry no single TagId (no-op).
	internal void OpenRowTagPeek(int rowIndex)
	{
		// Casting to uint rejects negative indexes and indexes past the end in one comparison.
		if ((uint)rowIndex >= (uint)Rows.Length)
		{
			return;
		}

		// Only tag rows carry an EntityTagId. Relationship rows leave it null and fall through
		// here.
		if (Rows[rowIndex].EntityTagId is { } tagId)
		{
			_openTagPeek(tagId);
		}
	}

	// Opens the Tag Peek for the given tag.
	internal void OpenTagPeek(TagId tagId) => _openTagPeek(tagId);

	// The scenes where the cell's entity changed within the cell's timeline: the row's fortune
	// (relationship series or tag fortune) is looked up in that timeline's scope, and each beat's
	// scene index is mapped onto the ordered scene list.
	private IReadOnlyList<EndingFortuneCellSceneVm> ResolveScenesForCell(int rowIndex, int columnIndex)
	{
		AnalysisFilter filter;
		if (_currentFilter is { } loaded)
		{
			filter = loaded;
		}
		else
		{
			return Array.Empty<EndingFortuneCellSceneVm>();
		}

		var timelines = SelectedTimelines();
		// Both indexes are checked against the current Rows and timelines, so a click that arrives
		// after a rebuild changed either list returns no scenes.
		if ((uint)rowIndex >= (uint)Rows.Length || (uint)columnIndex >= (uint)timelines.Length)
		{
			return Array.Empty<EndingFortuneCellSceneVm>();
		}

		var timeline = timelines[columnIndex];
		var row = Rows[rowIndex];

		var scoped = filter with { RequiredSceneDataIds = _project.WorkspaceManager.SceneDataIdsForTimeline(timeline) };
		IReadOnlyList<SceneData> orderedScenes = _service.OrderedScenes(scoped);

		IEnumerable<int> changedIndices;
		// The relationship pair is tested first. A row built with a pair resolves through
		// RelationshipFortunes, not TagFortunes.
		if (row.RelationshipPair is { } pair)
		{
			var series = _service.RelationshipFortunes(scoped)
				.FirstOrDefault(series => series.From.TagId == pair.From.Value
					&& series.To.TagId == pair.To.Value);
			// If the pair has no beats in this timeline, the cell lists no scenes.
			changedIndices = series?.Beats.Select(beat => beat.SceneIndex) ?? Array.Empty<int>();
		}
		else if (row.EntityTagId is { } tagId)
		{
			var fortune = _service.TagFortunes(scoped)
				.FirstOrDefault(fortune => fortune.Tag.TagId == tagId.Value);
			changedIndices = fortune?.Log.Select(beat => beat.SceneIndex) ?? Array.Empty<int>();
		}
		else
		{
			// A row with neither a pair nor a tag lists no scenes.
			changedIndices = Array.Empty<int>();
		}

		// Each scene appears once, even when several beats fall in it.
		var seenIndices = new HashSet<int>();
		var cellScenes = new List<EndingFortuneCellSceneVm>();

		foreach (var sceneIndex in changedIndices)
		{
			// A scene is recorded as seen before its range check, so a repeated out-of-range index
			// is skipped at the first test the second time.
			if (!seenIndices.Add(sceneIndex))
			{
				continue;
			}

			// A beat whose scene index lies outside this timeline's ordered scene list is dropped.
			if ((uint)sceneIndex >= (uint)orderedScenes.Count)
			{
				continue;
			}

			var scene = orderedScenes[sceneIndex];
			cellScenes.Add(new EndingFortuneCellSceneVm(scene.Id, scene.Title, _openSceneEditor));
		}

		return cellScenes;
	}

	// Never emit two matrix columns for a timeline entry that is selected more than once.
	private TimelineView[] SelectedTimelines() => _resolveTimelines()
		.DistinctBy(timeline => timeline.Id)
		.ToArray();
}
