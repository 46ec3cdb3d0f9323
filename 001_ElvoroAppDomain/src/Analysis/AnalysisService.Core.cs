/*
 * Builds the ordered scene lists and the analytics snapshot that every analysis reads.
 * OrderedScenes walks the library's story-position tree and, when the filter allows, the
 * off-screen tree; it filters and de-duplicates the scenes, then orders them by the filter's axis,
 * all inside the library query cache. CaptureAnalyticsDataset flattens every scene, tag, marker,
 * metric, world link and background note into immutable facts, whatever the filter. Calculators
 * receive that snapshot together with the ordered scene ids, and the ids alone decide what each
 * calculator looks at. Two workspace helpers pair generated routes with saved timelines and find
 * where tags reach a terminal outcome.
 */
using System.Collections.Immutable;
using Elvoro.AppDomain.Library;
using Elvoro.AppDomain.Library.Graph;
using Elvoro.AppDomain.Library.StoryPosition;
using Elvoro.AppDomain.Library.Tags;
using Elvoro.AppDomain.Library.Tags.Defaults;
using Elvoro.AppDomain.Project;
using Elvoro.AppDomain.Text.Annotations;
using Elvoro.AppDomain.Workspace;
using Elvoro.AppDomain.Workspace.Items.Scenes.Data;
using Elvoro.AppDomain.Workspace.Timelines;
using Elvoro.Core.Ids;
using Elvoro.VisualCore.Analytics;
using Elvoro.VisualCore.Graph;
using Elvoro.VisualCore.Map;

namespace Elvoro.AppDomain.Analysis;

/// <summary>
/// A timeline route the explore cards compare: the saved timeline it matches (or none), its name, the
/// route, and its scenes in ambient order.
/// </summary>
internal sealed record ExploreRouteFact(Guid SavedRouteId, string RouteName, FocusTimelineRoute Route, IReadOnlyList<Guid> SceneIds);

public sealed partial class AnalysisService
{
    /// <summary>
    /// Every query reads the story through this manager, and its QueryCache holds the cached
    /// results.
    /// </summary>
    private readonly LibraryManager _library;
    /// <summary>
    /// Handed to StoryLinkGraphService when the world links are built; it may be null.
    /// </summary>
    private readonly RecycleBin? _recycleBin;

    /// <param name="library">The story context the analyses read.</param>
    /// <param name="recycleBin">When given, links to recycled definitions still resolve.</param>
    public AnalysisService(LibraryManager library, RecycleBin? recycleBin = null)
    {
        // The library is required; the recycle bin stays optional.
        _library = library ?? throw new ArgumentNullException(nameof(library));
        _recycleBin = recycleBin;
    }

    /// <summary>
    /// The scenes the filter selects, in the filter's axis order. On the discourse axis that is the
    /// story's reading order (off-screen scenes follow when the filter keeps them); on the chronology
    /// axis it is the scenes' chronology positions, and scenes without a position are left out.
    /// </summary>
    public IReadOnlyList<SceneData> OrderedScenes(AnalysisFilter filter)
    {
        ArgumentNullException.ThrowIfNull(filter);
        // The work runs through the query cache with the filter passed in. AnalysisFilter compares
        // its sets by content, so two separately built filters that select the same scenes are
        // equal.
        return _library.QueryCache.OrderedScenesForFilter(filter, () => ComputeOrderedScenes(filter));
    }

    /// <summary>
    /// Unwraps the SceneId values to raw Guids, the form the analytics calculators take.
    /// </summary>
    public IReadOnlyList<Guid> OrderedSceneIds(AnalysisFilter filter) =>
        OrderedScenes(filter).Select(scene => scene.Id.Value).ToList();

    /// <summary>
    /// One read-only snapshot of the library for the analytics calculators; it is cached until the
    /// next mutation.
    /// </summary>
    public AnalyticsDataset CaptureAnalyticsDataset() =>
        _library.QueryCache.AnalyticsDataset(BuildAnalyticsDataset);

