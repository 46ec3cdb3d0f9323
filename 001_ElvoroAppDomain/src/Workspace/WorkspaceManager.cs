using Elvoro.AppDomain.Workspace.Items.Focuses;
using Elvoro.AppDomain.Workspace.Items.Scenes.Data;
using Elvoro.AppDomain.Workspace.Items.Scenes.Presentation;
using Elvoro.AppDomain.Workspace.Managers;
using System;
using System.Collections.Generic;
using System.Linq;
using Elvoro.Core.Geometry.Ranges;
using Elvoro.Core.Ids;
using Elvoro.Core.Structures.Tracks;
using Elvoro.Core.Support.BaseClasses;
using Elvoro.Core.Support.Exceptions;
using Elvoro.Core.Support.Interfaces.BaseProperties;
using Elvoro.AppDomain.Corkboard;
using Elvoro.AppDomain.Workspace.Support.Enums;
using Elvoro.AppDomain.Library.Tags;
using Elvoro.AppDomain.Workspace.Support;
using Elvoro.AppDomain.Workspace.Support.Properties;
using Elvoro.VisualCore.Graph;

namespace Elvoro.AppDomain.Workspace;

/// <summary>
/// Owns the document truth: the foreground lane track, the splittable timestamp track,
/// and the background lane/timestamp tracks of the shared timeline.
/// </summary>
public class WorkspaceManager : ICloneable<WorkspaceManager>
{
    public SnippetColorTheme ActiveSceneTheme { get; set; } = SnippetColorTheme.Autumn;

    /// <summary>The explicit user colors.</summary>
    public List<ItemColor> CustomColors { get; } = [];

    public WorkspaceManager(IdentityTrack<Lane> lanes,
        SpanTrack<Timestamp> timestamps,
        FocusId? rootFocusId = null,
        IdentityTrack<Lane>? backgroundLanes = null,
        SpanTrack<Timestamp>? backgroundTimestamps = null)
    {
        Lanes = lanes;
        Timestamps = timestamps;
        BackgroundLanes = backgroundLanes ?? TrackFactory.NewIdentityResize<Lane>();
        // The default background time track uses the same 16-tick grid as the default story track.
        BackgroundTimestamps = backgroundTimestamps ?? TrackFactory.NewUnboundedResizableSpan<Timestamp>(16);
        ValidateLaneTrack(Lanes, "lanes");
        ValidateLaneTrack(BackgroundLanes, "background lanes");
        // The story track gets the same rules as ValidateTimestampTrack, checked one at a time so
        // each violation has its own message.
        if (Timestamps.ItemResizePolicy == null)
        {
            throw new ArgumentException("Item resize policy is required for the timestamp track.");
        }

        if (Timestamps.TrackPositionPolicy != null)
        {
            throw new ArgumentException("Move policy is not allowed for the timestamp track.");
        }

        if (Timestamps.TrackExtentPolicy.AllowResize)
        {
            throw new ArgumentException("Extent policy must not allow resizing timestamp holder");
        }

        if (Timestamps.TrackExtentPolicy.InitialExtent != int.MaxValue)
        {
            throw new ArgumentException("Timestamps track must be unbounded");
        }

        ValidateTimestampTrack(BackgroundTimestamps, "background timestamps");
        if (rootFocusId != null)
        {
            // This runs after all tracks are assigned and validated, because the lookup searches
            // them; a root id missing from every lane throws ArgumentException.
            AssignRootFocus(rootFocusId.Value); // also rejects a dangling root id
        }
    }

    public WorkspaceManager() : this(TrackFactory.NewIdentityResize<Lane>(),
        TrackFactory.NewUnboundedResizableSpan<Timestamp>(16))
    {
    }

    /// <summary>
    /// Lane tracks: hold the index exactly, may resize, never move, never gain extent.
    /// </summary>
    private static void ValidateLaneTrack(IdentityTrack<Lane> track, string label)
    {
        if (track.ItemResizePolicy == null)
        {
            throw new ArgumentException($"Item resize policy is required for the {label} track.");
        }

        if (track.TrackPositionPolicy != null)
        {
            throw new ArgumentException($"Move policy is not allowed for the {label} track.");
        }

        if (track.TrackExtentPolicy.AllowResize)
        {
            throw new ArgumentException($"Extent policy must not allow resizing the {label} holder");
        }

        if (track.TrackExtentPolicy.InitialExtent != int.MaxValue)
        {
            throw new ArgumentException($"The {label} track must be unbounded");
        }
    }

