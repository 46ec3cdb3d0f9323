/*
 * Indexes scene, tag and map-point facts once in the constructor, then answers location queries
 * for a focus route against those lookups. LocatedBeatSequence sweeps the route's scene start
 * indices into an ordered list of steps. The remaining public queries take that step list and a
 * step index and resolve subjects into current clusters, held clusters, elsewhere and exited
 * entries, travel legs and trails. Each resolution reads the first location tag of a beat and maps
 * it to a point on the requested map image. TimelineScenes caches the route's positioned scenes on
 * the instance, so repeated queries for the same route reuse one list.
 */
using System.Collections.Immutable;
using Elvoro.VisualCore.Geometry;
using Elvoro.VisualCore.Graph;
using Elvoro.VisualCore.Map;

namespace Elvoro.VisualCore.Map;

public sealed class MapTimelineCalculator
{
	/// <summary>
	/// Source facts; the three lookups below are derived from them in the constructor and are not
	/// rebuilt afterwards.
	/// </summary>
	private MapTimelineFacts _facts;
	private readonly IReadOnlyDictionary<Guid, MapSceneFact> _sceneByWorkspaceId;
	private readonly IReadOnlyDictionary<Guid, MapTagFact> _tagById;
	private readonly IReadOnlyDictionary<(Guid MapImageId, Guid LocationTagId), PointD> _pointByMapAndLocation;
	/// <summary>
	/// Cache key is the route's focus id sequence, compared in order, so the same ids in a
	/// different order miss the cache and rebuild it.
	/// </summary>
	private ImmutableArray<Guid> _timelineScenesCacheKey;
	private List<(MapSceneFact Scene, int SceneStart)>? _timelineScenesCache;

	public MapTimelineCalculator(MapTimelineFacts facts)
	{
		_facts = facts;
		// ToDictionary throws on a duplicate WorkspaceSceneId, and the tag index below throws the
		// same way on a duplicate TagId.
		_sceneByWorkspaceId = _facts.Scenes.ToDictionary(scene => scene.WorkspaceSceneId);
		_tagById = _facts.Tags.ToDictionary(tag => tag.TagId);
		// Grouping by (map, location) before building the dictionary keeps duplicate points from
		// throwing: the first listed position for a pair wins.
		_pointByMapAndLocation = _facts.LocationPoints
			.GroupBy(point => (point.MapImageId, point.LocationTagId))
			.ToDictionary(group => group.Key, group => group.First().Position);
	}

	public IReadOnlyDictionary<Guid, MapSceneFact> SceneByWorkspaceId => _sceneByWorkspaceId;

	/// <summary>
	/// Scene data identities of every focus included in the timeline route.
	/// </summary>
	public IReadOnlySet<Guid> SceneDataIdsForRoute(FocusTimelineRoute route)
	{
		// Scene data ids shared by several included focuses collapse into one set entry.
		HashSet<Guid> includedFocusIds = route.IncludedFocusIds.ToHashSet();
		return _facts.Focuses
			.Where(focus => includedFocusIds.Contains(focus.FocusId))
			.SelectMany(focus => focus.SceneDataIds)
			.ToHashSet();
	}

