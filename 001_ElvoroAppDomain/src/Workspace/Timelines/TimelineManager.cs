using Elvoro.AppDomain.Project;
using Elvoro.AppDomain.Settings;
using Elvoro.AppDomain.Workspace.Managers;
using Elvoro.AppDomain.Workspace.Rendering;
using Elvoro.Core.Ids;
using Elvoro.VisualCore.Geometry.QuadTree;
using Elvoro.VisualCore.Graph;
using Elvoro.VisualCore.Workspace;

namespace Elvoro.AppDomain.Workspace.Timelines;

/// <summary>
/// Manages forked Timeline entries: the immutable snapshots displayed in the Timeline panel.
/// </summary>
public sealed class TimelineManager
{
    private readonly IMutationEvents _mutationEvents;
    private readonly List<TimelineEntry> _entries;
    /// <summary>
    /// Entries keyed by the sorted picked-choice key, so the same set of choices always maps back
    /// to one stable entry ID and title.
    /// </summary>
    private readonly Dictionary<string, TimelineEntry> _entryByPickedChoiceKey;

    /// <summary>Initializes a new instance of the <see cref="TimelineManager"/> class.</summary>
    public TimelineManager(IMutationEvents mutationEvents, ProjectQuarantine? quarantine = null)
    {
        this._mutationEvents = mutationEvents ?? throw new ArgumentNullException(nameof(mutationEvents));
        this.CommandManager = new CommandManager(mutationEvents, quarantine ?? new ProjectQuarantine());
        this._entries = [];
        // Ordinal comparison keeps the key exact; the keys are GUID strings joined by "|".
        this._entryByPickedChoiceKey = new Dictionary<string, TimelineEntry>(StringComparer.Ordinal);
    }

    /// <summary>Gets the command manager tracking undo/redo state for the timeline.</summary>
    public CommandManager CommandManager { get; }

    /// <summary>Gets all live, in-memory Timeline entries in stable entry-ID order.</summary>
    public IReadOnlyList<TimelineEntry> Entries => this._entries;

    /// <summary>
    /// Enumerates the current immutable Timeline snapshots from the rooted Focus graph, reusing or
    /// throwing away custom titles based on the picked Choice focus identity set.
    /// </summary>
    public IReadOnlyList<TimelineView> Enumerate(WorkspaceManager workspace, int maxRoutes = 5_000)
    {
        ArgumentNullException.ThrowIfNull(workspace);

        // ToDictionary throws on duplicate focus IDs, so every focus ID must be unique in the
        // workspace.
        var focusById = workspace.GetAllFocuses().ToDictionary(focus => focus.Id.Value);
        var graph = workspace.CaptureFocusGraph();
        var routes = FocusTimelineRouteEnumerator.Enumerate(graph, maxRoutes);
        var legacyForkOrder = BuildLegacyForkOrderByFocusId(graph);
        var forkSourceByOptionId = BuildForkSourceByOptionId(graph);
        var views = new List<TimelineView>(routes.Count);
        foreach (var route in routes)
        {
            views.Add(this.BuildTimelineView(route, focusById, legacyForkOrder, forkSourceByOptionId));
        }

        return views;
    }

    /// <summary>Captures the current live Timeline entries (custom titles) for project restore.</summary>
    public IReadOnlyList<TimelineEntry> CaptureEntries()
        => this._entries.Where(entry => !string.IsNullOrWhiteSpace(entry.CustomTitle)).ToList();