    /// <summary>
    /// Timestamp-style tracks: never move, never resize, unbounded extent.
    /// </summary>
    private static void ValidateTimestampTrack(SpanTrack<Timestamp> track, string label)
    {
        if (track.ItemResizePolicy == null)
        {
            throw new ArgumentException($"Item resize policy is required for the {label}.");
        }

        if (track.TrackPositionPolicy != null)
        {
            throw new ArgumentException($"Move policy is not allowed for the {label}.");
        }

        if (track.TrackExtentPolicy.AllowResize || track.TrackExtentPolicy.InitialExtent != int.MaxValue)
        {
            throw new ArgumentException($"The {label} track must be unbounded.");
        }
    }

    /// <summary>
    /// Headline color for the NEXT generated scene: the shared default palette,
    /// indexed by how many foreground focuses exist.
    /// </summary>
    public ItemColor DefaultPaletteColor => WorkspaceDefaultColors.At(GetAllFocuses().Count);

    /// <summary>
    /// The graph is captured anew on every call, so this counts fork groups over the current
    /// foreground focuses.
    /// </summary>
    public bool HasChoiceFocuses() => FocusTimelineRouteEnumerator.GetForkGroups(CaptureFocusGraph()).Count > 0;

    /// <summary>The shared foreground lane track.</summary>
    public IdentityTrack<Lane> Lanes { get; }

    /// <summary>
    /// Read-only lanes retained in the shared timeline but not part of the editable graph.
    /// </summary>
    public IdentityTrack<Lane> BackgroundLanes { get; }

    /// <summary>All timeline lanes, foreground first.</summary>
    public IEnumerable<Lane> AllLanes => Lanes.Items.Concat(BackgroundLanes.Items);

    /// <summary>The story-time track: tick intervals on a 16-tick grid.</summary>
    public SpanTrack<Timestamp> Timestamps { get; }

    /// <summary>Back-reference set when the coordinator assigns this manager to a timeline.</summary>
    internal Elvoro.AppDomain.Workspace.Timelines.TimelineManager? TimelineManager { get; set; }

    /// <summary>Read-only background time track.</summary>
    public SpanTrack<Timestamp> BackgroundTimestamps { get; }

    /// <summary>The tick-time track that belongs to the requested timeline area.</summary>
    public SpanTrack<Timestamp> TimestampTrack(WorkspaceTimestampArea area) => area == WorkspaceTimestampArea.Background ? BackgroundTimestamps : Timestamps;

    /// <summary>The tick-time track for a resident focus, following lane membership rather than focus identity.</summary>
    public SpanTrack<Timestamp> TimestampTrackForFocus(Focus focus)
    {
        ArgumentNullException.ThrowIfNull(focus);
        // Membership is decided by lane, so a focus present in a background lane always maps to
        // the background track.
        return IsBackgroundFocus(focus.Id) ? BackgroundTimestamps : Timestamps;
    }

    /// <summary>Optional 3D editor root. Null means no root focus has been assigned.</summary>
    public FocusId? RootFocusId { get; private set; }

    /// <summary>The current 3D editor root.</summary>
    public Focus? RootFocus => RootFocusId is FocusId id ? FindFocus(id) : null;

    /// <summary>
    /// The world's total length in storage ticks: the end of the story track, at least one
    /// 16-tick timestamp. Without timestamps the longest foreground lane decides.
    /// </summary>
    public int TimelineEnd
    {
        get
        {
            if (Timestamps.Items.Count > 0)
            {
                // SpanLength counts 16-tick timestamps, e.g. 5 gives 80 ticks; checked makes an
                // overflowing product throw OverflowException instead of wrapping, and the result
                // is never below 16.
                return Math.Max(16,
                    checked(Timestamps.SpanLength * 16));
            }

            // Without timestamps the longest foreground lane decides, with a floor of 16 ticks,
            // which is also the value for an empty track.
            return Lanes.Items.Count == 0
                ? 16
                : Math.Max(16, Lanes.Items.Max(lane => lane.Length));
        }
    }

