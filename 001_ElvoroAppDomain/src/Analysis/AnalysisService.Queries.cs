/*
 * Exposes the public analyses and the two composite reports. Most queries capture the analytics
 * snapshot, compute the filter's ordered scene ids, and pass both to a single calculator. Thread
 * health, passage presence, review findings and explore cards are wrapped in the library's query
 * cache under keys that include the filter. Review findings chain several calculators and add
 * route checks when a workspace is given. Explore cards derive per-section, per-thread, per-route
 * and per-metric facts from the selected scenes and hand them to ExploreCardCatalog.
 */
using System.Collections.Immutable;
using Elvoro.AppDomain.Library.StoryPosition;
using Elvoro.AppDomain.Library.Tags;
using Elvoro.AppDomain.Library.Tags.Defaults;
using Elvoro.AppDomain.Map;
using Elvoro.AppDomain.Workspace;
using Elvoro.AppDomain.Workspace.Items.Scenes.Data;
using Elvoro.AppDomain.Workspace.Support.Enums;
using Elvoro.Core.Ids;
using Elvoro.VisualCore.Analytics;
using Elvoro.VisualCore.Analytics.Arcs;
using Elvoro.VisualCore.Analytics.Coverage;
using Elvoro.VisualCore.Analytics.Diagnostics;
using Elvoro.VisualCore.Analytics.Draft;
using Elvoro.VisualCore.Analytics.Explore;
using Elvoro.VisualCore.Analytics.Graph;
using Elvoro.VisualCore.Analytics.Metrics;
using Elvoro.VisualCore.Analytics.Review;
using Elvoro.VisualCore.Analytics.Threads;
using Elvoro.VisualCore.Analytics.Timelines;
using Elvoro.VisualCore.Graph;
using Elvoro.VisualCore.Map;

namespace Elvoro.AppDomain.Analysis;

/// <summary>
/// The two tag types a co-occurrence graph is limited to; the same type twice keeps edges within it.
/// </summary>
public sealed record CrossTypePair(TagType Primary, TagType Secondary);

/// <summary>
/// The public analyses: each takes the scenes an <see cref="AnalysisFilter"/> selects, in its axis
/// order, and hands the library snapshot to the matching analytics calculator.
/// </summary>
public sealed partial class AnalysisService
{
    /// <summary>
    /// The most timeline routes the explore cards compare, passed as the limit when the routes are
    /// captured.
    /// </summary>
    private const int MaxExploreRoutes = 8;

    /// <summary>
    /// The fortunes are worked out over the filter's scenes in axis order.
    /// </summary>
    public ImmutableArray<TagFortune> TagFortunes(AnalysisFilter filter) =>
        FortuneCalculator.Calculate(CaptureAnalyticsDataset(), OrderedSceneIds(filter));

    /// <summary>
    /// Relationship fortunes over the same ordered scene ids.
    /// </summary>
    public ImmutableArray<RelationshipSeries> RelationshipFortunes(AnalysisFilter filter) =>
        RelationshipCalculator.CalculateFortunes(CaptureAnalyticsDataset(), OrderedSceneIds(filter));

    /// <summary>The scenes where the thread tag holds a role, in the filter's order.</summary>
    public ImmutableArray<ThreadSceneAppearance> TagRevealCadence(TagId tagId, AnalysisFilter filter) =>
        ThreadTimelineCalculator.RevealCadence(CaptureAnalyticsDataset(), OrderedSceneIds(filter), tagId.Value, null);