    /// <summary>
    /// Resolves the Timeline view for an explicitly selected Choice set: the point-governed route when
    /// the set is reachable, otherwise the largest reachable governed prefix.
    /// </summary>
    public TimelineView? Resolve(WorkspaceManager workspace, IReadOnlyCollection<FocusId> selectedChoiceFocusIds)
    {
        ArgumentNullException.ThrowIfNull(workspace);
        ArgumentNullException.ThrowIfNull(selectedChoiceFocusIds);

        var focusById = workspace.GetAllFocuses().ToDictionary(focus => focus.Id.Value);
        var graph = workspace.CaptureFocusGraph();
        // Ids with no matching focus are dropped; the rest are ordered by Start, then by ID, so an
        // equal Start still gives a fixed order.
        var ordered = selectedChoiceFocusIds
            .Where(id => focusById.ContainsKey(id.Value))
            .OrderBy(id => focusById[id.Value].Start)
            .ThenBy(id => id)
            .Select(id => id.Value)
            .ToList();

        var route = FocusTimelineRouteEnumerator.Resolve(graph, ordered);
        if (route == null)
        {
            // Unreachable: take the largest reachable governed prefix.
            var prefix = new List<Guid>();
            // Greedy, in Start order: each choice is kept only if it still resolves together with
            // the choices already kept, so an earlier choice wins over a later one that conflicts
            // with it.
            foreach (var id in ordered)
            {
                if (FocusTimelineRouteEnumerator.Resolve(graph, prefix.Append(id).ToArray()) != null)
                {
                    prefix.Add(id);
                }
            }

            // The prefix can be empty; if even that does not resolve, the method returns null.
            route = FocusTimelineRouteEnumerator.Resolve(graph, prefix);
        }

        return route == null
            ? null
            : this.BuildTimelineView(route, focusById, BuildLegacyForkOrderByFocusId(graph), BuildForkSourceByOptionId(graph));
    }

    private TimelineView BuildTimelineView(
        FocusTimelineRoute route,
        IReadOnlyDictionary<Guid, Focus> focusById,
        IReadOnlyDictionary<Guid, int>? legacyForkOrderByFocusId,
        IReadOnlyDictionary<FocusId, FocusId> forkSourceByOptionId)
    {
        var pickedFocuses = route.SelectedChoiceFocusIds
            .Where(focusById.ContainsKey)
            .Select(id => focusById[id]);

        // With no root focus, choices follow their fork group's position, e.g. a pick from the
        // third fork group sorts after one from the first; otherwise by Start, then ID.
        var ordered = legacyForkOrderByFocusId == null
            ? pickedFocuses.OrderBy(focus => focus.Start).ThenBy(focus => focus.Id).ToList()
            : pickedFocuses.OrderBy(focus => legacyForkOrderByFocusId[focus.Id.Value]).ToList();

        // The entry is looked up by choice set, so a route with the same picks reuses an existing
        // custom title.
        var entry = this.GetOrCreateEntry(ordered);
        // A blank or whitespace custom title counts as none and falls back to the generated title.
        var title = !string.IsNullOrWhiteSpace(entry.CustomTitle)
            ? entry.CustomTitle
            : TimelineEntry.AutoTitle(ordered, forkSourceByOptionId);

        return new TimelineView(entry.Id, title, route.IncludedFocusIds.Select(id => new FocusId(id)).ToHashSet());
    }

    /// <summary>Applies a custom title to the Timeline snapshot with the supplied stable ID.</summary>
    public void Rename(TimelineEntryId id, string newTitle)
    {
        // An unknown ID is ignored without an error.
        var entry = this._entries.FirstOrDefault(entry => entry.Id == id);
        entry?.Rename(newTitle);
    }

    /// <summary>
    /// Creates a shallow clone: a new manager whose entries are fresh <see cref="TimelineEntry"/>
    /// records wrapping the same immutable <see cref="TimelineEntryId"/> and title. Used by
    /// <c>WorkspaceManager.Clone()</c> so detached copies see consistent Timeline identity without
    /// sharing the mutable entry records.
    /// </summary>
    public TimelineManager CloneShallow()
    {
        // The clone gets a new default quarantine, not this manager's one.
        var clone = new TimelineManager(this._mutationEvents);
        clone.LoadEntries(this._entries.Select(entry => new TimelineEntry(entry.Id, entry.CustomTitle, entry.PickedChoiceFocusIds)));
        return clone;
    }