    /// <summary>The end of the read-only background story time, independent of the foreground.</summary>
    public int BackgroundTimelineEnd
    {
        get
        {
            if (BackgroundTimestamps.Items.Count > 0)
            {
                // Same rule as TimelineEnd, applied only to the background tracks.
                return Math.Max(16,
                    checked(BackgroundTimestamps.SpanLength * 16));
            }

            return BackgroundLanes.Items.Count == 0
                ? 16
                : Math.Max(16, BackgroundLanes.Items.Max(lane => lane.Length));
        }
    }

    /// <summary>
    /// Shallow clone: lane and timestamp identities are retained, only the tracks are fresh.
    /// </summary>
    public WorkspaceManager CloneShallow()
    {
        var clone = new WorkspaceManager(Lanes.CloneShallow(), Timestamps.CloneShallow(), RootFocusId,
            BackgroundLanes.CloneShallow(), BackgroundTimestamps.CloneShallow());
        return CopyPaletteStateTo(clone);
    }

    /// <summary>
    /// Deep clone of the lane tracks: every lane, focus and connector is a new object, with
    /// connectors shared between their cloned endpoints. Timestamp tracks are cloned shallowly;
    /// FocusIds are preserved.
    /// </summary>
    public WorkspaceManager CloneDeep()
    {
        // One memo map serves both lane tracks, so a connector whose endpoints sit in foreground
        // and background lanes still becomes a single shared clone.
        var connectClones = new Dictionary<Guid, FocusConnect>();
        IdentityTrack<Lane> lanes = CloneLaneTrackDeep(Lanes, connectClones);
        IdentityTrack<Lane> background = CloneLaneTrackDeep(BackgroundLanes, connectClones);
        // Timestamps are only cloned shallowly here, so the clone and this manager still share
        // Timestamp objects.
        var clone = new WorkspaceManager(lanes, Timestamps.CloneShallow(), RootFocusId, background, BackgroundTimestamps.CloneShallow());
        return CopyPaletteStateTo(clone);
    }

    private WorkspaceManager CopyPaletteStateTo(WorkspaceManager clone)
    {
        clone.ActiveSceneTheme = ActiveSceneTheme;
        // Entries are copied into the clone's own list, so adding or removing colors later affects
        // only one manager.
        clone.CustomColors.AddRange(CustomColors);
        return clone;
    }

    /// <summary>
    /// Shallow clone in which the named focuses (and the lanes holding them) are replaced by
    /// their own shallow clones, so editing them never touches the original document.
    /// Unnamed focuses keep their identity.
    /// </summary>
    public WorkspaceManager CloneShallowWithFocusesIsolated(IReadOnlyCollection<FocusId> focusIds)
    {
        var clone = new WorkspaceManager(IsolateFocusesInLaneTrack(Lanes, focusIds), Timestamps.CloneShallow(), RootFocusId,
            IsolateFocusesInLaneTrack(BackgroundLanes, focusIds), BackgroundTimestamps.CloneShallow());
        return CopyPaletteStateTo(clone);
    }

    /// <summary>
    /// <see cref="CloneShallowWithFocusesIsolated(IReadOnlyCollection{FocusId})"/> plus the named
    /// connectors are replaced by fresh clones on every isolated focus that references them.
    /// Each named connector must belong to this workspace.
    /// </summary>
    public WorkspaceManager CloneShallowWithFocusesIsolated(IReadOnlyCollection<FocusId> focusIds, IReadOnlyCollection<FocusConnectId> connectIds)
    {
        WorkspaceManager clone = CloneShallowWithFocusesIsolated(focusIds);
        foreach (FocusConnectId connectId in connectIds)
        {
            // The connector is resolved in this workspace, not in the clone; FindConnect scans
            // only foreground outgoing lists, so a connector reachable only from background
            // focuses fails here.
            FocusConnect original = FindConnect(connectId)
                ?? throw new ArgumentException($"Connector '{connectId}' is not in the workspace.", nameof(connectIds));
            // One clone per connector id is shared by every isolated focus that references it, so
            // both endpoints see the same object.
            FocusConnect clonedConnect = original.CloneShallow();
            foreach (FocusId focusId in focusIds)
            {
                // FindFocus on the clone yields the isolated copy for a named focus; ids absent
                // from the workspace give null and are skipped.
                Focus? clonedFocus = clone.FindFocus(focusId);
                if (clonedFocus == null)
                {
                    continue;
                }

                // Unnamed focuses are never visited, so they keep pointing at the original
                // connector.
                if (clonedFocus.Outgoing.Contains(clonedConnect.Id.Value))
                {
                    clonedFocus.Outgoing.Replace(clonedFocus.Outgoing.GetById(clonedConnect.Id.Value), clonedConnect);
                }

                if (clonedFocus.Incoming.Contains(clonedConnect.Id.Value))
                {
                    clonedFocus.Incoming.Replace(clonedFocus.Incoming.GetById(clonedConnect.Id.Value), clonedConnect);
                }
            }
        }
        return clone;
    }