    private IReadOnlyList<SceneData> ComputeOrderedScenes(AnalysisFilter filter)
    {
        // A non-empty FolderIds limits the traversal to those story-position folders. An empty set
        // is passed as null, so it behaves like no folder restriction.
        IEnumerable<SceneData> scenes = SceneTreeTraversal.Scenes(_library.StoryScenePosition, filter.FolderIds is { Count: > 0 } ? filter.FolderIds : null);
        // Off-screen scenes are appended only when the filter keeps them and names no folders,
        // because folder ids refer to story-position folders. For example, OnScreenOnly false and
        // FolderIds null gives the story scenes followed by the off-screen scenes.
        if (!filter.OnScreenOnly && filter.FolderIds is not { Count: > 0 })
            scenes = scenes.Concat(SceneTreeTraversal.Scenes(_library.OffScreenScenePosition));

        // DistinctBy keeps the first occurrence, so a scene reached from both trees keeps its
        // story-order place. A null RequiredSceneDataIds lets every scene through.
        List<SceneData> selected = scenes
            .Where(scene => !filter.OnScreenOnly || scene.OnScreen)
            .Where(scene => filter.RequiredSceneDataIds is null || filter.RequiredSceneDataIds.Contains(scene.Id))
            .DistinctBy(scene => scene.Id)
            .ToList();

        // On the discourse axis the traversal order is the result.
        if (filter.Axis != SceneAxis.Chronology)
            return selected;

        // A missing position map becomes empty, so a chronology filter without positions yields no
        // scenes.
        IReadOnlyDictionary<SceneId, int> positions = filter.ChronologyPositions ?? new Dictionary<SceneId, int>();
        // OrderBy is stable, so scenes sharing a position keep their reading order.
        return selected
            .Where(scene => positions.ContainsKey(scene.Id))
            .OrderBy(scene => positions[scene.Id])
            .ToList();
    }

    /// <summary>
    /// Gathers every scene from both trees regardless of any filter; calculators narrow the set
    /// later through the scene ids they receive.
    /// </summary>
    private AnalyticsDataset BuildAnalyticsDataset()
    {
        List<SceneData> scenes = SceneTreeTraversal.Scenes(_library.StoryScenePosition)
            .Concat(SceneTreeTraversal.Scenes(_library.OffScreenScenePosition))
            .DistinctBy(scene => scene.Id)
            .ToList();
        // The tag list is built once because both the tag facts and the tag profiles below read
        // it.
        List<BaseTag> tags = _library.Registry.Tags.Items.ToList();

        // POV is null when the scene has TagId.None. Note ids merge attached notes with notes
        // linked from draft annotations, and each id appears once.
        ImmutableArray<AnalyticsSceneFacts> sceneFacts = scenes
            .Select(scene => new AnalyticsSceneFacts(
                scene.Id.Value,
                scene.Title,
                scene.OnScreen,
                scene.Metrics.Items.Select(value => new AnalyticsMetricValue(value.MetricKeyId.Value, value.Value)).ToImmutableArray(),
                scene.Draft.Text,
                scene.IsDraftSourced,
                scene.PovCharacterId == TagId.None ? null : scene.PovCharacterId.Value,
                scene.AttachedNoteIds.Select(id => id.Value)
                    .Concat(scene.Draft.Annotations.Items.Where(annotation => annotation.NoteId is not null).Select(annotation => annotation.NoteId!.Value.Value))
                    .Distinct()
                    .ToImmutableArray(),
                scene.Summary))
            .ToImmutableArray();

        // The final flag is true when at least one trait has non-blank display text.
        ImmutableArray<AnalyticsTagFacts> tagFacts = tags
            .Select(tag => new AnalyticsTagFacts(
                tag.Id.Value,
                tag.Name,
                tag.Type.Id.Value,
                tag.Type.Name,
                tag.Color.BodyColor,
                tag.TraitFolder.GetAllTraits().Any(trait => !string.IsNullOrWhiteSpace(trait.DisplayText))))
            .ToImmutableArray();

        // The icon asset id is null when a marker has no asset.
        ImmutableArray<AnalyticsMarkerFacts> markerFacts = _library.MarkerRegistry.Keys.Items
            .Select(marker => new AnalyticsMarkerFacts(
                marker.Id.Value,
                marker.Name,
                marker.ColorHex,
                marker.IconGlyph,
                marker.IconWeight,
                marker.IconColorHex,
                marker.IconAsset?.Id.Value))
            .ToImmutableArray();

        ImmutableArray<AnalyticsMetricFacts> metricFacts = _library.MetricRegistry.Keys.Items
            .Select(key => new AnalyticsMetricFacts(key.Id.Value, key.Name, key.ColorHex, key.ExpectedComplete))
            .ToImmutableArray();

        // A tag profile marks a character by comparing its type with the default Character type.
        // Moments come from Moments, marker rows are one per scene and marker pair, and the id
        // list holds only metrics flagged ExpectedComplete. The three trailing collections are
        // passed empty.
        var analytics = new AnalyticsFacts(
            tags.Select(tag => new AnalyticsTagProfile(
                    tag.Id.Value,
                    tag.Type.Id == DefaultTagTypes.Character.Id,
                    tag.StoryStartValue,
                    tag.RelationshipStarts.Select(seed => new AnalyticsRelationshipSeed(seed.TargetTagId, seed.StartScore)).ToImmutableArray()))
                .ToImmutableArray(),
            scenes.SelectMany(Moments).ToImmutableArray(),
            scenes.SelectMany(scene => scene.MarkerIds.Select(markerId => new AnalyticsSceneMarker(scene.Id.Value, markerId.Value))).ToImmutableArray(),
            _library.MetricRegistry.Keys.Items.Where(key => key.ExpectedComplete).Select(key => key.Id.Value).ToImmutableArray(),
            ImmutableArray<Guid>.Empty,
            ImmutableArray<string>.Empty,
            ImmutableArray<string>.Empty);

        // Edges come from the story link graph built with the recycle bin, so links to recycled
        // definitions can still be listed.
        ImmutableArray<AnalyticsWorldLinkFacts> worldLinks = new StoryLinkGraphService(_library, _recycleBin).AllEdges()
            .Select(link => new AnalyticsWorldLinkFacts(link.Source.Id.Value, link.Target.Id.Value, link.TraitKeyId, link.Label))
            .ToImmutableArray();

        // Only annotations that carry a tag id become note mentions, each keeping its start and
        // length.
        ImmutableArray<AnalyticsNoteFacts> notes = _library.AllBackgroundNotes()
            .Select(note => new AnalyticsNoteFacts(
                note.Id.Value,
                note.Title,
                note.Draft.Text,
                note.Draft.Annotations.Items
                    .Where(annotation => annotation.TagId is not null)
                    .Select(annotation => new AnalyticsNoteMention(annotation.Id.Value, annotation.TagId!.Value.Value, annotation.Start, annotation.Length))
                    .ToImmutableArray()))
            .ToImmutableArray();

        return new AnalyticsDataset(sceneFacts, tagFacts, markerFacts, analytics, worldLinks, metricFacts, notes);
    }

