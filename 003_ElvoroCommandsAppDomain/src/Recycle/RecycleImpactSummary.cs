/*
 * Builds user-facing summaries of what removing library values would disturb, as named counts per
 * kind of dependent. Each `For…` method returns the shared empty summary when given no ids,
 * otherwise asks the relevant reference counters for totals and wraps them as categories in a
 * fixed order. The summary constructor drops categories whose count is not positive, so callers
 * can pass every kind unconditionally. `MergeWith` folds summaries from several resource kinds
 * into one, and `Describe` renders the result as a single line.
 */
using Elvoro.AppDomain.Project;
using Elvoro.AppDomain.Project.Undo;
using Elvoro.AppDomain.Library;
using Elvoro.AppDomain.Library.Graph;
using Elvoro.AppDomain.Map;
using Elvoro.AppDomain.Workspace;
using Elvoro.Commands.AppDomain.Library.Background;
using Elvoro.Commands.AppDomain.Library.Tags;
using Elvoro.Commands.AppDomain.Metrics;
using Elvoro.Commands.AppDomain.Outcomes;
using Elvoro.Commands.AppDomain.Shared;
using Elvoro.Commands.AppDomain.Beats;
using Elvoro.Core.Ids;
using Elvoro.AppDomain.Metrics;

namespace Elvoro.Commands.AppDomain.Recycle;

/// <summary>One countable connection a library value carries, named so the user
/// can see what removing it would disturb. Counts exclude anything already in the recycle bin.</summary>
public readonly record struct RecycleImpactCategory(int Count, string Singular, string Plural)
{
    /// <summary>
    /// A count of 1 uses the singular, and any other count uses the plural, so 1 gives "1 mention"
    /// while 0 or 3 gives "0 mentions" or "3 mentions".
    /// </summary>
    public string Describe() => $"{Count} {(Count == 1 ? Singular : Plural)}";
}

/// <summary>The dependents of one or more library values, grouped by kind—what a recycle (or the
/// bin's permanent Erase) would disturb. Non-zero categories only, in a fixed order.</summary>
public sealed class RecycleImpactSummary
{
    public RecycleImpactSummary(IEnumerable<RecycleImpactCategory> categories)
    {
        // Counts of zero or below are filtered here. Because every construction path, including
        // `MergeWith`, goes through this constructor, `Categories` never holds an empty kind.
        Categories = categories.Where(category => category.Count > 0).ToList();
    }

    /// <summary>
    /// This is one shared instance with no categories, so `HasImpact` is false and `Describe`
    /// yields an empty string.
    /// </summary>
    public static RecycleImpactSummary Empty { get; } = new(Array.Empty<RecycleImpactCategory>());

    public IReadOnlyList<RecycleImpactCategory> Categories { get; }

    public bool HasImpact => Categories.Count > 0;

    /// <summary>Folds another summary in, merging same-kind counts. The caller's order is kept (a
    /// Library summary reads scenes, tags, then notes; sorting by count would shuffle that).</summary>
    public RecycleImpactSummary MergeWith(RecycleImpactSummary other)
    {
        // Starts from a copy of this summary's categories, so neither input summary is changed.
        var merged = new List<RecycleImpactCategory>(Categories);
        foreach (var category in other.Categories)
        {
            // Kinds are matched by their singular label only. Two categories with the same
            // `Singular` are treated as the same kind even if their plurals differ.
            int index = merged.FindIndex(existing => existing.Singular == category.Singular);
            if (index < 0)
            {
                merged.Add(category);
                continue;
            }

            // For example, this summary holds mentions 2, and `other` holds mentions 1 and trait
            // links 3. The merge gives mentions 3 in its original slot, then trait links 3
            // appended after it.
            merged[index] = category with { Count = merged[index].Count + category.Count };
        }

        return new RecycleImpactSummary(merged);
    }

    /// <summary>Joined with a middle dot; reads as a natural list.</summary>
    public string Describe() => string.Join(" · ", Categories.Select(category => category.Describe()));
}