    private static IdentityTrack<Lane> IsolateFocusesInLaneTrack(IdentityTrack<Lane> source, IReadOnlyCollection<FocusId> focusIds)
    {
        IdentityTrack<Lane> lanes = source.CloneShallow();
        // Replace mutates the track inside the loop, so iteration runs over a snapshot list.
        foreach (Lane lane in lanes.Items.ToList())
        {
            // Only lanes that hold a named focus are cloned; all other lanes keep their original
            // identity in the new track.
            List<Focus> removed = lane.Focuses.Items.Where(focus => focusIds.Contains(focus.Id)).ToList();
            if (removed.Count == 0)
            {
                continue;
            }

            Lane cloned = lane.CloneShallow();
            foreach (Focus focus in removed)
            {
                // The lane clone is shallow, so the focus is looked up by id in the cloned lane's
                // own focus track and swapped there, leaving the original lane untouched.
                cloned.Focuses.Replace(cloned.Focuses.GetById(focus.Id.Value), focus.CloneShallow());
            }

            // The cloned track still holds the original lane object until this swap.
            lanes.Replace(lane, cloned);
        }

        return lanes;
    }

    /// <summary>A lane track deep-cloned: fresh lanes, focuses and connector objects (shared
    /// across endpoints via the per-clone connector map).</summary>
    private static IdentityTrack<Lane> CloneLaneTrackDeep(IdentityTrack<Lane> source, Dictionary<Guid, FocusConnect> connectClones)
    {
        IdentityTrack<Lane> lanes = source.CloneShallow();
        // Snapshot because lanes are replaced while iterating.
        foreach (Lane laneOriginal in lanes.Items.ToList())
        {
            Lane laneClone = laneOriginal.CloneShallow();
            // Snapshot of the cloned lane's focuses, since each one is replaced by its deep clone
            // during the loop.
            foreach (Focus focusOriginal in laneClone.Focuses.Items.ToList())
            {
                laneClone.Focuses.Replace(focusOriginal, CloneFocusDeep(focusOriginal, connectClones));
            }

            lanes.Replace(laneOriginal, laneClone);
        }

        return lanes;
    }

    /// <summary>
    /// Assigns the optional 3D root. AssignRootFocus is creation-only: once a root is
    /// established it cannot be reassigned. The root must belong to this workspace, must not
    /// be a Choice focus, and no foreground focus may start before it.
    /// </summary>
    public void AssignRootFocus(FocusId focusId)
    {
        // Once set, a second call always throws, even with the same id; ClearRootFocus is the only
        // way to reset it.
        if (RootFocusId != null)
        {
            throw new InvalidOperationException(
                "AssignRootFocus is creation-only: this workspace already has a root focus, and the root can never be reassigned once established.");
        }

        // The lookup includes background lanes, so a background focus can pass this check.
        Focus? root = FindFocus(focusId);
        if (root == null)
        {
            throw new ArgumentException("The root focus must belong to this workspace.", nameof(focusId));
        }

        if (root.Type == FocusType.Choice)
        {
            throw new ArgumentException("The story root cannot be a Choice focus.", nameof(focusId));
        }

        // Only foreground focuses are compared, and a strictly earlier start is rejected, so other
        // focuses may share the root's start.
        if (GetAllFocuses().Any(focus => focus.Start < root.Start))
        {
            throw new ArgumentException("No workspace focus may start before the root focus.", nameof(focusId));
        }

        RootFocusId = focusId;
    }

    /// <summary>Clears the root focus.</summary>
    public void ClearRootFocus() => RootFocusId = null;