	public ImmutableArray<MapTimelineStep> LocatedBeatSequence(FocusTimelineRoute route, bool includeOffScreen)
	{
		// OriginalIndex keeps each scene's position in TimelineScenes, so scenes active together
		// are later listed in fact order rather than start order; OrderBy is stable for equal
		// starts.
		List<(MapSceneFact Scene, int SceneStart, int OriginalIndex)> scenes = TimelineScenes(route)
			.Select((entry, originalIndex) => (entry.Scene, entry.SceneStart, originalIndex))
			.OrderBy(entry => entry.SceneStart).ToList();
		// Only distinct starts are swept, because scenes become active or inactive only at those
		// indices as far as this loop sees.
		List<int> starts = scenes.Select(entry => entry.SceneStart).Distinct().ToList();
		var timestamps = _facts.Timestamps.OrderBy(timestamp => timestamp.Start).ToList();
		ImmutableArray<MapTimelineStep>.Builder sequence = ImmutableArray.CreateBuilder<MapTimelineStep>();
		var active = new List<(MapSceneFact Scene, int End, int OriginalIndex)>();
		int sceneIndex = 0;
		int timestampIndex = 0;
		foreach (int index in starts)
		{
			// Ends are exclusive: a scene starting at 10 with length 5 gets End 15 and is dropped
			// when the sweep reaches index 15.
			active.RemoveAll(entry => entry.End <= index);
			while (sceneIndex < scenes.Count && scenes[sceneIndex].SceneStart == index)
			{
				var added = scenes[sceneIndex];
				active.Add((added.Scene, added.SceneStart + added.Scene.Length, added.OriginalIndex));
				sceneIndex++;
			}
			// Off-screen scenes still occupy the active list so they expire correctly, but are
			// filtered out here unless includeOffScreen is set.
			List<MapSceneFact> ordered = active.OrderBy(entry => entry.OriginalIndex).Select(entry => entry.Scene)
				.Where(scene => includeOffScreen || scene.IsOnScreen).ToList();
			if (ordered.Count == 0)
			{
				continue;
			}
			// A run without any located beat doesn't move the marker: skip it.
			if (!ordered.Any(HasLocation))
			{
				continue;
			}
			// Starts ascend, so the timestamp cursor only moves forward, skipping timestamps that
			// ended at or before this index.
			while (timestampIndex < timestamps.Count &&
				timestamps[timestampIndex].Start + timestamps[timestampIndex].Length <= index)
			{
				timestampIndex++;
			}
			MapTimestampFact? currentTimestamp = timestampIndex < timestamps.Count ? timestamps[timestampIndex] : null;
			// The remaining timestamp may not have begun yet: with Start 5 and Length 10, index 3
			// is not skipped above but falls outside the range, so the text stays empty.
			string timestampText = currentTimestamp is not null && Contains(currentTimestamp.Start, currentTimestamp.Length, index)
				? currentTimestamp.Text
				: string.Empty;
			if (ordered.Count == 1)
			{
				// A single-scene run plays back its beats as individual world steps wherever an attached
				// subject acquires a new location within the scene. Multi-scene runs (scene switches,
				// stacked maps) aren't split. A scene that began at an earlier index was already
				// handled there, so it adds no step here.
				Guid onlySceneId = ordered[0].WorkspaceSceneId;
				// End minus Length recovers the scene's own start; if it differs from index, the
				// scene began at an earlier sweep index and its sub-steps already exist.
				if (active.First(entry => entry.Scene.WorkspaceSceneId == onlySceneId).End - ordered[0].Length != index)
				{
					continue;
				}
				AddSubdividedSteps(sequence, ordered[0], index, timestampText);
				continue;
			}
			bool anyOnScreen = ordered.Any(scene => scene.IsOnScreen);
			// A multi-scene step uses sub-step 0 and int.MaxValue as its beat cutoff, so every
			// beat of every listed scene counts.
			sequence.Add(new MapTimelineStep(index, timestampText, anyOnScreen,
				ordered.Select(scene => scene.WorkspaceSceneId).ToImmutableArray(), 0, int.MaxValue));
		}
		return sequence.ToImmutable();
	}