/// <summary>Shared counting for every resource kind. Counts consult the recycle bin so a value
/// already heading there isn't counted as live work removed.</summary>
public static class RecycleImpactSummaryService
{
    public static RecycleImpactSummary ForTags(
        IEnumerable<WorkspaceManager>                                workspaces,
        LibraryManager?                                              library,
        MapManager?                                                  map,
        IReadOnlyCollection<TagId>                                   tagIds,
        RecycleBin?                                                  recycle      = null,
        IUndoHistoryRegistry? registry     = null)
    {
        if (tagIds.Count == 0) return RecycleImpactSummary.Empty;

        var workspaceList = AsList(workspaces);
        // Passes an empty note-id array so this count covers the tags only. The recycle bin and
        // undo registry are forwarded unchanged.
        var mentionCount = AnnotationReferenceScrub.CountReferences(workspaceList, library, tagIds, Array.Empty<BackgroundNoteId>(), recycle, registry);
        var storyReferenceCount = WorkspaceTagReferenceScrub.CountReferences(workspaceList, library, map, tagIds, recycle, registry);
        // The trait-link index is built once and then queried per tag, rather than being rebuilt
        // for each id.
        var traitLinkIndex = new TraitLinkIndexService(library, recycle).Index();
        // Each tag's connectedness count is summed across the whole set. A link touching two of
        // the given tags would therefore be counted once for each tag.
        int traitLinkCount = tagIds.Sum(tagId => traitLinkIndex.ConnectednessCount(tagId.Value));

        // The array order (mentions, story references, trait links) is the order the categories
        // appear in `Describe`.
        return new RecycleImpactSummary(new[]
        {
            new RecycleImpactCategory(mentionCount, "mention", "mentions"),
            new RecycleImpactCategory(storyReferenceCount, "story reference", "story references"),
            new RecycleImpactCategory(traitLinkCount, "trait link", "trait links"),
        });
    }

    /// <summary>Impact of permanently erasing trait keys—their tags' traits plus every trait link
    /// on those keys.</summary>
    public static RecycleImpactSummary ForTraitKeys(
        LibraryManager?                                      library,
        IReadOnlyCollection<TraitKeyId>                      keyIds,
        RecycleBin?                                          recycle      = null,
        IUndoHistoryRegistry? registry     = null)
    {
        // An empty key set returns before any counter or index is built.
        if (keyIds.Count == 0) return RecycleImpactSummary.Empty;

        int tagCount  = LibraryTraitKeyReferenceScrub.CountReferences(library, keyIds, recycle, registry);
        var traitLinkIndex = new TraitLinkIndexService(library, recycle).Index();
        // Sums the edge count for each key, taken from the single index built just above.
        int linkCount = keyIds.Sum(keyId => traitLinkIndex.EdgesForKey(keyId.Value).Count);

        return new RecycleImpactSummary(new[]
        {
            new RecycleImpactCategory(tagCount, "tag trait", "tag traits"),
            new RecycleImpactCategory(linkCount, "trait link", "trait links"),
        });
    }

    /// <summary>The sweepable references to a set of background notes—mentions plus
    /// scene attachments.</summary>
    public static RecycleImpactSummary ForBackgroundNotes(
        IEnumerable<WorkspaceManager>                                       workspaces,
        LibraryManager?                                                     library,
        IReadOnlyCollection<BackgroundNoteId>                               noteIds,
        RecycleBin?                                                         recycle      = null,
        IUndoHistoryRegistry? registry     = null)
    {
        if (noteIds.Count == 0) return RecycleImpactSummary.Empty;

        var workspaceList = AsList(workspaces);
        // Mirrors the tag case: an empty tag-id array restricts the mention count to the given
        // notes.
        var mentionCount = AnnotationReferenceScrub.CountReferences(workspaceList, library, Array.Empty<TagId>(), noteIds, recycle, registry);
        var attachmentCount = BackgroundNoteReferenceScrub.CountReferences(workspaceList, library, noteIds, recycle, registry);

        return new RecycleImpactSummary(new[]
        {
            new RecycleImpactCategory(mentionCount, "mention", "mentions"),
            new RecycleImpactCategory(attachmentCount, "scene attachment", "scene attachments"),
        });
    }