    /// <summary>
    /// The tag co-occurrence graph and its distinct edge frequencies. A type pair limits the edges
    /// to those pairs and applies the edge cap; without one every edge is returned.
    /// </summary>
    public (IReadOnlyList<int> frequencySteps, IReadOnlyList<TagCoOccurrence> edges) TagCoOccurrenceGraph(
        AnalysisFilter filter,
        CrossTypePair? crossType,
        int maximumEdges,
        AnalyticsInputLayer? layer)
    {
        // One snapshot serves both the tally and the edge calculation, so both see the same data.
        AnalyticsDataset dataset = CaptureAnalyticsDataset();
        // The type pair ids are null when no pair is given. The filter's character-only flag and
        // type restriction narrow the tagged items before counting.
        TagCoOccurrenceCalculator.CoOccurrenceTally tally = TagCoOccurrenceCalculator.Tally(
            dataset,
            OrderedSceneIds(filter),
            layer,
            filter.CharactersOnly,
            filter.RestrictToType?.Id.Value,
            crossType?.Primary.Id.Value,
            crossType?.Secondary.Id.Value);
        // MinFrequency comes from the filter; the edge cap is 0 whenever crossType is null.
        ImmutableArray<TagCoOccurrence> edges = TagCoOccurrenceCalculator.Calculate(
            dataset,
            tally,
            filter.MinFrequency,
            crossType is null ? 0 : maximumEdges);
        // The steps come from the tally, not from the trimmed edge list.
        ImmutableArray<int> steps = TagCoOccurrenceCalculator.DistinctCounts(tally);
        return (steps, edges);
    }

    /// <summary>
    /// Signed relationships over the filtered scenes, optionally limited to one input layer.
    /// </summary>
    public ImmutableArray<SignedRelationship> RelationshipGraph(AnalysisFilter filter, AnalyticsInputLayer? layer) =>
        AnalyticsRelationshipSourceCalculator.Calculate(CaptureAnalyticsDataset(), OrderedSceneIds(filter), layer);

    /// <summary>
    /// One metric's values along the ordered scenes.
    /// </summary>
    public IReadOnlyList<MetricPoint> MetricSeries(AnalysisFilter filter, MetricKeyId metricKeyId) =>
        MetricSeriesCalculator.Calculate(CaptureAnalyticsDataset(), OrderedSceneIds(filter), metricKeyId.Value);

    /// <summary>The metric over the scenes that carry the tags: any of them, or all when <paramref name="requireAll"/>.</summary>
    public IReadOnlyList<MetricPoint> MetricSeriesForTags(
        AnalysisFilter filter,
        MetricKeyId metricKeyId,
        IEnumerable<TagId> tagIds,
        bool requireAll) =>
        MetricSeriesCalculator.Calculate(
            CaptureAnalyticsDataset(),
            OrderedSceneIds(filter),
            metricKeyId.Value,
            tagIds.Select(id => id.Value).ToHashSet(),
            requireAll);

    /// <summary>
    /// How much of the filtered scene set carries a value for the metric.
    /// </summary>
    public MetricCoverage MetricCoverage(AnalysisFilter filter, MetricKeyId metricKeyId) =>
        MetricSeriesCalculator.CalculateCoverage(CaptureAnalyticsDataset(), OrderedSceneIds(filter), metricKeyId.Value);

    /// <summary>
    /// Static: it only summarises a series it is given and does not touch the library.
    /// </summary>
    public static MetricStats? MetricSummary(IReadOnlyList<MetricPoint> series) =>
        MetricSeriesCalculator.Summarize(series);

    public ImmutableArray<MarkerDiagnostic> MarkerDiagnostics(AnalysisFilter filter, MetricKeyId metricKeyId)
    {
        // The same snapshot feeds the metric series and the marker diagnosis.
        AnalyticsDataset dataset = CaptureAnalyticsDataset();
        // The markers are checked against the metric series of the filtered scenes.
        return MarkerDiagnosticCalculator.Calculate(
            dataset,
            MetricSeriesCalculator.Calculate(dataset, OrderedSceneIds(filter), metricKeyId.Value));
    }

    /// <summary>The health of each thread tag across the workspace's routes; cached per filter and tags.</summary>
    public IReadOnlyList<ThreadHealthSummary> ThreadHealth(IReadOnlyList<TagId> threadTagIds, WorkspaceManager workspace, AnalysisFilter filter)
    {
        // Both the tag list and the workspace are required.
        ArgumentNullException.ThrowIfNull(threadTagIds);
        ArgumentNullException.ThrowIfNull(workspace);
        // The raw Guid list goes into the cache key and into the calculator.
        List<Guid> tagIds = threadTagIds.Select(id => id.Value).ToList();
        // The factory projects the workspace into map facts and streams the routes of its focus
        // graph.
        return _library.QueryCache.ThreadHealth(filter, tagIds, () => ThreadHealthCalculator.Calculate(
            CaptureAnalyticsDataset(),
            MapTimelineFactsProjector.Project(workspace),
            OrderedSceneIds(filter),
            FocusTimelineRouteEnumerator.EnumerateStream(workspace.CaptureFocusGraph()),
            tagIds));
    }

