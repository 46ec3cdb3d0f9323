/*
 * Checks a workspace viewer snapshot for internal consistency and throws InvalidDataException at
 * the first problem found. Validate runs fixed steps in order: lanes are indexed by (area, index),
 * focuses are checked against that index and keyed by id, and then scenes, timestamps, connectors
 * and timeline entries are checked against the focus map and the scene-detail ids. One
 * interactiveIds set is shared by the focus, scene, timestamp and connector checks, so each of
 * those GUIDs must be unique across all four kinds. Span bounds are written so that no int
 * addition can overflow.
 */
using Elvoro.Viewer.Contracts.Workspace;

namespace Elvoro.Viewer.Contracts.Validation;

internal static class WorkspaceValidator
{
    /// <summary>
    /// Upper bound on lane, focus, scene and timestamp lengths and span ends, and an inclusive
    /// maximum for connector merge indexes.
    /// </summary>
    internal const int MaximumSemanticIndex = 300_000;

    /// <summary>
    /// The order of steps matters: focuses need the lane index, and scenes, connectors and timeline
    /// entries need the focus map. Because focuses claim interactive ids first, a GUID shared by a
    /// focus and a later scene is reported as a scene duplicate.
    /// </summary>
    public static void Validate(WorkspaceViewerSnapshot snapshot, IReadOnlyCollection<ViewerSceneDetail> sceneDetails)
    {
        // The snapshot itself must be non-null, since reading its properties on null throws
        // NullReferenceException.
        if (snapshot.Lanes is null || snapshot.Focuses is null || snapshot.Scenes is null
            || snapshot.Timestamps is null || snapshot.Connectors is null || snapshot.TimelineEntries is null)
        {
            throw new InvalidDataException("Viewer Workspace snapshot has a missing collection.");
        }
        // TimelineEnd is only required to be positive; it is not compared with lane lengths or
        // MaximumSemanticIndex.
        if (snapshot.TimelineEnd <= 0)
        {
            throw new InvalidDataException("Viewer Workspace timeline end is invalid.");
        }

        Dictionary<(WorkspaceViewerArea Area, int Index), WorkspaceViewerLane> lanesByArea = ValidateLanes(snapshot.Lanes);
        // Duplicate ids in sceneDetails collapse here and are not rejected.
        var sceneDetailIds = sceneDetails.Select(scene => scene.SceneId).ToHashSet();
        // Filled in turn by focuses, scenes, timestamps and connectors to enforce cross-kind id
        // uniqueness.
        var interactiveIds = new HashSet<Guid>();
        Dictionary<Guid, WorkspaceViewerFocus> focusesById = ValidateFocuses(
            snapshot.Focuses,
            lanesByArea,
            interactiveIds);
        // A root focus is optional, but when set it must name a known focus in the Story area.
        if (snapshot.RootFocusId is { } rootFocusId
            && (!focusesById.TryGetValue(rootFocusId, out WorkspaceViewerFocus? root) || root.Area != WorkspaceViewerArea.Story))
        {
            throw new InvalidDataException("Viewer Workspace root Focus reference is invalid.");
        }
        ValidateScenes(snapshot.Scenes, sceneDetailIds, focusesById, interactiveIds);
        ValidateTimestamps(snapshot.Timestamps, interactiveIds);
        ValidateConnectors(snapshot.Connectors, focusesById, interactiveIds);
        ValidateTimelineEntries(snapshot.TimelineEntries, focusesById);
    }

    private static Dictionary<(WorkspaceViewerArea Area, int Index), WorkspaceViewerLane> ValidateLanes(
        IReadOnlyList<WorkspaceViewerLane> lanes)
    {
        var byArea = new Dictionary<(WorkspaceViewerArea, int), WorkspaceViewerLane>();
        foreach (WorkspaceViewerLane lane in lanes)
        {
            // The null test comes first so the member reads cannot throw. Index only needs to be
            // non-negative, so gaps between lane indexes are allowed.
            if (lane is null || lane.Index < 0 || lane.Length <= 0 || lane.Length > MaximumSemanticIndex)
            {
                throw new InvalidDataException("Viewer Workspace lane index or length is invalid.");
            }
            // Uniqueness is per area: index 0 may appear once in each area, but twice in the same
            // area fails.
            if (!byArea.TryAdd((lane.Area, lane.Index), lane))
            {
                throw new InvalidDataException("Viewer Workspace lane ordinal is duplicated within its area.");
            }
        }
        return byArea;
    }