    /// <summary>
    /// A scene's moments: one per beat on the plan layer (its tags, shifts, roles and relationship
    /// shifts), then one for the draft holding its tag annotations.
    /// </summary>
    private static IEnumerable<AnalyticsMoment> Moments(SceneData scene)
    {
        // The ordinal is the beat's index, so plan moments keep beat order.
        for (int ordinal = 0; ordinal < scene.Beats.Items.Count; ordinal++)
        {
            BeatData beat = scene.Beats.Items[ordinal];
            // Untitled beats are numbered from one. For example, a blank third beat (ordinal 2) is
            // labelled "Event 3".
            string label = string.IsNullOrWhiteSpace(beat.Title) ? $"Event {ordinal + 1}" : beat.Title;
            // Plan presences carry a start and length of 0. Every shift becomes a signed value,
            // only shifts with a role add a role, and only shifts with a target add a relation.
            yield return new AnalyticsMoment(
                scene.Id.Value,
                AnalyticsInputLayer.Plan,
                ordinal,
                label,
                $"{scene.Title} / {label}",
                beat.Tags.Items
                    .Select(tag => new AnalyticsPresence(AnalyticsSourceKind.PlanBeat, beat.Id.Value, tag.Id.Value, 0, 0))
                    .ToImmutableArray(),
                beat.Shifts.Items
                    .Select(shift => new AnalyticsSignedValue(shift.Id.Value, shift.TagId.Value, shift.TargetTagId?.Value, shift.Valence, shift.Magnitude))
                    .ToImmutableArray(),
                beat.Shifts.Items
                    .Where(shift => shift.Role is not null)
                    .Select(shift => new AnalyticsRole(AnalyticsSourceKind.PlanShift, shift.Id.Value, shift.TagId.Value, ToAnalyticsRole(shift.Role!.Value)))
                    .ToImmutableArray(),
                beat.Shifts.Items
                    .Where(shift => shift.TargetTagId is not null)
                    .Select(shift => new AnalyticsRelation(AnalyticsSourceKind.PlanShift, shift.Id.Value, shift.TagId.Value, shift.TargetTagId!.Value.Value))
                    .ToImmutableArray());
        }

        // Only annotations that name a tag count toward the draft moment.
        List<TextAnnotation> annotations = scene.Draft.Annotations.Items.Where(annotation => annotation.TagId is not null).ToList();
        // A scene without tagged annotations yields plan moments only.
        if (annotations.Count == 0)
            yield break;

        // There is one draft moment per scene, at ordinal 0, with no signed values. Its presences
        // keep the annotation spans and comments.
        yield return new AnalyticsMoment(
            scene.Id.Value,
            AnalyticsInputLayer.Draft,
            0,
            "Draft",
            $"{scene.Title} / Draft",
            annotations
                .Select(annotation => new AnalyticsPresence(AnalyticsSourceKind.DraftAnnotation, annotation.Id.Value, annotation.TagId!.Value.Value, annotation.Start, annotation.Length, annotation.Comment))
                .ToImmutableArray(),
            ImmutableArray<AnalyticsSignedValue>.Empty,
            annotations
                .Where(annotation => annotation.Role is not null)
                .Select(annotation => new AnalyticsRole(AnalyticsSourceKind.DraftAnnotation, annotation.Id.Value, annotation.TagId!.Value.Value, ToAnalyticsRole(annotation.Role!.Value)))
                .ToImmutableArray(),
            annotations
                .Where(annotation => annotation.TargetTagId is not null)
                .Select(annotation => new AnalyticsRelation(AnalyticsSourceKind.DraftAnnotation, annotation.Id.Value, annotation.TagId!.Value.Value, annotation.TargetTagId!.Value.Value))
                .ToImmutableArray());
    }