    /// <summary>
    /// The passages of one tag within the filtered scenes.
    /// </summary>
    public ImmutableArray<TagPassage> TagPassages(TagId tagId, AnalysisFilter filter) =>
        TagPassageCalculator.Calculate(CaptureAnalyticsDataset(), tagId.Value, OrderedSceneIds(filter), null);

    /// <summary>
    /// The presence index is cached per filter.
    /// </summary>
    public TagPassagePresenceIndex TagPassagePresence(AnalysisFilter filter) =>
        _library.QueryCache.TagPassagePresence(filter, () =>
            TagPassagePresenceCalculator.Calculate(CaptureAnalyticsDataset(), OrderedSceneIds(filter)));

    /// <summary>
    /// Word counts of the filtered scenes in axis order.
    /// </summary>
    public ImmutableArray<SceneWordCount> SceneWordCounts(AnalysisFilter filter) =>
        SceneWordCountCalculator.Calculate(CaptureAnalyticsDataset(), OrderedSceneIds(filter));

    /// <summary>Manuscript statistics of the selected scenes, with one folder row per story-position folder.</summary>
    public DraftManuscriptStatistics DraftManuscriptStatistics(AnalysisFilter filter)
    {
        // Depth 0 is the root, so it is skipped and every other folder is shifted up one level,
        // with a top-level folder getting row depth 0. Each row lists every scene under the
        // folder, whether or not the filter selected it.
        List<DraftFolderFacts> folders = SceneTreeTraversal.Traverse(_library.StoryScenePosition)
            .Where(visit => visit.IsFolder && visit.Depth > 0)
            .Select(visit => new DraftFolderFacts(
                visit.Depth - 1,
                visit.Folder.Name,
                visit.Folder.GetAllOfType<SceneData>().Select(scene => scene.Id.Value).ToImmutableArray()))
            .ToList();
        // The calculator receives the selected ids and all folder rows.
        return DraftManuscriptStatisticsCalculator.Calculate(CaptureAnalyticsDataset(), OrderedSceneIds(filter), folders);
    }

    /// <summary>
    /// The selected scenes told in discourse order against their order in story time (the filter's
    /// chronology positions).
    /// </summary>
    public DualAxisCrossingProjection DualAxisCrossing(AnalysisFilter filter)
    {
        // The with expression copies the filter and changes only the axis, so both lists share
        // every other selection.
        IReadOnlyList<Guid> told = OrderedSceneIds(filter with { Axis = SceneAxis.Discourse });
        // The chronology list drops scenes without a position, so it can be shorter than the told
        // list.
        IReadOnlyList<Guid> storyTime = OrderedSceneIds(filter with { Axis = SceneAxis.Chronology });
        // Both orderings go to the crossing calculator with the same snapshot.
        return DualAxisCrossingCalculator.Calculate(CaptureAnalyticsDataset(), told, storyTime);
    }

    /// <summary>
    /// Takes no filter; the chain follows the route over the workspace's map facts.
    /// </summary>
    public ImmutableArray<ConsequenceChainEntry> ConsequenceChain(WorkspaceManager workspace, FocusTimelineRoute route) =>
        ConsequenceChainCalculator.Build(MapTimelineFactsProjector.Project(workspace), route);

    /// <summary>
    /// World coverage over the filtered scenes.
    /// </summary>
    public WorldCoverageAnalysis WorldCoverageAnalysis(AnalysisFilter filter) =>
        WorldCoverageCalculator.Calculate(CaptureAnalyticsDataset(), OrderedSceneIds(filter), null);

    /// <summary>
    /// Review findings with no workspace: story warnings, setups without payoff, status mismatches
    /// and unused definitions, over the filter's scenes (every scene when none is given).
    /// </summary>
    public IReadOnlyList<ReviewFinding> ReviewFindings(AnalysisFilter? filter = null) =>
        ComputeReviewFindings(filter ?? AnalysisFilter.Unfiltered, null);

