/*
 * Gathers analytics facts for a story: metric turning points, character fortune shifts,
 * relationship sign reversals, route projections over the Focus graph, tag and note frequency and
 * presence, and gaps in important tags. Each public query resolves the scenes chosen by an
 * AnalysisFilter through OrderedScenes, captures an AnalyticsDataset, and hands the scene ids in
 * that order to a calculator. The private Capture helpers take a dataset or workspace plus an
 * ordered scene id list and turn calculator output into Explore fact records. Gap review projects
 * workspace timeline facts, narrows them to the included Focuses, records the positions where each
 * important tag appears, and passes those positions to ImportantTagGapCalculator.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using Elvoro.AppDomain;
using Elvoro.VisualCore.Analytics;
using Elvoro.VisualCore.Analytics.Arcs;
using Elvoro.VisualCore.Analytics.Diagnostics;
using Elvoro.VisualCore.Analytics.Explore;
using Elvoro.VisualCore.Analytics.Frequency;
using Elvoro.VisualCore.Analytics.Metrics;
using Elvoro.VisualCore.Analytics.Review;
using Elvoro.AppDomain.Library;
using Elvoro.AppDomain.Library.StoryPosition;
using Elvoro.AppDomain.Library.Tags;
using Elvoro.VisualCore.Map;
using Elvoro.AppDomain.Workspace;
using Elvoro.Core.Structures.Tracks;
using Elvoro.VisualCore.Graph;
using Elvoro.AppDomain.Workspace.Managers;
using Elvoro.AppDomain.Workspace.Items.Scenes.Data;
using Elvoro.AppDomain.Map;

namespace Elvoro.AppDomain.Analysis
{
    /// <summary>
    /// Answers read-only analytical questions about a shared story context.
    /// </summary>
    public sealed partial class AnalysisService
    {
        /// <summary>
        /// For each metric, finds the largest step between consecutive valued points in scene order
        /// and records the scene before and after that step. Scenes with no value are dropped
        /// first, so a step can span skipped scenes. A metric with fewer than two valued points
        /// yields no fact.
        /// </summary>
        private static IReadOnlyList<ExploreMetricTurnFact> CaptureExploreMetricTurns(AnalyticsDataset dataset, IReadOnlyList<Guid> sceneIds)
        {
            List<ExploreMetricTurnFact> facts = new List<ExploreMetricTurnFact>();
            foreach (AnalyticsMetricFacts metric in dataset.Metrics)
            {
                MetricPoint[] points = MetricSeriesCalculator.Calculate(dataset, sceneIds, metric.MetricKeyId)
                    .Where(point => point.Value.HasValue).ToArray();
                if (points.Length < 2)
                {
                    continue;
                }
                MetricPoint before = points[0];
                MetricPoint after = points[1];
                // averageDelta holds the step kept so far, and it starts as the step between the
                // first two valued points.
                double averageDelta = after.Value!.Value - before.Value!.Value;
                for (int index = 2; index < points.Length; index++)
                {
                    MetricPoint previous = points[index - 1];
                    MetricPoint current = points[index];
                    double delta = current.Value!.Value - previous.Value!.Value;
                    // The strict comparison keeps the earliest step on ties. Example: values 1, 4,
                    // 2, 8 give steps +3, -2 and +6, so the step from 2 to 8 is kept with delta 6.
                    if (Math.Abs(delta) > Math.Abs(averageDelta))
                    {
                        before = previous;
                        after = current;
                        averageDelta = delta;
                    }
                }
                // The final argument counts only the valued points, not every scene in the list.
                facts.Add(new ExploreMetricTurnFact(
                    metric.MetricKeyId,
                    metric.Name,
                    after.SceneIndex,
                    after.SceneTitle,
                    averageDelta,
                    before.SceneIndex,
                    before.SceneTitle,
                    points.Length));
            }
            return facts;
        }

        private static IReadOnlyList<ExploreFortuneTurnFact> CaptureExploreFortuneTurns(
            AnalyticsDataset dataset,
            IReadOnlyList<Guid> sceneIds)
        {
            // Only tags whose profile marks them as characters are kept, and a tag missing from
            // TagProfileById is dropped. Each fortune's log is flattened to one fact per shift, so
            // a character with three shifts gives three facts.
            return FortuneCalculator.Calculate(dataset, sceneIds, true)
                .Where(fortune => dataset.TagProfileById.TryGetValue(fortune.Tag.TagId, out AnalyticsTagProfile? profile) && profile.IsCharacter)
                .SelectMany(fortune => fortune.Log.Select(shift => new ExploreFortuneTurnFact(
                    fortune.Tag.TagId,
                    fortune.Tag.Name,
                    shift.SceneIndex,
                    shift.SceneTitle,
                    shift.Weight)))
                .ToArray();
        }

        private static IReadOnlyList<ExploreRelationshipReversalFact> CaptureExploreRelationshipReversals(
            AnalyticsDataset dataset,
            IReadOnlyList<Guid> sceneIds)
        {
            var facts = new List<ExploreRelationshipReversalFact>();
            foreach (RelationshipSeries relationship in RelationshipCalculator.CalculateFortunes(dataset, sceneIds, true))
            {
                // The running score starts at the relationship's start value, and each beat's
                // weight is added to it in order.
                int value = relationship.StartValue;
                int previous = value;
                foreach (DevelopmentShift shift in relationship.Beats)
                {
                    // A reversal means the running score changed sign. Remember the
                    // last non-zero value so passing through zero still counts.
                    value += shift.Weight;
                    bool crossedZero = value != 0 && previous != 0 && Math.Sign(value) != Math.Sign(previous);
                    if (crossedZero)
                    {
                        facts.Add(new ExploreRelationshipReversalFact(
                            relationship.From.TagId,
                            relationship.To.TagId,
                            relationship.From.Name + " → " + relationship.To.Name,
                            shift.SceneIndex,
                            shift.SceneTitle,
                            Math.Abs(value)));
                        // Stops at the first reversal, so each relationship contributes at most
                        // one fact.
                        break;
                    }
                    // Example: a start of 2 with weights -2 then -1 gives 0, which leaves previous
                    // at 2, and then -1, which is reported as a reversal of magnitude 1.
                    if (value != 0) previous = value;
                }
            }
            return facts;
        }

        /// <summary>
        /// Expands selected routes into resolved-route projections. Generated
        /// routes may share the same terminal Focus, so the first appearance of
        /// a terminal Focus is the representative.
        /// </summary>
        private IReadOnlyList<ExploreRouteFact> CaptureExploreRoutes(
            WorkspaceManager workspace,
            IReadOnlyList<Guid> ambientSceneIds,
            int maxRoutes)
        {
            RootedFocusGraph graph = workspace.CaptureFocusGraph();
            // ToDictionary throws if two Focuses share an id.
            Dictionary<Guid, Focus> focusById = workspace.GetAllFocuses().ToDictionary(focus => focus.Id.Value);
            // The set is used only for membership tests, and the ambient list still supplies the
            // order.
            HashSet<Guid> resolvedSceneIds = ambientSceneIds.ToHashSet();
            HashSet<Guid> representativeFocusIds = new HashSet<Guid>();
            var facts = new List<ExploreRouteFact>();
            // At most maxRoutes generated routes are taken.
            List<FocusTimelineRoute> generatedRoutes = FocusTimelineRouteEnumerator
                .EnumerateStream(graph)
                .Take(maxRoutes)
                .ToList();
            foreach ((FocusTimelineRoute route, Guid savedRouteId, string routeName) in CaptureSavedTimelineRoutes(workspace, generatedRoutes))
            {
                // A route is represented by its earliest-starting Focus that
                // reaches the timeline end; later routes sharing it are skipped.
                FocusGraphNode timelineEnd = graph.Nodes
                    .Where(node => route.IncludedFocusIds.Contains(node.Id) && node.End == graph.TimelineEnd)
                    .OrderBy(node => node.Start)
                    .ThenBy(node => node.Id)
                    .FirstOrDefault();
                // A route is skipped when none of its Focuses ends at the timeline end, or when an
                // earlier route already claimed that representative Focus.
                if (timelineEnd == default || !representativeFocusIds.Add(timelineEnd.Id)) continue;
                // Included Focus ids that the workspace does not know are ignored, and scenes
                // outside the ambient list are dropped.
                HashSet<Guid> routeSceneIds = route.IncludedFocusIds
                    .Where(focusById.ContainsKey)
                    .SelectMany(focusId => focusById[focusId].GetSceneData())
                    .Select(scene => scene.Id.Value)
                    .Where(resolvedSceneIds.Contains)
                    .ToHashSet();
                // Filtering the ambient list again restores its order, because the hash set keeps
                // none.
                Guid[] orderedSceneIds = ambientSceneIds.Where(routeSceneIds.Contains).ToArray();
                facts.Add(new ExploreRouteFact(savedRouteId, routeName, route, orderedSceneIds));
            }
            return facts;
        }

        private IReadOnlyDictionary<Guid, int> BuildRootSectionIndex()
        {
            var result = new Dictionary<Guid, int>();
            // Maps each scene to the index of its top-level folder. The index counts only
            // SceneFolder items, because OfType runs before Select, so other items at that level
            // do not advance it. A scene returned under two folders keeps the later index.
            foreach ((SceneFolder folder, int index) in _library.StoryScenePosition.Items.Items.OfType<SceneFolder>().Select((folder, index) => (folder, index)))
            {
                foreach (var scene in folder.GetAllOfType<SceneData>()) result[scene.Id.Value] = index;
            }
            return result;
        }

        /// <summary>
        /// Enumerates unique route pairs deterministically. The set size is therefore
        /// controlled by the route cap rather than the number of scenes.
        /// </summary>
        private static IEnumerable<(ExploreRouteFact First, ExploreRouteFact Second)> RoutePairs(IReadOnlyList<ExploreRouteFact> routes)
        {
            // Yields each unordered pair once, with the earlier route first. For example, 4 routes
            // give 6 pairs, and fewer than two routes give none.
            for (int firstIndex = 0; firstIndex < routes.Count; firstIndex++)
            {
                for (int secondIndex = firstIndex + 1; secondIndex < routes.Count; secondIndex++)
                {
                    yield return (routes[firstIndex], routes[secondIndex]);
                }
            }
        }
        /// <summary>
        /// Calculates how often each tag appears in beat tags or annotated text within
        /// the scenes selected by the supplied filter.
        /// </summary>
        public IReadOnlyList<TagFrequency> TagFrequencies(AnalysisFilter filter, TagType? type = null)
        {
            IReadOnlyList<SceneData> scenes = OrderedScenes(filter);
            AnalyticsDataset dataset = CaptureAnalyticsDataset();
            // When no type is given, type?.Id.Value passes null as the type restriction.
            return TagFrequencyCalculator.Calculate(dataset, scenes.Select(scene => scene.Id.Value).ToArray(), type?.Id.Value, null);
        }

        /// <summary>
        /// Builds one tag-by-scene record under the explicit Focus and scene list.
        /// </summary>
        public TagPresenceGrid BuildTagPresenceGrid(AnalysisFilter filter)
        {
            IReadOnlyList<SceneData> scenes = OrderedScenes(filter);

            AnalyticsDataset dataset = CaptureAnalyticsDataset();
            Guid[] sceneIds = scenes.Select(scene => scene.Id.Value).ToArray();

            // The filter's type restriction and its characters-only flag are forwarded together
            // with the ordered scene ids.
            return TagFrequencyCalculator.CalculatePresence(
                dataset,
                sceneIds,
                filter.RestrictToType?.Id.Value,
                filter.CharactersOnly,
                null);
        }

        /// <summary>
        /// Builds a note/disposition-by-scene presence grid for the selected Focus/scene/section context.
        /// </summary>
        public NotePresenceGrid BuildNotePresenceGrid(AnalysisFilter filter)
        {
            IReadOnlyList<SceneData> scenes = OrderedScenes(filter);
            // The scene ids are passed in the filter's order, so the grid columns follow that
            // order.
            return NotePresenceCalculator.Calculate(CaptureAnalyticsDataset(), scenes.Select(scene => scene.Id.Value).ToArray());
        }

        /// <summary>
        /// Calculates notes, disposition, and received delivery counts for the selected Focus/scene/section context.
        /// </summary>
        public IReadOnlyList<NoteFrequency> NoteFrequencies(AnalysisFilter filter)
        {
            IReadOnlyList<SceneData> scenes = OrderedScenes(filter);
            return NotePresenceCalculator.CalculateFrequency(CaptureAnalyticsDataset(), scenes.Select(scene => scene.Id.Value).ToArray());
        }

        /// <summary>
        /// Returns review findings for gaps in important tags across the scenes selected by the
        /// filter and the included Focuses. It returns an empty array when no tag is important,
        /// when no Focus set can be found, or when no scene remains.
        /// </summary>
        private IReadOnlyList<ReviewFinding> ImportantTagGaps(WorkspaceManager workspace, AnalysisFilter filter)
        {
            ArgumentNullException.ThrowIfNull(workspace);
            var importantTags = _library.Registry.Tags.Items.Where(tag => tag.IsImportant).Select(tag => tag.Id.Value).ToImmutableHashSet();
            if (importantTags.Count == 0) return Array.Empty<ReviewFinding>();

            // Uses the filter's explicit Focus set when it is non-empty. Otherwise it takes the
            // first route the enumerator yields over the Focus graph, and the result is null when
            // the graph yields none.
            HashSet<Guid>? includedFocusIds = filter.IncludedFocusIds is { Count: > 0 }
                ? filter.IncludedFocusIds.ToHashSet()
                : FocusTimelineRouteEnumerator.EnumerateStream(workspace.CaptureFocusGraph()).FirstOrDefault()
                    ?.IncludedFocusIds.ToHashSet();
            if (includedFocusIds == null) return Array.Empty<ReviewFinding>();

            MapTimelineFacts facts = MapTimelineFactsProjector.Project(workspace);
            var sceneFactsById = facts.Scenes.ToDictionary(scene => scene.SceneId);
            // Keeps the filter's order and drops scenes that are absent from the timeline facts or
            // owned by Focuses outside the included set.
            List<MapSceneFact> orderedScenes = OrderedScenes(filter)
                .Select(scene => scene.Id.Value)
                .Where(sceneFactsById.ContainsKey)
                .Select(sceneId => sceneFactsById[sceneId])
                .Where(scene => includedFocusIds.Contains(scene.OwnerFocusId))
                .ToList();

            // An unfiltered query that finds no ordered scenes falls back to every
            // scene owned by the included Focuses, ordered by timeline position.
            if (orderedScenes.Count == 0 && filter.Equals(AnalysisFilter.Unfiltered))
            {
                var focusStarts = facts.Focuses
                    .Where(focus => includedFocusIds.Contains(focus.FocusId))
                    .ToDictionary(focus => focus.FocusId, focus => focus.Start);
                // The sort key is the Focus start plus the scene's Start, so a scene with Start 3
                // in a Focus starting at 10 sorts at 13.
                orderedScenes = facts.Scenes
                    .Where(scene => focusStarts.ContainsKey(scene.OwnerFocusId))
                    .OrderBy(scene => focusStarts[scene.OwnerFocusId] + scene.Start)
                    .ToList();
            }

            if (orderedScenes.Count == 0) return Array.Empty<ReviewFinding>();

            // Positions shown on AffectedSceneRef are 1-based, while the appearance indices built
            // below are 0-based into the same list.
            ImmutableArray<AffectedSceneRef> scenes = orderedScenes
                .Select((scene, index) => new AffectedSceneRef(scene.SceneId, scene.Title, index + 1))
                .ToImmutableArray();
            ImmutableArray<Guid> orderedSceneIds = orderedScenes.Select(scene => scene.SceneId).ToImmutableArray();
            Dictionary<Guid, IReadOnlyList<int>> appearances = BuildAppearances(orderedScenes, importantTags);
            IReadOnlyDictionary<Guid, int> terminalPositions = FirstTerminalPositions(facts, orderedSceneIds, includedFocusIds);
            var dictionary = _library.TagsById();
            // The type and name lookups return null for tags that are missing from the library.
            return ImportantTagGapCalculator.Calculate(
                scenes,
                appearances,
                importantTags,
                terminalPositions,
                tagId => dictionary.TryGetValue(tagId, out BaseTag? tag) ? tag.Type.Id.Value : null,
                tagId => dictionary.TryGetValue(tagId, out BaseTag? tag) ? tag.Name : null);
        }

        /// <summary>
        /// Maps each important tag to the ascending 0-based positions of the scenes whose beats
        /// carry it. Distinct makes a scene count once even when several of its beats share a tag,
        /// and a tag that never appears gets no entry. Example: a tag on two beats of scene 0 and
        /// on one beat of scene 2 gives [0, 2].
        /// </summary>
        private static Dictionary<Guid, IReadOnlyList<int>> BuildAppearances(IReadOnlyList<MapSceneFact> orderedScenes, IReadOnlySet<Guid> importantTagIds)
        {
            var result = new Dictionary<Guid, List<int>>();
            for (int index = 0; index < orderedScenes.Count; index++)
            {
                foreach (Guid tagId in orderedScenes[index].Beats.SelectMany(beat => beat.TagIds).Distinct())
                {
                    if (!importantTagIds.Contains(tagId)) continue;
                    if (!result.TryGetValue(tagId, out var positions)) result[tagId] = positions = new List<int>();
                    positions.Add(index);
                }
            }
            // Each list is cast to IReadOnlyList, so the same list instance is kept.
            return result.ToDictionary(pair => pair.Key, pair => (IReadOnlyList<int>)pair.Value);
        }
    }
}