	// Walk the scene's beats replaying each subject's location binding. A step is emitted wherever at
	// least one subject acquires a new location; a located beat that only repeats every subject's
	// current location (once the run has started) is skipped. Sub-steps share the scene's start index.
	private void AddSubdividedSteps(ImmutableArray<MapTimelineStep>.Builder steps, MapSceneFact scene,
		int sceneStart, string timestampText)
	{
		// Tracks each subject's latest location within this scene only; nothing carries over from
		// other scenes.
		var locationBySubject = new Dictionary<Guid, Guid>();
		int subStep = 0;
		bool started = false;
		int lastLocated = -1;
		for (int index = 0; index < scene.Beats.Length; index++)
		{
			MapBeatFact beat = scene.Beats[index];
			MapTagFact? location = Tags(beat).FirstOrDefault(tag => tag.IsLocation);
			if (location is null)
			{
				continue;
			}
			// The first located beat always emits a step, even with no subjects, so any scene with
			// a located beat yields at least one sub-step.
			bool changed = !started;
			foreach (MapTagFact subject in Subjects(beat))
			{
				if (!(locationBySubject.TryGetValue(subject.TagId, out Guid current) && current == location.TagId))
				{
					locationBySubject[subject.TagId] = location.TagId;
					changed = true;
				}
			}
			if (!changed)
			{
				continue;
			}
			// Cutoff index + 1 includes the triggering beat. With beats [A+s1, none, A+s1, B+s1],
			// steps get cutoffs 1 and 4; the third beat repeats s1 at A and is skipped.
			steps.Add(new MapTimelineStep(sceneStart, timestampText, scene.IsOnScreen,
				ImmutableArray.Create(scene.WorkspaceSceneId), subStep++, index + 1));
			started = true;
			// Remembers the builder slot of this scene's latest sub-step, because the builder may
			// already hold steps from earlier scenes.
			lastLocated = steps.Count - 1;
		}
		// A trailing unlocated tail still belongs to the scene, so the last sub-step
		// extends its window to the end of the scene.
		if (lastLocated >= 0 && steps[lastLocated].BeatCutoff < scene.Beats.Length)
		{
			// With five beats whose fifth has no location, the last cutoff moves from 4 to 5 so
			// BeatsThroughStep covers the tail.
			steps[lastLocated] = steps[lastLocated] with { BeatCutoff = scene.Beats.Length };
		}
	}

	public ImmutableArray<MapTimelineCluster> ClustersAt(IReadOnlyList<MapTimelineStep> sequence, int stepIndex,
		Guid mapImageId, IReadOnlySet<Guid>? allowedTypeIds = null)
	{
		// An out-of-range step index yields no clusters instead of throwing.
		if (stepIndex < 0 || stepIndex >= sequence.Count)
		{
			return ImmutableArray<MapTimelineCluster>.Empty;
		}
		return BuildClusters(sequence[stepIndex], mapImageId, allowedTypeIds);
	}

	/// <summary>
	/// Held subjects at a step: not seen at that step, most recent earlier location wins.
	/// </summary>
	public ImmutableArray<MapTimelineCluster> HeldClustersAt(IReadOnlyList<MapTimelineStep> sequence, int stepIndex,
		Guid mapImageId, IReadOnlySet<Guid>? allowedTypeIds = null)
	{
		// Step 0 has no earlier steps, so nothing can be held there.
		if (stepIndex <= 0 || stepIndex >= sequence.Count)
		{
			return ImmutableArray<MapTimelineCluster>.Empty;
		}
		ImmutableArray<MapTimelineCluster> currentClusters = ClustersAt(sequence, stepIndex, mapImageId,
			allowedTypeIds);
		return HeldClustersAt(sequence, stepIndex, mapImageId, currentClusters, allowedTypeIds);
	}

	/// <summary>
	/// Held subjects against precomputed current clusters, so the strip build can reuse the
	/// clusters it already derived for the active step.
	/// </summary>
	public ImmutableArray<MapTimelineCluster> HeldClustersAt(IReadOnlyList<MapTimelineStep> sequence, int stepIndex,
		Guid mapImageId, ImmutableArray<MapTimelineCluster> currentClusters, IReadOnlySet<Guid>? allowedTypeIds = null)
	{
		if (stepIndex <= 0 || stepIndex >= sequence.Count)
		{
			return ImmutableArray<MapTimelineCluster>.Empty;
		}
		// Subjects clustered at the current step are excluded from the held set.
		HashSet<Guid> visible = currentClusters.SelectMany(cluster => cluster.SubjectTagIds).ToHashSet();
		var lastPointByTag = new Dictionary<Guid, PointD>();
		// Walking backwards with TryAdd keeps the nearest earlier step's position for each
		// subject; older positions are ignored.
		for (int earlier = stepIndex - 1; earlier >= 0; earlier--)
		{
			foreach (MapTimelineCluster cluster in ClustersAt(sequence, earlier, mapImageId, allowedTypeIds))
			{
				foreach (Guid tagId in cluster.SubjectTagIds)
				{
					if (!visible.Contains(tagId))
					{
						lastPointByTag.TryAdd(tagId, cluster.Position);
					}
				}
			}
		}
		// Held subjects resting at the same point share one cluster.
		return lastPointByTag
			.GroupBy(entry => entry.Value)
			.Select(group => new MapTimelineCluster(group.Key, group.Select(entry => entry.Key).ToImmutableArray()))
			.ToImmutableArray();
	}