    /// <summary>
    /// Maps one-to-one; a value outside the four roles throws.
    /// </summary>
    private static AnalyticsThreadRole ToAnalyticsRole(ThreadRole role) => role switch
    {
        ThreadRole.Plant => AnalyticsThreadRole.Plant,
        ThreadRole.Reveal => AnalyticsThreadRole.Reveal,
        ThreadRole.Misdirect => AnalyticsThreadRole.Misdirect,
        ThreadRole.Payoff => AnalyticsThreadRole.Payoff,
        _ => throw new ArgumentOutOfRangeException(nameof(role), role, null),
    };

    /// <summary>
    /// The generated routes paired with the saved timeline each matches by its focus set; a route no
    /// timeline matches gets an empty id and a numbered name.
    /// </summary>
    private static IEnumerable<(FocusTimelineRoute Route, Guid SavedRouteId, string RouteName)> CaptureSavedTimelineRoutes(
        WorkspaceManager workspace,
        IReadOnlyList<FocusTimelineRoute> generatedRoutes)
    {
        // Without a timeline manager no saved view exists, so every route gets a numbered name.
        IReadOnlyList<TimelineView> views = workspace.TimelineManager?.Enumerate(workspace) ?? [];
        for (int index = 0; index < generatedRoutes.Count; index++)
        {
            FocusTimelineRoute route = generatedRoutes[index];
            // A saved view matches when it has as many focuses as the route and each of them is in
            // the route's set, so the order of focuses does not matter. The first matching view
            // wins.
            HashSet<Guid> focusIds = route.IncludedFocusIds.ToHashSet();
            TimelineView? saved = views.FirstOrDefault(view =>
                view.IncludedFocusIds.Count == focusIds.Count
                && view.IncludedFocusIds.All(id => focusIds.Contains(id.Value)));
            // An unmatched route is named by its 1-based index, so index 2 becomes "Route 3".
            yield return saved is null
                ? (route, Guid.Empty, $"Route {index + 1}")
                : (route, saved.Id.Value, saved.Title);
        }
    }

    /// <summary>
    /// For each tag, the first position in <paramref name="orderedSceneIds"/> where a scene of an
    /// included focus gives it a terminal outcome; after that point the tag's absence is no gap.
    /// </summary>
    private IReadOnlyDictionary<Guid, int> FirstTerminalPositions(
        MapTimelineFacts facts,
        ImmutableArray<Guid> orderedSceneIds,
        IReadOnlySet<Guid> includedFocusIds)
    {
        // Only outcomes flagged terminal count.
        HashSet<Guid> terminalOutcomeIds = _library.OutcomeRegistry.Keys.Items
            .Where(outcome => outcome.IsTerminal)
            .Select(outcome => outcome.Id.Value)
            .ToHashSet();
        var result = new Dictionary<Guid, int>();
        // Without terminal outcomes no tag can end, so the map stays empty.
        if (terminalOutcomeIds.Count == 0)
            return result;

        // Only scenes owned by an included focus are indexed. The lookup returns an empty sequence
        // for an id it lacks, so scenes outside those focuses are skipped.
        ILookup<Guid, MapSceneFact> scenesById = facts.Scenes
            .Where(scene => includedFocusIds.Contains(scene.OwnerFocusId))
            .ToLookup(scene => scene.SceneId);
        // Positions are walked in order and TryAdd keeps the first hit. For example, a tag ended
        // at positions 4 and 7 maps to 4.
        for (int position = 0; position < orderedSceneIds.Length; position++)
        {
            foreach (MapSceneFact scene in scenesById[orderedSceneIds[position]])
            {
                foreach (MapConsequenceFact consequence in scene.Consequences.Where(item => terminalOutcomeIds.Contains(item.OutcomeId)))
                {
                    foreach (Guid tagId in consequence.SubjectTagIds)
                        result.TryAdd(tagId, position);
                }
            }
        }

        return result;
    }
}