    /// <summary>
    /// The pure graph view of the logical focus connectors: nodes flagged as Choice plus
    /// directed edges to their destination focus. Connector merge indices are not geometry at
    /// the connector; resolve them at each destination for tick math.
    /// </summary>
    public RootedFocusGraph CaptureFocusGraph()
    {
        List<Focus> all = GetAllFocuses();
        IEnumerable<FocusGraphNode> nodes = all.Select(focus =>
        {
            Guid id = focus.Id.Value;
            int start = focus.Start;
            int length = focus.Length;
            bool hasChoice = focus.Type == FocusType.Choice;
            FocusConnect? parent = focus.Incoming.Items.FirstOrDefault();
            // A focus's parent is the source of its first incoming connector only; a focus with no
            // incoming connector, such as the root, reports Guid.Empty as its parent.
            return new FocusGraphNode(id, start, length, hasChoice, parent != null ? parent.FromId!.Value : Guid.Empty);
        });

        IEnumerable<FocusGraphEdge> connections = all
            .SelectMany(focus => focus.Outgoing.Items)
            .DistinctBy(connection => connection.Id)
            .Select(connection => new FocusGraphEdge(
                connection.FromId!.Value,
                connection.ToId!.Value,
                connection.Id!.Value,
                connection.MergeOffset));
        // The graph gets the root id (null when none is assigned) and the foreground TimelineEnd;
        // background focuses never enter it.
        return new RootedFocusGraph(RootFocusId?.Value, TimelineEnd, nodes, connections);
    }

    /// <summary>
    /// Ids of the scene data held by the foreground focuses that the timeline includes.
    /// </summary>
    public IReadOnlySet<SceneId> SceneDataIdsForTimeline(Elvoro.AppDomain.Workspace.Timelines.TimelineView timeline)
    {
        ArgumentNullException.ThrowIfNull(timeline);
        return GetAllFocuses()
            .Where(focus => timeline.IncludedFocusIds.Contains(focus.Id))
            .SelectMany(focus => focus.GetSceneData())
            .Select(scene => scene.Id)
            .ToHashSet();
    }

    private static Focus CloneFocusDeep(Focus focus, Dictionary<Guid, FocusConnect> connectClones)
    {
        Focus clone = focus.CloneShallow();
        // Both lists are snapshotted before replacing entries in them.
        foreach (FocusConnect outgoing in clone.Outgoing.Items.ToList())
        {
            clone.Outgoing.Replace(outgoing, CloneConnect(outgoing, connectClones));
        }

        foreach (FocusConnect incoming in clone.Incoming.Items.ToList())
        {
            clone.Incoming.Replace(incoming, CloneConnect(incoming, connectClones));
        }

        return clone;
    }

    private static FocusConnect CloneConnect(FocusConnect connect, Dictionary<Guid, FocusConnect> connectClones)
    {
        // Memoized so the same connector reached from opposite endpoints keeps identity equality.
        if (connectClones.TryGetValue(connect.Id.Value, out FocusConnect? existing))
        {
            return existing;
        }

        FocusConnect clone = connect.CloneShallow();
        connectClones[connect.Id.Value] = clone;
        return clone;
    }


    /// <summary>
    /// All focuses across all foreground lanes — the editable graph. Background focuses are resident but not returned here.
    /// </summary>
    public List<Focus> GetAllFocuses()
    {
        // Distinct drops repeated entries, so a focus listed in more than one lane is returned
        // once.
        return Lanes.Items.SelectMany(b => b.Focuses.Items).Distinct().ToList();
    }

    /// <summary>Foreground plus background focuses.</summary>
    public List<Focus> GetAllFocusesIncludingBackground()
    {
        return AllLanes.SelectMany(b => b.Focuses.Items).Distinct().ToList();
    }

    /// <summary>Just the background focuses.</summary>
    public List<Focus> GetBackgroundFocuses()
    {
        return BackgroundLanes.Items.SelectMany(b => b.Focuses.Items).Distinct().ToList();
    }

    /// <summary>True when the focus lives on a background lane.</summary>
    public bool IsBackgroundFocus(FocusId focusId) =>
        BackgroundLanes.Items.Any(lane => lane.Focuses.Contains(focusId.Value));

    /// <summary>The background lane holding a background focus.</summary>
    public Elvoro.AppDomain.Workspace.Managers.Lane? FindBackgroundLaneOf(FocusId focusId) =>
        BackgroundLanes.Items.FirstOrDefault(lane => lane.Focuses.Contains(focusId.Value));