    public static RecycleImpactSummary ForMarkers(
        IEnumerable<WorkspaceManager>                                    workspaces,
        IReadOnlyCollection<MarkerId>                                    markerIds,
        RecycleBin?                                                      recycle      = null,
        IUndoHistoryRegistry? registry     = null)
    {
        if (markerIds.Count == 0) return RecycleImpactSummary.Empty;
        var workspaceList = AsList(workspaces);
        // The marker counter takes one id at a time, so it runs once per marker over the same
        // materialised workspace list.
        int total = markerIds.Sum(markerId => WorkspaceMarkerReferenceScrub.CountReferences(workspaceList, markerId, recycle, registry));
        return new RecycleImpactSummary(new[] { new RecycleImpactCategory(total, "scene pin", "scene pins") });
    }

    /// <summary>
    /// The metric registry takes the name `registry` here, so the undo history registry is passed
    /// as `undoHistoryRegistry`.
    /// </summary>
    public static RecycleImpactSummary ForMetrics(
        MetricRegistry                                                         registry,
        IEnumerable<WorkspaceManager>                                          workspaces,
        IReadOnlyCollection<MetricKeyId>                                       metricIds,
        RecycleBin?                                                            recycle      = null,
        IUndoHistoryRegistry? undoHistoryRegistry = null)
    {
        if (metricIds.Count == 0) return RecycleImpactSummary.Empty;
        var workspaceList = AsList(workspaces);
        // Each metric id is counted separately against the metric registry and the workspace list,
        // and the results are summed.
        int total = metricIds.Sum(metricId => WorkspaceMetricValueScrub.CountReferences(registry, workspaceList, metricId, recycle, undoHistoryRegistry));
        return new RecycleImpactSummary(new[] { new RecycleImpactCategory(total, "scene value", "scene values") });
    }

    public static RecycleImpactSummary ForOutcomes(
        IEnumerable<WorkspaceManager>                                                workspaces,
        IReadOnlyCollection<OutcomeId>                                               outcomeIds,
        RecycleBin?                                                                  recycle      = null,
        IUndoHistoryRegistry? registry     = null)
    {
        if (outcomeIds.Count == 0) return RecycleImpactSummary.Empty;
        // The outcome counter receives the whole id set and the original workspace sequence in one
        // call, so `AsList` is not needed here.
        int total = WorkspaceOutcomeReferenceScrub.CountReferences(workspaces, outcomeIds, recycle, registry);
        return new RecycleImpactSummary(new[] { new RecycleImpactCategory(total, "consequence", "consequences") });
    }

    /// <summary>Workspace cards only.</summary>
    public static RecycleImpactSummary ForScenes(
        IEnumerable<WorkspaceManager>   workspaces,
        IReadOnlyCollection<SceneId>    sceneIds)
    {
        if (sceneIds.Count == 0) return RecycleImpactSummary.Empty;
        var workspaceList = AsList(workspaces);
        // Counts workspace placements per scene and sums them. Unlike the other methods, this
        // takes no recycle bin or undo registry.
        int cardTotal = sceneIds.Sum(sceneId =>
            Elvoro.Commands.AppDomain.Workspace.Scenes.WorkspaceScenes.RetireScenePlacementsCommand.CountPlacements(workspaceList, sceneId));
        return new RecycleImpactSummary(new[]
        {
            new RecycleImpactCategory(cardTotal, "workspace card", "workspace cards"),
        });
    }

    /// <summary>
    /// Materialises the sequence once so methods that call several counters don't enumerate it
    /// repeatedly. A sequence that is already an `IReadOnlyCollection` is returned as the same
    /// object, without copying.
    /// </summary>
    private static IReadOnlyCollection<WorkspaceManager> AsList(IEnumerable<WorkspaceManager> workspaces)
        => (workspaces as IReadOnlyCollection<WorkspaceManager>) ?? workspaces.ToList();
}