    /// <summary>Review findings for the filter, with the route checks the workspace allows; cached per filter and workspace.</summary>
    public IReadOnlyList<ReviewFinding> ReviewFindings(AnalysisFilter filter, WorkspaceManager workspace)
    {
        // Unlike the parameterless overload, this one requires both a filter and a workspace.
        ArgumentNullException.ThrowIfNull(filter);
        ArgumentNullException.ThrowIfNull(workspace);
        // Cached under both the filter and the workspace.
        return _library.QueryCache.ReviewFindings(filter, workspace, () => ComputeReviewFindings(filter, workspace));
    }

    /// <summary>The explore cards for the filter; cached per filter, workspace and layer names.</summary>
    public IReadOnlyList<ExploreCard> ExploreCards(AnalysisFilter filter, WorkspaceManager workspace, IReadOnlyList<string> axisLayerNames)
    {
        ArgumentNullException.ThrowIfNull(filter);
        ArgumentNullException.ThrowIfNull(workspace);
        ArgumentNullException.ThrowIfNull(axisLayerNames);
        // The layer names form part of the cache key only; the computation does not read them.
        return _library.QueryCache.ExploreCards(filter, workspace, axisLayerNames, () => ComputeExploreCards(filter, workspace));
    }

    /// <summary>
    /// Findings are appended in a fixed order: story warnings, setups without payoff, status
    /// mismatches, unused definitions, and then route checks when a workspace is given.
    /// </summary>
    private IReadOnlyList<ReviewFinding> ComputeReviewFindings(AnalysisFilter filter, WorkspaceManager? workspace)
    {
        AnalyticsDataset dataset = CaptureAnalyticsDataset();
        IReadOnlyList<SceneData> scenes = OrderedScenes(filter);
        List<Guid> sceneIds = scenes.Select(scene => scene.Id.Value).ToList();
        // Tags flagged important are passed to the story warning check.
        HashSet<Guid> importantTagIds = _library.Registry.Tags.Items
            .Where(tag => tag.IsImportant)
            .Select(tag => tag.Id.Value)
            .ToHashSet();

        var findings = new List<ReviewFinding>();
        findings.AddRange(StoryWarningCalculator.Calculate(dataset, sceneIds, null, importantTagIds));
        findings.AddRange(ChekhovWarningCalculator.CalculateReviewFindings(dataset, sceneIds, null));
        // Each scene reports its status label, whether its status is at least Draft, and the word
        // count of its manuscript text. A scene missing from the snapshot counts 0 words.
        findings.AddRange(DraftStatusMismatchCalculator.Calculate(scenes
            .Select(scene => new DraftStatusMismatchSceneInput(
                scene.Id.Value,
                scene.Title,
                SceneStatusDisplay.For(scene.Status),
                scene.Status >= SceneStatus.Draft,
                dataset.SceneById.TryGetValue(scene.Id.Value, out AnalyticsSceneFacts? facts)
                    ? Elvoro.VisualCore.Text.WordCounter.Count(facts.ManuscriptText)
                    : 0))
            .ToList()));

        // The coverage's unshown entities are the input for the unused-definition findings.
        WorldCoverageAnalysis coverage = WorldCoverageCalculator.Calculate(dataset, sceneIds, null);
        findings.AddRange(UnusedDefinitionCalculator.Calculate(
            dataset,
            coverage.UnshownEntities,
            _library.Registry.Types.Items.Select(type => new ReviewTagTypeFacts(type.Id.Value, type.Name)).ToList()));

        // Checks that need routes or map facts run only with a workspace.
        if (workspace is not null)
        {
            findings.AddRange(ImportantTagGaps(workspace, filter));
            MapTimelineFacts facts = MapTimelineFactsProjector.Project(workspace);
            // Routes are capped at DefaultMaxRoutes, and the same cap is passed to both resolution
            // checks.
            List<FocusTimelineRoute> routes = FocusTimelineRouteEnumerator
                .EnumerateStream(workspace.CaptureFocusGraph())
                .Take(ThreadHealthCalculator.DefaultMaxRoutes)
                .ToList();
            Dictionary<Guid, BaseTag> tagsById = _library.TagsById();
            // An unknown tag id resolves to an empty name rather than failing.
            string ResolveName(Guid tagId) => tagsById.TryGetValue(tagId, out BaseTag? tag) ? tag.Name : string.Empty;
            findings.AddRange(ThreadRouteResolutionCalculator.CalculateUnevenResolution(
                dataset, facts, sceneIds, routes, ThreadHealthCalculator.DefaultMaxRoutes, ResolveName));
            findings.AddRange(ThreadRouteResolutionCalculator.CalculateExclusiveBranch(
                dataset, facts, sceneIds, routes, ThreadHealthCalculator.DefaultMaxRoutes, ResolveName));
        }

        return findings;
    }

