/*
 * Memoizes the results of caller-supplied compute delegates, so repeated queries with the same
 * inputs reuse one result until the mutation generation reported by IMutationEvents changes. Every
 * public method first calls SyncGeneration, which compares the current generation with the stored
 * one and, on a change, nulls every cached value and key at once. Unkeyed caches keep one value,
 * or one per includeRecycledDefinitions flag. Keyed caches hold only the most recent key and
 * result, so alternating between two filters recomputes each time. A compute delegate runs only on
 * a miss, and its result is returned directly.
 */
using Elvoro.AppDomain.Library.Graph;
using Elvoro.AppDomain.Analysis;
using Elvoro.AppDomain.Settings;
using Elvoro.AppDomain.Workspace;
using Elvoro.AppDomain.Workspace.Items.Scenes.Data;
using Elvoro.VisualCore.Analytics;
using Elvoro.VisualCore.Analytics.Diagnostics;
using Elvoro.VisualCore.Analytics.Explore;
using Elvoro.VisualCore.Analytics.Review;
using Elvoro.VisualCore.Analytics.Threads;
using Elvoro.VisualCore.Library.Graph;

namespace Elvoro.AppDomain.Library;

/// <summary>
/// Memoizes library-scan results for identical inputs between mutations.
/// One mutation counter invalidates every cached derived collection at once.
/// </summary>
public sealed class LibraryQueryCache
{
    /// <summary>
    /// Read on every public call through SyncGeneration. It is the only source of invalidation.
    /// </summary>
    private readonly IMutationEvents _mutationEvents;

    /// <summary>
    /// This is the last generation seen. It starts at -1, so the first call records the source's
    /// generation whenever that generation differs from -1.
    /// </summary>
    private long _generation;

    /// <summary>
    /// There is one slot per includeRecycledDefinitions value, so the live and recycled-inclusive
    /// variants never overwrite each other.
    /// </summary>
    private IReadOnlyList<StoryLink>? _allLiveEdges;
    private IReadOnlyList<StoryLink>? _allCustodiedEdges;

    private TraitLinkIndex? _traitLinkIndexLive;
    private TraitLinkIndex? _traitLinkIndexCustodied;

    private IReadOnlyList<SceneData>? _orderedScenesUnfiltered;
    /// <summary>
    /// Together with the result field below, this forms a single-entry cache. A non-null result
    /// marks the entry as valid.
    /// </summary>
    private AnalysisFilter? _lastOrderedScenesFilter;
    private IReadOnlyList<SceneData>? _orderedScenesForLastFilter;

    private AnalyticsDataset? _analyticsDataset;

    private AnalysisFilter? _lastThreadHealthFilter;
    private IReadOnlyList<Guid>? _lastThreadHealthTagIds;
    private IReadOnlyList<ThreadHealthSummary>? _threadHealthForLastKey;

    private AnalysisFilter? _lastTagPassagePresenceFilter;
    private TagPassagePresenceIndex? _tagPassagePresenceForLastFilter;

    private AnalysisFilter? _lastReviewFindingsFilter;
    private WorkspaceManager? _lastReviewFindingsWorkspace;
    private IReadOnlyList<ReviewFinding>? _reviewFindingsForLastKey;

    private AnalysisFilter? _lastExploreCardsFilter;
    private WorkspaceManager? _lastExploreCardsWorkspace;
    /// <summary>
    /// Holds a private array copy made on a miss, so later changes to the caller's list cannot
    /// alter the stored key.
    /// </summary>
    private IReadOnlyList<string>? _lastExploreCardsAxisLayerNames;
    private IReadOnlyList<ExploreCard>? _exploreCardsForLastKey;

    public LibraryQueryCache(IMutationEvents mutationEvents)
    {
        _mutationEvents = mutationEvents ?? throw new ArgumentNullException(nameof(mutationEvents));
        _generation = -1L;
    }

    public IReadOnlyList<StoryLink> AllEdges(bool includeRecycledDefinitions, Func<IReadOnlyList<StoryLink>> compute)
    {
        SyncGeneration();

        // The ??= operator calls compute only while the slot for this flag is still null after
        // SyncGeneration.
        if (includeRecycledDefinitions)
            return _allCustodiedEdges ??= compute();

        return _allLiveEdges ??= compute();
    }

    public TraitLinkIndex TraitLinkIndex(bool includeRecycledDefinitions, Func<TraitLinkIndex> compute)
    {
        SyncGeneration();

        if (includeRecycledDefinitions)
            return _traitLinkIndexCustodied ??= compute();

        return _traitLinkIndexLive ??= compute();
    }

    public IReadOnlyList<SceneData> OrderedScenesUnfiltered(Func<IReadOnlyList<SceneData>> compute)
    {
        SyncGeneration();
        return _orderedScenesUnfiltered ??= compute();
    }

    public IReadOnlyList<SceneData> OrderedScenesForFilter(AnalysisFilter filter, Func<IReadOnlyList<SceneData>> compute)
    {
        SyncGeneration();

        // A hit uses AnalysisFilter.Equals, so whatever equality that type defines decides reuse.
        if (_orderedScenesForLastFilter is not null
            && _lastOrderedScenesFilter is { } last && last.Equals(filter))
        {
            return _orderedScenesForLastFilter;
        }

        // On a miss, the single entry is replaced, and the previous filter's result is dropped.
        var result = compute();
        _lastOrderedScenesFilter = filter;
        _orderedScenesForLastFilter = result;
        return result;
    }