    private static Dictionary<Guid, WorkspaceViewerFocus> ValidateFocuses(
        IReadOnlyList<WorkspaceViewerFocus> focuses,
        IReadOnlyDictionary<(WorkspaceViewerArea Area, int Index), WorkspaceViewerLane> lanesByArea,
        HashSet<Guid> interactiveIds)
    {
        var byId = new Dictionary<Guid, WorkspaceViewerFocus>();
        foreach (WorkspaceViewerFocus focus in focuses)
        {
            if (focus is null || focus.FocusId == Guid.Empty || !interactiveIds.Add(focus.FocusId)
                || !byId.TryAdd(focus.FocusId, focus))
            {
                throw new InvalidDataException("Viewer Workspace focus identities are empty or duplicated.");
            }
            // Written as Start > Max - Length rather than Start + Length > Max to avoid overflow;
            // Length is already at most Max, so the subtraction cannot go negative. Length 300000
            // with Start 1 gives 1 > 0 and is rejected.
            if (focus.Start < 0 || focus.Length <= 0 || focus.Length > MaximumSemanticIndex
                || focus.Start > MaximumSemanticIndex - focus.Length)
            {
                throw new InvalidDataException("Viewer Workspace focus span is invalid.");
            }
            if (!lanesByArea.TryGetValue((focus.Area, focus.LaneIndex), out WorkspaceViewerLane? lane))
            {
                throw new InvalidDataException("Viewer Workspace focus lane reference is invalid.");
            }
            // Both terms are bounded by now, so the sum cannot overflow. With lane Length 100,
            // Start 90 and Length 10 fit, but Length 11 fails.
            if (focus.Start + focus.Length > lane.Length)
            {
                throw new InvalidDataException("Viewer Workspace focus span exceeds its lane length.");
            }
            // Only null is rejected; an empty Concept passes.
            if (focus.Concept is null)
            {
                throw new InvalidDataException("Viewer Workspace focus label is missing.");
            }
        }
        // A second pass runs after byId is complete, so a fork source listed later than the focus
        // that names it still resolves.
        foreach (WorkspaceViewerFocus focus in focuses)
        {
            // A fork source is allowed only on a Story choice focus and must name another Story
            // focus.
            if (focus.ForkSourceId is { } source
                && (!focus.IsChoice || focus.Area != WorkspaceViewerArea.Story
                    || !byId.TryGetValue(source, out WorkspaceViewerFocus? sourceFocus)
                    || sourceFocus.Area != WorkspaceViewerArea.Story))
            {
                throw new InvalidDataException("Viewer Workspace legacy fork source is invalid.");
            }
        }
        return byId;
    }

    private static void ValidateScenes(
        IReadOnlyList<WorkspaceViewerScene> scenes,
        IReadOnlySet<Guid> sceneDetailIds,
        IReadOnlyDictionary<Guid, WorkspaceViewerFocus> focusesById,
        HashSet<Guid> interactiveIds)
    {
        foreach (WorkspaceViewerScene scene in scenes)
        {
            // WorkspaceSceneId must be unique, but SceneId is not checked for uniqueness, so
            // several scenes may share one scene detail.
            if (scene is null || scene.WorkspaceSceneId == Guid.Empty || !interactiveIds.Add(scene.WorkspaceSceneId))
            {
                throw new InvalidDataException("Viewer Workspace scene identities are empty or duplicated.");
            }
            if (scene.SceneId == Guid.Empty || !sceneDetailIds.Contains(scene.SceneId))
            {
                throw new InvalidDataException("Viewer Workspace scene has a missing scene-detail reference.");
            }
            // The owner must exist and sit in the same area as the scene.
            if (!focusesById.TryGetValue(scene.OwnerFocusId, out WorkspaceViewerFocus? owner)
                || owner.Area != scene.Area)
            {
                throw new InvalidDataException("Viewer Workspace scene has a missing owning Focus reference.");
            }
            // Uses the same overflow-safe bound as focus spans.
            if (scene.Start < 0 || scene.Length <= 0 || scene.Length > MaximumSemanticIndex
                || scene.Start > MaximumSemanticIndex - scene.Length)
            {
                throw new InvalidDataException("Viewer Workspace scene span is invalid.");
            }
            // Compared with the owner's Length alone, not its Start plus Length. With owner Length
            // 50, Start 40 and Length 10 pass, but Length 11 fails.
            if (scene.Start + scene.Length > owner.Length)
            {
                throw new InvalidDataException("Viewer Workspace scene span exceeds its owning Focus length.");
            }
        }
    }

    private static void ValidateTimestamps(
        IReadOnlyList<WorkspaceViewerTimestamp> timestamps,
        HashSet<Guid> interactiveIds)
    {
        foreach (WorkspaceViewerTimestamp timestamp in timestamps)
        {
            if (timestamp is null || timestamp.TimestampId == Guid.Empty
                || !interactiveIds.Add(timestamp.TimestampId))
            {
                throw new InvalidDataException("Viewer Workspace timestamp identities are empty or duplicated.");
            }
            // Timestamps are bounded only by MaximumSemanticIndex; they are not checked against
            // lanes, focuses or TimelineEnd.
            if (timestamp.StartIndex < 0 || timestamp.LengthIndex <= 0
                || timestamp.LengthIndex > MaximumSemanticIndex
                || timestamp.StartIndex > MaximumSemanticIndex - timestamp.LengthIndex)
            {
                throw new InvalidDataException("Viewer Workspace timestamp span is invalid.");
            }
        }
    }