    /// <summary>
    /// Builds every explore input from the filtered scenes and the workspace, then lets the catalog
    /// turn them into cards.
    /// </summary>
    private IReadOnlyList<ExploreCard> ComputeExploreCards(AnalysisFilter filter, WorkspaceManager workspace)
    {
        AnalyticsDataset dataset = CaptureAnalyticsDataset();
        IReadOnlyList<SceneData> scenes = OrderedScenes(filter);
        List<Guid> sceneIds = scenes.Select(scene => scene.Id.Value).ToList();
        IReadOnlyDictionary<Guid, int> sectionBySceneId = BuildRootSectionIndex();
        // Sections are the top-level folders of the story tree in tree order; a section's index is
        // its place in this list.
        List<SceneFolder> sections = _library.StoryScenePosition.Items.Items.OfType<SceneFolder>().ToList();
        Guid characterTypeId = DefaultTagTypes.Character.Id.Value;
        Guid locationTypeId = DefaultTagTypes.Location.Id.Value;
        Guid threadTypeId = DefaultTagTypes.Thread.Id.Value;

        List<ExploreSectionFact> sectionFacts = sections
            .Select((folder, index) =>
            {
                // The distinct tags of the selected scenes inside this section, counted once
                // however many scenes carry them.
                List<BaseTag> tags = folder.GetAllOfType<SceneData>()
                    .Where(scene => sceneIds.Contains(scene.Id.Value))
                    .SelectMany(scene => scene.GetAllTags())
                    .DistinctBy(tag => tag.Id)
                    .ToList();
                int characters = tags.Count(tag => tag.Type.Id.Value == characterTypeId);
                // The pair count is n(n-1)/2 over the section's characters; for example, 4
                // characters give 6 possible pairs.
                return new ExploreSectionFact(
                    folder.Id.Value,
                    folder.Name,
                    characters,
                    tags.Count(tag => tag.Type.Id.Value == locationTypeId),
                    characters * (characters - 1) / 2,
                    index);
            })
            .ToList();

        // For each thread tag, the sections of the selected scenes that carry it. A scene with no
        // section index becomes -1 and is dropped, and a thread found in no section is left out.
        List<ExploreThreadFact> threadFacts = _library.Registry.Tags.Items
            .Where(tag => tag.Type.Id.Value == threadTypeId)
            .Select(tag =>
            {
                List<int> sectionIndexes = scenes
                    .Where(scene => scene.GetAllTags().Any(sceneTag => sceneTag.Id == tag.Id))
                    .Select(scene => sectionBySceneId.TryGetValue(scene.Id.Value, out int section) ? section : -1)
                    .Where(section => section >= 0)
                    .ToList();
                return (tag, sectionIndexes);
            })
            .Where(item => item.sectionIndexes.Count > 0)
            .Select(item => new ExploreThreadFact(
                item.tag.Id.Value,
                item.tag.Name,
                item.sectionIndexes.Min(),
                item.sectionIndexes.Max(),
                item.sectionIndexes.Max() - item.sectionIndexes.Min() + 1))
            .ToList();

        List<ExploreDraftShapeFact> draftShapes = sections
            .Select(folder =>
            {
                // Only scenes the filter selected count toward the section's shape.
                List<SceneData> inSection = folder.GetAllOfType<SceneData>().Where(scene => sceneIds.Contains(scene.Id.Value)).ToList();
                // Each section records its scene count, total draft words and the number of scenes
                // with prose.
                return new ExploreDraftShapeFact(
                    folder.Id.Value,
                    folder.Name,
                    inSection.Count,
                    inSection.Sum(scene => Elvoro.VisualCore.Text.WordCounter.Count(scene.Draft.Text)),
                    inSection.Count(scene => scene.Draft.HasProse));
            })
            .ToList();

        // At most MaxExploreRoutes routes, each with its scenes among the selected ones.
        IReadOnlyList<ExploreRouteFact> routes = CaptureExploreRoutes(workspace, sceneIds, MaxExploreRoutes);
        // Each route pair is compared by its ending facts, and only pairs with at least one
        // difference are kept.
        List<ExploreEndingDifferenceFact> endings = RoutePairs(routes)
            .Select(pair => new ExploreEndingDifferenceFact(
                pair.First.SavedRouteId,
                pair.Second.SavedRouteId,
                pair.Second.RouteName,
                EndingDifferenceCalculator.Compare(EndingFacts(dataset, workspace, pair.First), EndingFacts(dataset, workspace, pair.Second)),
                pair.First.RouteName))
            .Where(fact => fact.Differences.Total > 0)
            .ToList();

        // The inputs also record whether any selected scene carries a character tag, and the total
        // word count of the selected drafts.
        var inputs = new ExploreCardInputs(
            sectionFacts,
            threadFacts,
            characterTypeId,
            scenes.Any(scene => scene.GetAllTags().Any(tag => tag.Type.Id.Value == characterTypeId)),
            endings,
            draftShapes,
            CaptureExploreMetricTurns(dataset, sceneIds),
            CaptureExploreFortuneTurns(dataset, sceneIds),
            CaptureExploreRelationshipReversals(dataset, sceneIds),
            locationTypeId,
            scenes.Sum(scene => Elvoro.VisualCore.Text.WordCounter.Count(scene.Draft.Text)),
            ExploreLibrarySummaryCalculator.Calculate(dataset, sceneIds));
        // The catalog decides which cards the inputs produce.
        return ExploreCardCatalog.Build(inputs);
    }