	/// <summary>
	/// Subjects referenced along the route outside the current and held clusters whose location
	/// has no point on the given map.
	/// </summary>
	public ImmutableArray<MapTimelineElsewhereEntry> ElsewhereAt(IReadOnlyList<MapTimelineStep> sequence,
		int stepIndex, FocusTimelineRoute route, bool includeOffScreen, Guid mapImageId,
		IReadOnlySet<Guid>? allowedTypeIds = null)
	{
		if (stepIndex < 0 || stepIndex >= sequence.Count)
		{
			return ImmutableArray<MapTimelineElsewhereEntry>.Empty;
		}
		ImmutableArray<MapTimelineCluster> currentClusters = ClustersAt(sequence, stepIndex, mapImageId, allowedTypeIds);
		ImmutableArray<MapTimelineCluster> heldClusters = HeldClustersAt(sequence, stepIndex, mapImageId,
			currentClusters, allowedTypeIds);
		return ElsewhereAt(sequence, stepIndex, route, includeOffScreen, mapImageId,
			currentClusters, heldClusters, allowedTypeIds);
	}

	/// <summary>
	/// Elsewhere subjects against precomputed current/held clusters, so the strip build can compute
	/// each step's location facts once.
	/// </summary>
	public ImmutableArray<MapTimelineElsewhereEntry> ElsewhereAt(IReadOnlyList<MapTimelineStep> sequence,
		int stepIndex, FocusTimelineRoute route, bool includeOffScreen, Guid mapImageId,
		ImmutableArray<MapTimelineCluster> currentClusters, ImmutableArray<MapTimelineCluster> heldClusters,
		IReadOnlySet<Guid>? allowedTypeIds = null)
	{
		if (stepIndex < 0 || stepIndex >= sequence.Count)
		{
			return ImmutableArray<MapTimelineElsewhereEntry>.Empty;
		}
		// A subject already drawn as current or held is never reported as elsewhere.
		HashSet<Guid> visible = currentClusters.Concat(heldClusters)
			.SelectMany(cluster => cluster.SubjectTagIds).ToHashSet();
		MapTimelineStep active = sequence[stepIndex];
		HashSet<Guid> currentSceneIds = active.ActiveWorkspaceSceneIds.ToHashSet();
		// Other scenes active after the previous step's start up to this step's start.
		int previousSceneStart = stepIndex > 0 ? sequence[stepIndex - 1].SceneStart : int.MinValue;
		ImmutableArray<MapTimelineElsewhereEntry>.Builder entries = ImmutableArray.CreateBuilder<MapTimelineElsewhereEntry>();
		var seenSubjects = new HashSet<Guid>();

		// Collects scenes running at any route start between the previous step and this one, other
		// than the step's own scenes; beats of those scenes are scanned in full.
		IEnumerable<MapSceneFact> existingScenes = ScenesActiveInRange(route, includeOffScreen,
			previousSceneStart, active.SceneStart)
			.Where(scene => !currentSceneIds.Contains(scene.WorkspaceSceneId));
		foreach (MapSceneFact scene in existingScenes)
		{
			foreach (MapBeatFact beat in scene.Beats)
			{
				CollectElsewhereEntry(beat, visible, allowedTypeIds, mapImageId, seenSubjects, entries);
			}
		}
		// The step's own scenes contribute only the beats up to its cutoff.
		foreach ((MapSceneFact _, MapBeatFact beat) in BeatsThroughStep(active))
		{
			CollectElsewhereEntry(beat, visible, allowedTypeIds, mapImageId, seenSubjects, entries);
		}
		return entries.ToImmutable();
	}