    public Focus? FindFocus(FocusId id)
    {
        // Searches foreground and background focuses by rebuilding the full list on every call, so
        // lookups in loops are linear each time.
        return GetAllFocusesIncludingBackground().FirstOrDefault(f => f.Id == id);
    }

    public FocusConnect? FindConnect(FocusConnectId id)
    {
        // Only foreground outgoing lists are searched, so a connector is found through its source
        // focus.
        return GetAllFocuses()
            .SelectMany(f => f.Outgoing.Items)
            .FirstOrDefault(c => c.Id == id);
    }

    /// <summary>
    /// The connectors whose BOTH endpoints are in the given focus set. Links to focuses outside
    /// the set are left out.
    /// </summary>
    public IReadOnlyList<FocusConnect> ConnectorsWithin(IReadOnlySet<FocusId> focusIds)
    {
        ArgumentNullException.ThrowIfNull(focusIds);
        // An empty set returns an empty list at once, without walking the focuses.
        if (focusIds.Count == 0)
        {
            return [];
        }

        return GetAllFocuses()
            .Where(focus => focusIds.Contains(focus.Id))
            .SelectMany(focus => focus.Outgoing.Items)
            .Where(connection => focusIds.Contains(connection.ToId))
            .ToList();
    }

    /// <summary>
    /// A connector's merge index ON ITS DESTINATION, resolved through the destination focus.
    /// </summary>
    public int MergeIndexOf(FocusConnect connect)
    {
        ArgumentNullException.ThrowIfNull(connect);
        // A connector whose destination is missing from both foreground and background throws
        // rather than returning a default index.
        Focus dest = FindFocus(connect.ToId)
            ?? throw new InvalidOperationException(
                $"Connector '{connect.Id}' targets focus '{connect.ToId}', which is not in the workspace.");
        return connect.MergeIndexIn(dest);
    }

    /// <summary>
    /// A focus has forward fork material iff at least one outgoing connector's destination
    /// merges later than the focus itself begins (merge index > start).
    /// </summary>
    public bool HasForwardSplit(Focus focus)
    {
        ArgumentNullException.ThrowIfNull(focus);
        // If any outgoing connector's destination is missing, this throws through MergeIndexOf
        // instead of returning false.
        return focus.Outgoing.Items.Any(connection => MergeIndexOf(connection) > focus.Start);
    }

    /// <summary>
    /// Whether <paramref name="branchIndex"/> is the focus's existing end and the focus already
    /// has forward fork material there.
    /// </summary>
    public bool IsExistingSplitAt(Focus focus, int branchIndex)
    {
        ArgumentNullException.ThrowIfNull(focus);
        // The existing end is Start + Length, e.g. start 32 with length 16 gives 48; any other
        // index returns false without checking connectors.
        return branchIndex == focus.Start + focus.Length && HasForwardSplit(focus);
    }
    public Dictionary<Guid, Focus> FocusesById()
    {
        // Foreground AND background focuses.
        return GetAllFocusesIncludingBackground().ToDictionary(f => f.Id.Value);
    }

    public List<WorkspaceScene> GetAllScenes()
    {
        return AllLanes.SelectMany(b => b.GetAllScenes()).Distinct().ToList();
    }

    /// <summary>
    /// The scaled index range of a timestamp on the story track.
    /// </summary>
    public HalfOpenRange GetTimestampIndexRange(Timestamp timestamp) => GetTimestampIndexRange(timestamp, WorkspaceTimestampArea.Story);

    /// <summary>The timestamp's range on the selected track, scaled by the track's space length.</summary>
    public HalfOpenRange GetTimestampIndexRange(Timestamp timestamp, WorkspaceTimestampArea area)
    {
        SpanTrack<Timestamp> track = TimestampTrack(area);
        int scale = track.SpaceLength;
        HalfOpenRange storage = track.GetRangeOf(timestamp);
        // Storage units are multiplied by the track's space length, e.g. storage start 2 and
        // length 3 with SpaceLength 16 give start 32 and length 48.
        return new HalfOpenRange(storage.Start * scale, storage.Length * scale);
    }