    /// <summary>How a route ends: the consequences met along it and the fortunes and relationships at its end.</summary>
    private static ExploreEndingFacts EndingFacts(AnalyticsDataset dataset, WorkspaceManager workspace, ExploreRouteFact route)
    {
        // Scene and focus sets are built for quick membership checks.
        HashSet<Guid> routeScenes = route.SceneIds.ToHashSet();
        HashSet<Guid> routeFocuses = route.Route.IncludedFocusIds.ToHashSet();
        // The workspace is projected on every call, so each route in each compared pair projects
        // it again.
        MapTimelineFacts facts = MapTimelineFactsProjector.Project(workspace);
        // Outcomes come from consequences on the route's scenes and on connectors whose two ends
        // both lie within the route's focuses.
        List<ExploreOutcomeIdentity> outcomes = facts.Scenes
            .Where(scene => routeScenes.Contains(scene.SceneId))
            .SelectMany(scene => scene.Consequences)
            .Concat(facts.Connectors
                .Where(connector => routeFocuses.Contains(connector.FromFocusId) && routeFocuses.Contains(connector.ToFocusId))
                .SelectMany(connector => connector.Consequences))
            .Select(consequence => new ExploreOutcomeIdentity(consequence.OutcomeId, consequence.SubjectTagIds))
            .ToList();
        // Each fortune and relationship total is the sum of its shift weights along the route's
        // scenes.
        return new ExploreEndingFacts(
            route.SavedRouteId,
            outcomes,
            FortuneCalculator.Calculate(dataset, route.SceneIds)
                .Select(fortune => new ExploreCharacterFortuneTotal(fortune.Tag.TagId, fortune.Log.Sum(shift => shift.Weight)))
                .ToList(),
            RelationshipCalculator.CalculateFortunes(dataset, route.SceneIds)
                .Select(series => new ExploreRelationshipTotal(series.From.TagId, series.To.TagId, series.Beats.Sum(shift => shift.Weight)))
                .ToList());
    }
}