	private void CollectElsewhereEntry(MapBeatFact beat, IReadOnlySet<Guid> visible,
		IReadOnlySet<Guid>? allowedTypeIds, Guid mapImageId, HashSet<Guid> seenSubjects,
		ImmutableArray<MapTimelineElsewhereEntry>.Builder entries)
	{
		MapTagFact? location = Tags(beat).FirstOrDefault(tag => tag.IsLocation);
		foreach (MapTagFact subject in Subjects(beat))
		{
			// Skipped subjects are not marked seen, so a later beat can still report them if they
			// pass these checks.
			if (visible.Contains(subject.TagId) || allowedTypeIds is not null && !allowedTypeIds.Contains(subject.TagTypeId))
			{
				continue;
			}
			// A subject's first qualifying beat decides its entry: it is marked seen even when
			// that beat has no location, and later beats are then ignored for it.
			if (!seenSubjects.Add(subject.TagId) || location is null)
			{
				continue;
			}
			// A location that has a point on this map yields no entry here; the subject is only
			// marked seen.
			if (PointFor(mapImageId, location.TagId) is null)
			{
				// The map has no point for that location.
				entries.Add(new MapTimelineElsewhereEntry(subject.TagId,
					MapTimelineElsewhereReason.UnplacedOnActiveMap, location.TagId, location.Name, string.Empty, null, string.Empty));
			}
		}
	}

	/// <summary>
	/// Subjects whose latest event on the route up to the step is an exit consequence.
	/// </summary>
	public ImmutableArray<MapTimelineElsewhereEntry> ExitedSubjectsAt(IReadOnlyList<MapTimelineStep> sequence,
		int stepIndex, FocusTimelineRoute route, IReadOnlySet<Guid> exitOutcomeIds)
	{
		// Without exit outcome ids no event can be an exit, so the result is empty.
		if (stepIndex < 0 || stepIndex >= sequence.Count || exitOutcomeIds.Count == 0)
		{
			return ImmutableArray<MapTimelineElsewhereEntry>.Empty;
		}
		MapTimelineStep active = sequence[stepIndex];
		HashSet<Guid> currentSceneIds = active.ActiveWorkspaceSceneIds.ToHashSet();
		HashSet<Guid> includedFocusIds = route.IncludedFocusIds.ToHashSet();
		var eventsBySubject = new Dictionary<Guid, List<SubjectTimelineEvent>>();
		void AddEvent(Guid subjectId, SubjectTimelineEvent timelineEvent)
		{
			if (!eventsBySubject.TryGetValue(subjectId, out List<SubjectTimelineEvent>? events))
			{
				eventsBySubject[subjectId] = events = new List<SubjectTimelineEvent>();
			}
			events.Add(timelineEvent);
		}

		foreach ((MapSceneFact scene, int sceneStart) in TimelineScenes(route))
		{
			// Scenes starting after the step are in the future for this step and are ignored.
			if (sceneStart > active.SceneStart)
			{
				continue;
			}
			// The active scene counts its beats only up to the step's cutoff; other scenes count all
			// of them. Exit consequences count only once every beat of the scene has been routed.
			bool activeScene = sceneStart == active.SceneStart && currentSceneIds.Contains(scene.WorkspaceSceneId);
			// For a multi-scene step BeatCutoff is int.MaxValue, so Min yields the full beat count
			// for every active scene.
			int routedBeats = activeScene
				? Math.Min(active.BeatCutoff, scene.Beats.Length)
				: scene.Beats.Length;
			for (int beatIndex = 0; beatIndex < routedBeats; beatIndex++)
			{
				MapBeatFact beat = scene.Beats[beatIndex];
				List<MapTagFact> tags = Tags(beat).ToList();
				// Only located beats count as sightings; an unlocated beat neither shows a subject
				// nor cancels an earlier exit.
				if (tags.FirstOrDefault(tag => tag.IsLocation) is null)
				{
					continue;
				}
				foreach (MapTagFact subject in tags.Where(tag => !tag.IsLocation))
				{
					AddEvent(subject.TagId, new SubjectTimelineEvent(sceneStart, beatIndex, false,
						Guid.Empty, string.Empty, string.Empty));
				}
			}
			// Scene exits are recorded with Ordinal equal to the beat count, so they sort after
			// every beat of that scene at the same world index.
			if (routedBeats >= scene.Beats.Length)
			{
				foreach (MapConsequenceFact consequence in scene.Consequences)
				{
					if (!exitOutcomeIds.Contains(consequence.OutcomeId))
					{
						continue;
					}
					foreach (Guid subjectId in consequence.SubjectTagIds)
					{
						AddEvent(subjectId, new SubjectTimelineEvent(sceneStart, scene.Beats.Length,
							true, consequence.OutcomeId, scene.Title, string.Empty));
					}
				}
			}
		}
		// Exit consequences on connectors within the route that merge by this step count too.
		foreach (MapConnectorFact connector in _facts.Connectors)
		{
			// A connector counts only when both of its focuses are in the route and it merges at
			// or before the step's start index.
			if (!includedFocusIds.Contains(connector.FromFocusId) || !includedFocusIds.Contains(connector.ToFocusId) ||
				connector.MergeIndex > active.SceneStart)
			{
				continue;
			}
			foreach (MapConsequenceFact consequence in connector.Consequences)
			{
				if (!exitOutcomeIds.Contains(consequence.OutcomeId))
				{
					continue;
				}
				foreach (Guid subjectId in consequence.SubjectTagIds)
				{
					// Ordinal -1 places a connector exit before any scene beat at the same world
					// index, so a sighting at the merge index overrides it.
					AddEvent(subjectId, new SubjectTimelineEvent(connector.MergeIndex, -1, true,
						consequence.OutcomeId, string.Empty, connector.ConnectReason));
				}
			}
		}
		ImmutableArray<MapTimelineElsewhereEntry>.Builder entries = ImmutableArray.CreateBuilder<MapTimelineElsewhereEntry>();
		foreach ((Guid subjectId, List<SubjectTimelineEvent> events) in eventsBySubject)
		{
			// Latest by world index, then ordinal; ties keep insertion order (scenes first, then
			// connectors). A subject exiting at 10 and seen located at 20 is not listed.
			SubjectTimelineEvent last = events.OrderBy(timelineEvent => timelineEvent.WorldIndex)
				.ThenBy(timelineEvent => timelineEvent.Ordinal).Last();
			if (last.IsExit)
			{
				entries.Add(new MapTimelineElsewhereEntry(subjectId,
					MapTimelineElsewhereReason.OffTheMap, null, string.Empty, last.SceneTitle, last.OutcomeId, last.ConnectReason));
			}
		}
		return entries.ToImmutable();
	}