    private static void ValidateConnectors(
        IReadOnlyList<WorkspaceViewerConnector> connectors,
        IReadOnlyDictionary<Guid, WorkspaceViewerFocus> focusesById,
        HashSet<Guid> interactiveIds)
    {
        foreach (WorkspaceViewerConnector connector in connectors)
        {
            if (connector is null || connector.ConnectorId == Guid.Empty || !interactiveIds.Add(connector.ConnectorId))
            {
                throw new InvalidDataException("Viewer Workspace connector identities are empty or duplicated.");
            }
            // Only existence is checked, so From and To may be the same focus or lie in different
            // areas.
            if (!focusesById.ContainsKey(connector.FromFocusId) || !focusesById.ContainsKey(connector.ToFocusId))
            {
                throw new InvalidDataException("Viewer Workspace connector has a missing focus reference.");
            }
            // Index is a zero-based position among Count slots: Count 3 allows Index 0, 1 or 2.
            if (connector.Count <= 0 || connector.Index < 0 || connector.Index >= connector.Count)
            {
                throw new InvalidDataException("Viewer Workspace connector fan position is invalid.");
            }
            // The range is inclusive, so a merge index exactly equal to MaximumSemanticIndex
            // passes.
            if (connector.MergeIndex < 0 || connector.MergeIndex > MaximumSemanticIndex)
            {
                throw new InvalidDataException("Viewer Workspace connector merge index is invalid.");
            }
            ValidateConsequences(connector.Consequences);
        }
    }

    /// <summary>
    /// Checks only the shape of each consequence: OutcomeId and tag ids must be non-empty but are
    /// not resolved against any known set. An empty list passes, and a null Scale is allowed.
    /// </summary>
    private static void ValidateConsequences(IReadOnlyList<ViewerConsequence> consequences)
    {
        if (consequences is null)
        {
            throw new InvalidDataException("Viewer Workspace connector has no consequence collection.");
        }
        foreach (ViewerConsequence consequence in consequences)
        {
            if (consequence is null || consequence.SubjectTagIds is null)
            {
                throw new InvalidDataException("Viewer Workspace connector consequence is missing.");
            }
            if (consequence.OutcomeId == Guid.Empty || consequence.SubjectTagIds.Any(tagId => tagId == Guid.Empty))
            {
                throw new InvalidDataException("Viewer Workspace connector consequence reference is empty.");
            }
            // Rejects NaN and both infinities; any finite value, including negatives and zero,
            // passes.
            if (consequence.Scale is { } scale && !double.IsFinite(scale))
            {
                throw new InvalidDataException("Viewer Workspace connector consequence scale is invalid.");
            }
        }
    }

    private static void ValidateTimelineEntries(
        IReadOnlyList<ViewerTimelineEntry> timelineEntries,
        IReadOnlyDictionary<Guid, WorkspaceViewerFocus> focusesById)
    {
        var timelineIds = new HashSet<Guid>();
        var choiceKeys = new HashSet<string>(StringComparer.Ordinal);
        foreach (ViewerTimelineEntry entry in timelineEntries)
        {
            // An entry may pick no choices at all, but its CustomTitle must contain a
            // non-whitespace character.
            if (entry is null || entry.TimelineId == Guid.Empty || !timelineIds.Add(entry.TimelineId)
                || entry.PickedChoiceFocusIds is null || string.IsNullOrWhiteSpace(entry.CustomTitle))
            {
                throw new InvalidDataException("Viewer Workspace Timeline identity, inventory, or name is invalid.");
            }
            var choices = entry.PickedChoiceFocusIds.ToHashSet();
            // A set smaller than the array means the array repeated an id. Each picked id must
            // name a Story focus marked as a choice.
            if (choices.Count != entry.PickedChoiceFocusIds.Length
                || choices.Any(id => !focusesById.TryGetValue(id, out WorkspaceViewerFocus? focus)
                    || focus.Area != WorkspaceViewerArea.Story || !focus.IsChoice))
            {
                throw new InvalidDataException("Viewer Workspace Timeline Choice membership is invalid.");
            }
            // Sorting makes the key independent of pick order: picks {B, A} and {A, B} both give
            // "A|B", so two timelines with the same set are rejected. Every empty pick set yields
            // the same key, so at most one entry may pick nothing.
            string key = string.Join('|', choices.OrderBy(id => id));
            if (!choiceKeys.Add(key))
            {
                throw new InvalidDataException("Viewer Workspace Timeline Choice set is duplicated.");
            }
        }
    }
}