    /// <summary>
    /// Every scene on any foreground lane whose range overlaps the timestamp.
    /// </summary>
    public List<WorkspaceScene> GetScenesInTimestampSpan(Timestamp timestamp) => GetScenesInTimestampSpan(timestamp, WorkspaceTimestampArea.Story);

    /// <summary>
    /// Timestamp/scene collision in the selected timestamp space, over the foreground or
    /// background focuses accordingly.
    /// </summary>
    public List<WorkspaceScene> GetScenesInTimestampSpan(Timestamp timestamp, WorkspaceTimestampArea area)
    {
        IReadOnlyList<Focus> focuses = area == WorkspaceTimestampArea.Background ? GetBackgroundFocuses() : GetAllFocuses();
        return GetScenesInTimestampSpan(timestamp, area, focuses);
    }

    /// <summary>Same collision query over an explicit list of focuses.</summary>
    public List<WorkspaceScene> GetScenesInTimestampSpan(Timestamp timestamp, WorkspaceTimestampArea area, IReadOnlyList<Focus> focuses)
    {
        HalfOpenRange range = GetTimestampIndexRange(timestamp, area);
        var matches = new List<WorkspaceScene>();
        foreach (Focus focus in focuses)
        {
            foreach (WorkspaceScene scene in focus.Scenes.Items)
            {
                // Scene ranges are relative to their focus, so each is shifted by the focus start
                // before the overlap test against the world-space timestamp range.
                if (range.Overlaps(scene.Range.Shift(focus.Start)))
                {
                    matches.Add(scene);
                }
            }
        }

        return matches;
    }

    /// <summary>
    /// The scene's absolute storage range: its own range shifted by its focus's start.
    /// </summary>
    public HalfOpenRange GetSceneWorldRange(WorkspaceScene scene)
    {
        // Throws when no foreground or background focus holds the scene, rather than returning an
        // unshifted range.
        Focus owner = GetSceneFocus(scene) ?? throw new HighLevelValidateException("Scene is not in any focus.");
        return scene.Range.Shift(owner.Start);
    }

    public Focus? GetSceneFocus(WorkspaceScene scene)
    {
        return GetAllFocusesIncludingBackground().FirstOrDefault(c => c.Scenes.Contains(scene));
    }

    /// <summary>
    /// Finds the first focus holding each scene, gathering the focuses once instead of once
    /// per scene. Scenes held by no focus are omitted.
    /// </summary>
    public Dictionary<WorkspaceScene, Focus> GetSceneFocus(IReadOnlyList<WorkspaceScene> scenes)
    {
        // The focus list is built once here, so each scene costs one scan of it instead of a full
        // rebuild.
        List<Focus> allFocuses = GetAllFocusesIncludingBackground();
        var map = new Dictionary<WorkspaceScene, Focus>();
        foreach (WorkspaceScene scene in scenes)
        {
            // When a scene sits in several focuses, the first in foreground-then-background order
            // wins.
            Focus? focus = allFocuses.FirstOrDefault(candidate => candidate.Scenes.Contains(scene));
            if (focus != null)
            {
                map[scene] = focus;
            }
        }

        return map;
    }

    public List<SceneData> GetAllSceneData() => AllLanes.SelectMany(b => b.GetAllSceneData()).Distinct().ToList();

    public List<BaseTag> GetAllTags()
    {
        return AllLanes.SelectMany(b => b.GetAllTags()).Distinct().ToList();
    }

    public List<TagType> GetAllTagTypes() => AllLanes.SelectMany(b => b.GetAllTagTypes()).Distinct().ToList();

    /// <summary>
    /// Walks the document structure (timestamps, then lanes → focuses → scenes) for generic
    /// per-identity services.
    /// </summary>
    public IEnumerable<GridIdentity> GetAllItems()
    {
        // Story timestamps come first and background timestamps second, then lanes in AllLanes
        // order, each followed by its focuses and their scenes.
        foreach (Timestamp timestamp in Timestamps.Items)
        {
            yield return timestamp;
        }

        foreach (Timestamp backgroundTimestamp in BackgroundTimestamps.Items)
        {
            yield return backgroundTimestamp;
        }

        foreach (Lane lane in AllLanes)
        {
            yield return lane;
            foreach (Focus focus in lane.Focuses.Items)
            {
                yield return focus;
                foreach (WorkspaceScene scene in focus.Scenes.Items)
                {
                    yield return scene;
                }
            }
        }
    }
}