	/// <summary>
	/// One subject's travel legs: a segment between each pair of consecutive steps where it has a point,
	/// in world order, whenever the point changes.
	/// </summary>
	public ImmutableArray<MapTimelineSubjectLeg> SubjectLegs(IReadOnlyList<MapTimelineStep> sequence,
		Guid subjectId, Guid mapImageId)
	{
		// Step indices where the subject has no point on this map are skipped, so a leg can span
		// gaps.
		ImmutableArray<MapTimelineSubjectLeg>.Builder legs = ImmutableArray.CreateBuilder<MapTimelineSubjectLeg>();
		int? previousIndex = null;
		PointD previousPoint = default;
		for (int index = 0; index < sequence.Count; index++)
		{
			PointD? point = StepPointFor(sequence[index], subjectId, mapImageId);
			if (point is null)
			{
				continue;
			}
			// Steps at an unchanged point still advance previousIndex: points A at 0, A at 1, B at
			// 3 give one leg A to B from step 1 to 3.
			if (previousIndex is int fromStep && previousPoint != point.Value)
			{
				legs.Add(new MapTimelineSubjectLeg(previousPoint, point.Value, fromStep, index));
			}
			previousIndex = index;
			previousPoint = point.Value;
		}
		return legs.ToImmutable();
	}

	/// <summary>
	/// The focused subject's visit trail: its resolved locations in world order up to the active step
	/// (consecutive duplicates collapsed).
	/// </summary>
	public ImmutableArray<PointD> TrailFor(IReadOnlyList<MapTimelineStep> sequence, Guid subjectId, int stepIndex,
		Guid mapImageId)
	{
		// A step index past the end is clamped to the last step rather than rejected.
		if (stepIndex < 0 || sequence.Count == 0)
		{
			return ImmutableArray<PointD>.Empty;
		}
		ImmutableArray<PointD>.Builder points = ImmutableArray.CreateBuilder<PointD>();
		int through = Math.Min(stepIndex, sequence.Count - 1);
		for (int index = 0; index <= through; index++)
		{
			PointD? point = StepPointFor(sequence[index], subjectId, mapImageId);
			// Only consecutive repeats collapse; a path A, B, A keeps all three points.
			if (point is PointD p && (points.Count == 0 || points[points.Count - 1] != p))
			{
				points.Add(p);
			}
		}
		return points.ToImmutable();
	}