    /// <summary>Replaces the live Timeline entries from a (restored) snapshot, keeping index caches coherent.</summary>
    public void LoadEntries(IEnumerable<TimelineEntry> entries)
    {
        ArgumentNullException.ThrowIfNull(entries);
        this._entries.Clear();
        this._entryByPickedChoiceKey.Clear();
        // Entries keep their given order; if two share a picked-choice key, only the first is
        // indexed and later ones stay in the list without being found by key.
        this._entries.AddRange(entries);
        foreach (var entry in this._entries)
        {
            this._entryByPickedChoiceKey.TryAdd(PickedChoiceKey(entry.PickedChoiceFocusIds), entry);
        }
    }

    /// <summary>Gets the unresolved pick groups on the current rooted Focus timeline.</summary>
    public static IReadOnlyList<TimelineForkGroup> GetForkGroups(WorkspaceManager workspace)
    {
        ArgumentNullException.ThrowIfNull(workspace);

        var focusById = workspace.GetAllFocuses().ToDictionary(focus => focus.Id.Value);
        var graph = workspace.CaptureFocusGraph();
        return FocusTimelineRouteEnumerator.GetForkGroups(graph)
            .Select(group => new TimelineForkGroup(
                focusById.GetValueOrDefault(group.SourceFocusId),
                group.Options.Where(option => focusById.ContainsKey(option.Id)).Select(option => focusById[option.Id]).ToList()))
            .Where(group => group.Options.Count > 0)
            .ToList();
    }

    /// <summary>
    /// Returns null when the graph has a root, so callers fall back to ordering by Start.
    /// </summary>
    private static IReadOnlyDictionary<Guid, int>? BuildLegacyForkOrderByFocusId(RootedFocusGraph graph)
    {
        if (graph.RootFocusId != null)
        {
            return null;
        }

        var ordered = new Dictionary<Guid, int>();
        var forkGroups = FocusTimelineRouteEnumerator.GetForkGroups(graph);
        for (var forkIndex = 0; forkIndex < forkGroups.Count; forkIndex++)
        {
            // Dictionary.Add throws if one option appears in two fork groups.
            foreach (var option in forkGroups[forkIndex].Options) ordered.Add(option.Id, forkIndex);
        }

        return ordered;
    }

    private static IReadOnlyDictionary<FocusId, FocusId> BuildForkSourceByOptionId(RootedFocusGraph graph)
        => FocusTimelineRouteEnumerator.GetForkGroups(graph)
            .SelectMany(group => group.Options.Select(option => (OptionId: new FocusId(option.Id), SourceId: new FocusId(group.SourceFocusId))))
            .ToDictionary(entry => entry.OptionId, entry => entry.SourceId);

    private TimelineEntry GetOrCreateEntry(IReadOnlyList<Focus> picked)
    {
        // The IDs are sorted before the entry stores them, so the stored order never depends on
        // the route's pick order.
        var ids = picked.Select(focus => focus.Id).OrderBy(id => id).ToList();
        var key = PickedChoiceKey(ids);
        if (this._entryByPickedChoiceKey.TryGetValue(key, out var existing))
        {
            return existing;
        }

        var entry = new TimelineEntry(TimelineEntryId.New(), null, ids);
        this._entries.Add(entry);
        this._entryByPickedChoiceKey.Add(key, entry);
        return entry;
    }

    /// <summary>
    /// The sort inside makes the key independent of order: {B,A} and {A,B} give the same key. An
    /// empty set gives an empty key.
    /// </summary>
    internal static string PickedChoiceKey(IEnumerable<FocusId> pickedChoiceFocusIds)
        => string.Join("|", pickedChoiceFocusIds.Select(id => id.Value).OrderBy(value => value));
}

/// <summary>An immutable Timeline snapshot: stable ID, custom title, and included Focus IDs.</summary>
/// <param name="Id">The stable timeline entry identity.</param>
/// <param name="Title">The display title.</param>
/// <param name="IncludedFocusIds">The Focus IDs included in this timeline snapshot.</param>
public sealed record TimelineView(TimelineEntryId Id, string Title, IReadOnlySet<FocusId> IncludedFocusIds);