    public AnalyticsDataset AnalyticsDataset(Func<AnalyticsDataset> compute)
    {
        SyncGeneration();
        return _analyticsDataset ??= compute();
    }

    public IReadOnlyList<ThreadHealthSummary> ThreadHealth(
        AnalysisFilter filter,
        IReadOnlyList<Guid>? tagIds,
        Func<IReadOnlyList<ThreadHealthSummary>> compute)
    {
        SyncGeneration();

        // A null tagIds never hits: SequenceEqual throws when its second argument is null, so a
        // null request skips the comparison and always computes again.
        if (_threadHealthForLastKey is not null
            && _lastThreadHealthFilter is { } lastFilter && lastFilter.Equals(filter)
            && tagIds is not null
            && _lastThreadHealthTagIds is { } lastTags && lastTags.SequenceEqual(tagIds))
        {
            return _threadHealthForLastKey;
        }

        var result = compute();
        _lastThreadHealthFilter = filter;
        // tagIds is stored by reference rather than copied. If the caller later mutates that list,
        // the next comparison sees the mutated contents.
        _lastThreadHealthTagIds = tagIds;
        _threadHealthForLastKey = result;
        return result;
    }

    public TagPassagePresenceIndex TagPassagePresence(AnalysisFilter filter, Func<TagPassagePresenceIndex> compute)
    {
        SyncGeneration();

        if (_tagPassagePresenceForLastFilter is not null
            && _lastTagPassagePresenceFilter is { } last && last.Equals(filter))
        {
            return _tagPassagePresenceForLastFilter;
        }

        var result = compute();
        _lastTagPassagePresenceFilter = filter;
        _tagPassagePresenceForLastFilter = result;
        return result;
    }

    public IReadOnlyList<ReviewFinding> ReviewFindings(
        AnalysisFilter filter,
        WorkspaceManager workspace,
        Func<IReadOnlyList<ReviewFinding>> compute)
    {
        SyncGeneration();

        if (_reviewFindingsForLastKey is not null
            && _lastReviewFindingsFilter is { } lastFilter && lastFilter.Equals(filter)
            && ReferenceEquals(_lastReviewFindingsWorkspace, workspace))
        {
            return _reviewFindingsForLastKey;
        }

        var result = compute();
        _lastReviewFindingsFilter = filter;
        _lastReviewFindingsWorkspace = workspace;
        _reviewFindingsForLastKey = result;
        return result;
    }

    public IReadOnlyList<ExploreCard> ExploreCards(
        AnalysisFilter filter,
        WorkspaceManager workspace,
        IReadOnlyList<string> axisLayerNames,
        Func<IReadOnlyList<ExploreCard>> compute)
    {
        // This check runs before SyncGeneration because both SequenceEqual and ToArray below need
        // a non-null list.
        ArgumentNullException.ThrowIfNull(axisLayerNames);

        SyncGeneration();

        if (_exploreCardsForLastKey is not null
            && _lastExploreCardsFilter is { } lastFilter && lastFilter.Equals(filter)
            && ReferenceEquals(_lastExploreCardsWorkspace, workspace)
            && _lastExploreCardsAxisLayerNames is { } lastAxes && lastAxes.SequenceEqual(axisLayerNames))
        {
            return _exploreCardsForLastKey;
        }

        var result = compute();
        _lastExploreCardsFilter = filter;
        _lastExploreCardsWorkspace = workspace;
        // The key is copied with ToArray; the result itself is kept as returned by compute.
        _lastExploreCardsAxisLayerNames = axisLayerNames.ToArray();
        _exploreCardsForLastKey = result;
        return result;
    }

    private void SyncGeneration()
    {
        // Only equality is tested, so any change in the generation, up or down, invalidates the
        // whole cache.
        var g = _mutationEvents.MutationGeneration;
        if (g == _generation)
            return;

        _generation = g;

        // Filters and workspaces are cleared along with the results. Because a hit also requires a
        // non-null result, no key from an older generation can be paired with a stale value.
        _allLiveEdges = null;
        _allCustodiedEdges = null;

        _traitLinkIndexLive = null;
        _traitLinkIndexCustodied = null;

        _orderedScenesUnfiltered = null;
        _lastOrderedScenesFilter = null;
        _orderedScenesForLastFilter = null;

        _analyticsDataset = null;

        _lastThreadHealthFilter = null;
        _lastThreadHealthTagIds = null;
        _threadHealthForLastKey = null;

        _lastTagPassagePresenceFilter = null;
        _tagPassagePresenceForLastFilter = null;

        _lastReviewFindingsFilter = null;
        _lastReviewFindingsWorkspace = null;
        _reviewFindingsForLastKey = null;

        _lastExploreCardsFilter = null;
        _lastExploreCardsWorkspace = null;
        _lastExploreCardsAxisLayerNames = null;
        _exploreCardsForLastKey = null;
    }
}