	public PointD? StepPointFor(MapTimelineStep step, Guid subjectId, Guid mapImageId)
	{
		// Beats come in resolution order, so the first beat tagging the subject with a location
		// placed on this map wins; beats with an unplaced location are passed over for earlier
		// ones.
		foreach ((MapSceneFact _, MapBeatFact beat) in BeatsForLocationResolution(step))
		{
			if (beat.TagIds.Any(tagId => tagId == subjectId))
			{
				MapTagFact? location = Tags(beat).FirstOrDefault(tag => tag.IsLocation);
				if (location is not null && PointFor(mapImageId, location.TagId) is PointD point)
				{
					return point;
				}
			}
		}
		return null;
	}

	private ImmutableArray<MapTimelineCluster> BuildClusters(MapTimelineStep step, Guid mapImageId,
		IReadOnlySet<Guid>? allowedTypeIds)
	{
		// TryAdd keeps the first location seen per subject, which for a one-scene step is its
		// latest beat through the cutoff.
		var locationBySubject = new Dictionary<Guid, Guid>();
		var membersByLocation = new Dictionary<Guid, List<Guid>>();
		foreach ((MapSceneFact _, MapBeatFact beat) in BeatsForLocationResolution(step))
		{
			MapTagFact? location = Tags(beat).FirstOrDefault(tag => tag.IsLocation);
			if (location is null)
			{
				continue;
			}
			// A location list is created even if all its subjects are filtered out; the Count
			// check below drops such empty lists.
			if (!membersByLocation.ContainsKey(location.TagId))
			{
				membersByLocation[location.TagId] = new List<Guid>();
			}
			foreach (MapTagFact subject in Subjects(beat))
			{
				if (allowedTypeIds is not null && !allowedTypeIds.Contains(subject.TagTypeId))
				{
					continue;
				}
				if (locationBySubject.TryAdd(subject.TagId, location.TagId))
				{
					membersByLocation[location.TagId].Add(subject.TagId);
				}
			}
		}
		ImmutableArray<MapTimelineCluster>.Builder clusters = ImmutableArray.CreateBuilder<MapTimelineCluster>();
		foreach ((Guid locationTagId, List<Guid> subjects) in membersByLocation)
		{
			if (subjects.Count == 0)
			{
				continue;
			}
			// Locations without a point on this map produce no cluster; ElsewhereAt reports those
			// subjects instead.
			if (PointFor(mapImageId, locationTagId) is PointD point)
			{
				clusters.Add(new MapTimelineCluster(point, subjects.ToImmutableArray()));
			}
		}
		return clusters.ToImmutable();
	}

	private IReadOnlyList<(MapSceneFact Scene, MapBeatFact Beat)> BeatsThroughStep(MapTimelineStep step)
	{
		IReadOnlyList<MapSceneFact> scenes = Scenes(step);
		// Steps with several scenes (or none) ignore the cutoff and return every beat of every
		// scene in step order.
		if (scenes.Count != 1)
		{
			return scenes.SelectMany(scene => scene.Beats.Select(beat => (scene, beat))).ToList();
		}
		MapSceneFact scene0 = scenes[0];
		// Min guards a cutoff larger than the scene, such as int.MaxValue.
		int cutoff = Math.Min(step.BeatCutoff, scene0.Beats.Length);
		var beatsThroughStep = new List<(MapSceneFact, MapBeatFact)>(cutoff);
		for (int i = 0; i < cutoff; i++)
		{
			beatsThroughStep.Add((scene0, scene0.Beats[i]));
		}
		return beatsThroughStep;
	}

	private IEnumerable<(MapSceneFact Scene, MapBeatFact Beat)> BeatsForLocationResolution(MapTimelineStep step)
	{
		IReadOnlyList<(MapSceneFact Scene, MapBeatFact Beat)> beatsThroughStep = BeatsThroughStep(step);
		// For a one-scene run the latest beat through the cutoff wins; multi-scene runs keep scene order.
		return step.ActiveWorkspaceSceneIds.Length == 1
			? beatsThroughStep.Reverse()
			: beatsThroughStep;
	}

	private List<MapSceneFact> ScenesActiveInRange(FocusTimelineRoute route, bool includeOffScreen,
		int fromExclusive, int toInclusive)
	{
		List<(MapSceneFact Scene, int SceneStart)> timelineScenes = TimelineScenes(route);
		// Boundaries are the route's distinct scene starts in the half-open range (fromExclusive,
		// toInclusive], in ascending order.
		List<int> boundaries = timelineScenes.Select(entry => entry.SceneStart).Distinct()
			.Where(index => index > fromExclusive && index <= toInclusive)
			.OrderBy(index => index).ToList();
		var result = new List<MapSceneFact>();
		var seen = new HashSet<Guid>();
		foreach (int index in boundaries)
		{
			// At each boundary every scene covering that index is collected, including scenes that
			// started before the range and are still running.
			foreach ((MapSceneFact scene, int start) in timelineScenes.Where(entry =>
				Contains(entry.SceneStart, entry.Scene.Length, index)))
			{
				if (!includeOffScreen && !scene.IsOnScreen)
				{
					continue;
				}
				// A scene active at several boundaries is added only once, at its first boundary.
				if (seen.Add(scene.WorkspaceSceneId))
				{
					result.Add(scene);
				}
			}
		}
		return result;
	}

	private List<(MapSceneFact Scene, int SceneStart)> TimelineScenes(FocusTimelineRoute route)
	{
		// The null check comes first, so the default key array is never compared before the cache
		// is filled.
		if (_timelineScenesCache is not null && _timelineScenesCacheKey.SequenceEqual(route.IncludedFocusIds))
		{
			return _timelineScenesCache;
		}
		HashSet<Guid> includedFocusIds = route.IncludedFocusIds.ToHashSet();
		// ToDictionary throws if an included focus id appears twice among the focus facts.
		Dictionary<Guid, int> focusStarts = _facts.Focuses
			.Where(focus => includedFocusIds.Contains(focus.FocusId))
			.ToDictionary(focus => focus.FocusId, focus => focus.Start);
		var timelineScenes = _facts.Scenes
			.Where(scene => focusStarts.ContainsKey(scene.OwnerFocusId))
			.Select(scene => (Scene: scene, SceneStart: focusStarts[scene.OwnerFocusId] + scene.Start))
			.ToList();
		_timelineScenesCacheKey = route.IncludedFocusIds;
		_timelineScenesCache = timelineScenes;
		return timelineScenes;
	}

	/// <summary>
	/// The indexer throws KeyNotFoundException for a scene id missing from the facts; Tags below
	/// does the same for tag ids.
	/// </summary>
	private IReadOnlyList<MapSceneFact> Scenes(MapTimelineStep step) =>
		step.ActiveWorkspaceSceneIds.Select(sceneId => _sceneByWorkspaceId[sceneId]).ToList();

	private PointD? PointFor(Guid mapImageId, Guid locationTagId) =>
		_pointByMapAndLocation.TryGetValue((mapImageId, locationTagId), out PointD point) ? point : null;

	private bool HasLocation(MapSceneFact scene) =>
		scene.Beats.Any(beat => Tags(beat).Any(tag => tag.IsLocation));

	private IEnumerable<MapTagFact> Tags(MapBeatFact beat) =>
		beat.TagIds.Select(tagId => _tagById[tagId]);

	private IEnumerable<MapTagFact> Subjects(MapBeatFact beat) =>
		Tags(beat).Where(tag => !tag.IsLocation);

	/// <summary>
	/// Half-open range: start 10, length 5 contains 10 through 14; zero or negative length contains
	/// nothing.
	/// </summary>
	private static bool Contains(int start, int length, int index) => index >= start && index < start + length;

	/// <summary>
	/// Ordinal is the beat index for sightings, the beat count for scene exits and -1 for connector
	/// exits, ordering events that share a world index.
	/// </summary>
	private readonly record struct SubjectTimelineEvent(int WorldIndex, int Ordinal, bool IsExit,
		Guid OutcomeId, string SceneTitle, string ConnectReason);
}
