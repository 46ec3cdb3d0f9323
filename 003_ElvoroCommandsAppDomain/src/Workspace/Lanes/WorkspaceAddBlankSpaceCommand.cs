/*
 * Inserts a number of blank spaces, 16 ticks each, at a tick position across a workspace, as one
 * group of smaller commands. PopulateCommands first adjusts the timestamp track, then, for each
 * lane long enough to reach the position, lengthens the lane, shifts later focuses, widens the
 * focus at the position, adds blank scene columns and pushes back incoming connection merge
 * offsets. Each child command looks up its target through resolveWorkspace when it runs, so the
 * same plan can run against the shadow clone from CreateShadowCommand.
 */
using Elvoro.AppDomain.Workspace;
using Elvoro.AppDomain.Workspace.Items.Focuses;
using Elvoro.AppDomain.Workspace.Items.Scenes.Presentation;
using Elvoro.AppDomain.Workspace.Managers;
using Elvoro.AppDomain.Workspace.Support.Properties;
using Elvoro.Commands.AppDomain.Workspace.Focuses;
using Elvoro.Core.CommandCore;
using Elvoro.Core.CommandCore.Segment;
using Elvoro.Core.CommandCore.Contiguous.Identity;
using Elvoro.Core.CommandCore.Contiguous.Span;
using Elvoro.Core.Geometry.Ranges;
using Elvoro.Core.Ids;
using Elvoro.Core.Structures.Tracks;
using Elvoro.Core.Support.Exceptions;
using Elvoro.Core.Support.Interfaces.Collections.Contiguous;

namespace Elvoro.Commands.AppDomain.Workspace.Lanes;

public class WorkspaceAddBlankSpaceCommand : GroupCommand
{
    /// <summary>
    /// Called again each time a workspace is needed rather than cached, so the shadow copy can swap
    /// in a cloned workspace.
    /// </summary>
    private Func<WorkspaceManager> resolveWorkspace;
    /// <summary>
    /// Measured in ticks, while timestamps are measured in spaces; InsertSpaceIndex converts
    /// between the two.
    /// </summary>
    private int insertIndex;
    private int spaceCount;
    /// <summary>
    /// Optional hint used when the position touches the edge of two focuses.
    /// </summary>
    private FocusId? focusAtInsertId;

    public WorkspaceAddBlankSpaceCommand(
        Func<WorkspaceManager> resolveWorkspace,
        int insertIndex,
        int spaceCount,
        FocusId? focusAtInsertId = null)
    {
        this.resolveWorkspace = resolveWorkspace;
        this.insertIndex = insertIndex;
        this.spaceCount = spaceCount;
        this.focusAtInsertId = focusAtInsertId;
    }

    public WorkspaceAddBlankSpaceCommand(
        WorkspaceManager workspace,
        int insertIndex,
        int spaceCount,
        FocusId? focusAtInsertId = null)
        : this(() => workspace, insertIndex, spaceCount, focusAtInsertId) { }

    protected override Command CreateShadowCommand()
    {
        // The clone is captured once, so every child command of the shadow works on the same copy.
        WorkspaceManager shadowWorkspace = ComputeIsolatedShadowClone();

        return new WorkspaceAddBlankSpaceCommand(
            () => shadowWorkspace,
            insertIndex,
            spaceCount,
            focusAtInsertId);
    }

    /// <summary>
    /// Collects each incoming connection whose merge offset will shift, plus both of its endpoint
    /// focuses, so the clone separates exactly those objects. If no connection is affected, a plain
    /// shallow clone is returned.
    /// </summary>
    internal WorkspaceManager ComputeIsolatedShadowClone()
    {
        WorkspaceManager sourceWorkspace = resolveWorkspace();
        HashSet<FocusId> focusIdsToIsolate = new();
        List<FocusConnectId> connectionIdsToIsolate = new();

        foreach (Lane lane in sourceWorkspace.Lanes.Items
                     .Where(LaneReachesInsertIndex))
        {
            Focus? focusAtInsert = FocusContainingInsertIndex(lane);

            if (focusAtInsert is null)
            {
                continue;
            }

            foreach (FocusConnect connection in AffectedIncomingConnections(focusAtInsert))
            {
                connectionIdsToIsolate.Add(connection.Id);
                focusIdsToIsolate.Add(connection.FromId);
                focusIdsToIsolate.Add(focusAtInsert.Id);
            }
        }

        return connectionIdsToIsolate.Count == 0
            ? sourceWorkspace.CloneShallow()
            : sourceWorkspace.CloneShallowWithFocusesIsolated(focusIdsToIsolate, connectionIdsToIsolate);
    }

    protected override void ValidateAdmission()
    {
        base.ValidateAdmission();

        if (insertIndex < 0)
        {
            throw new HighLevelValidateException("Insert index is out of bounds.");
        }

        if (spaceCount < 0)
        {
            throw new HighLevelValidateException("Space count cannot be negative.");
        }

        // Zero passes validation, but HasGroupWork then reports nothing to do.
        if (spaceCount > 18_750)
        {
            throw new HighLevelValidateException(
                "Space count exceeds the maximum representable workspace length.");
        }
    }

    /// <summary>
    /// With no lane reaching the position, timestamps alone still justify running, since
    /// AddTimestampChange edits them regardless of lanes.
    /// </summary>
    protected override bool HasGroupWork()
    {
        if (spaceCount <= 0)
        {
            return false;
        }

        WorkspaceManager workspace = resolveWorkspace();

        return workspace.Lanes.Items.Any(LaneReachesInsertIndex)
            || workspace.Timestamps.Items.Count > 0;
    }

    protected override void PopulateCommands()
    {
        WorkspaceManager workspace = resolveWorkspace();
        // For example, 3 spaces give 48 ticks.
        int ticksToAdd = spaceCount * 16;
        // Read before any child command is added, so the end-of-timeline check below sees the
        // original end.
        int timelineEnd = workspace.TimelineEnd;

        AddTimestampChange(workspace);

        // Remembers the lanes handled in the loop, so the end-of-timeline pass does not extend
        // them a second time.
        HashSet<Guid> reachedLaneIds = new();

        foreach (Lane lane in workspace.Lanes.Items
                     .Where(LaneReachesInsertIndex)
                     .ToList())
        {
            reachedLaneIds.Add(lane.Id.Value);

            AddCommand(new IdentityResizeCommand<Lane>(
                () => resolveWorkspace().Lanes,
                lane.Id.Value,
                lane.Length + ticksToAdd));

            Focus? focusAtInsert = FocusContainingInsertIndex(lane);
            // With no focus at the position, every focus starting at or after it moves; otherwise
            // only the focuses after the one at the position move, since that focus grows instead.
            List<Focus> focusesToMove = focusAtInsert is null
                ? lane.Focuses.Items
                    .Where(focus => focus.Start >= insertIndex)
                    .ToList()
                : lane.Focuses.GetAllNext(focusAtInsert).ToList();

            if (focusesToMove.Count > 0)
            {
                List<Guid> focusIds = focusesToMove
                    .Select(focus => focus.Id.Value)
                    .ToList();
                // The chosen focuses move as one block whose new start is the first listed focus
                // shifted by ticksToAdd.
                int targetStart = focusesToMove[0].Start + ticksToAdd;

                AddCommand(new SegmentMoveCommand<Focus>(
                    () => ResolveLane(lane.Id).Focuses,
                    focusIds,
                    targetStart));
            }

            if (focusAtInsert is null)
            {
                continue;
            }

            // Converts the tick offset into a column index, e.g. a focus starting at 32 with
            // SpaceLength 16 and insertIndex 64 gives column 2.
            int relativeIndex = (insertIndex - focusAtInsert.Start) / focusAtInsert.SpaceLength;
            HalfOpenRange columnRange = new(relativeIndex, spaceCount);

            AddCommand(new SegmentResizeCommand<Focus>(
                () => ResolveLane(lane.Id).Focuses,
                focusAtInsert.Id.Value,
                focusAtInsert.Length + ticksToAdd));

            AddCommand(new AddBlankSpaceCommand<WorkspaceScene>(
                () => ResolveLane(lane.Id).Focuses.GetById(focusAtInsert.Id.Value).Scenes,
                columnRange));

            foreach (FocusConnect connection in AffectedIncomingConnections(focusAtInsert))
            {
                AddCommand(new SetFocusConnectMergeOffsetCommand(
                    resolveWorkspace,
                    connection.Id,
                    connection.MergeOffset + ticksToAdd));
            }
        }

        // At or past the timeline end, lanes too short to be reached are still lengthened when a
        // focus ends exactly at the old end and has no outgoing connections.
        if (insertIndex >= timelineEnd)
        {
            foreach (Lane lane in workspace.Lanes.Items
                         .Where(lane => !reachedLaneIds.Contains(lane.Id.Value)))
            {
                foreach (Focus focus in lane.Focuses.Items
                             .Where(focus => focus.Outgoing.Items.Count == 0
                                 && focus.Start + focus.Length == timelineEnd))
                {
                    AddCommand(new IdentityResizeCommand<Lane>(
                        () => resolveWorkspace().Lanes,
                        lane.Id.Value,
                        lane.Length + ticksToAdd));

                    AddCommand(new SegmentResizeCommand<Focus>(
                        () => ResolveLane(lane.Id).Focuses,
                        focus.Id.Value,
                        focus.Length + ticksToAdd));
                }
            }
        }
    }

    /// <summary>
    /// Selects connections merging at or after the position, relative to the focus start: with
    /// Start 32 and insertIndex 64 the local index is 32, so an offset of 40 moves and one of 20
    /// stays.
    /// </summary>
    private IEnumerable<FocusConnect> AffectedIncomingConnections(Focus focusAtInsert)
    {
        int localInsertIndex = insertIndex - focusAtInsert.Start;

        return focusAtInsert.Incoming.Items
            .Where(connection => connection.MergeOffset >= localInsertIndex);
    }

    private Lane ResolveLane(LaneId laneId)
    {
        WorkspaceManager workspace = resolveWorkspace();

        return workspace.Lanes.GetById(laneId.Value);
    }

    /// <summary>
    /// Inclusive, so a lane whose length equals insertIndex counts as reached and grows at its end.
    /// </summary>
    private bool LaneReachesInsertIndex(Lane lane)
    {
        return insertIndex <= lane.Length;
    }

    private int InsertSpaceIndex => insertIndex / 16;

    /// <summary>
    /// A timestamp strictly containing the space index grows; otherwise a new blank timestamp is
    /// inserted at that boundary. With lengths 4 and 4 (ranges [0,4) and [4,8)), space index 2
    /// grows the first, index 4 inserts at position 1, and index 8 appends at position 2.
    /// </summary>
    private void AddTimestampChange(WorkspaceManager workspace)
    {
        var timestamps = workspace.Timestamps;

        if (timestamps.Items.Count == 0)
        {
            return;
        }

        int spaceIndex = InsertSpaceIndex;
        var timestampAtInsert = timestamps.Items.FirstOrDefault(timestamp =>
        {
            HalfOpenRange range = timestamps.GetRangeOf(timestamp);

            // Both comparisons are strict, so an index that lands exactly on a timestamp's start
            // is treated as a boundary, not as inside.
            return range.Start < spaceIndex && spaceIndex < range.Start + range.Length;
        });

        if (timestampAtInsert is not null)
        {
            AddCommand(new SpanResizeCommand<Timestamp>(
                () => resolveWorkspace().Timestamps,
                timestampAtInsert.Id.Value,
                timestampAtInsert.Length + spaceCount));

            return;
        }

        var timestampAtBoundary = timestamps.Items.FirstOrDefault(
            timestamp => timestamps.GetRangeOf(timestamp).Start == spaceIndex);
        // If no timestamp starts at the index, the new one is added after all the others.
        int trackIndex = timestampAtBoundary is null
            ? timestamps.Items.Count
            : timestamps.IndexOf(timestampAtBoundary);

        AddCommand(new SpanAddCommand<Timestamp>(
            () => resolveWorkspace().Timestamps,
            [new Timestamp(TimestampId.New(), spaceCount, new ItemColor(), string.Empty)],
            trackIndex));
    }

    /// <summary>
    /// The preferred focus is accepted even when the position equals its end. Otherwise the focus
    /// whose half-open range holds the position wins, and failing that, the latest-starting
    /// nonempty focus that ends exactly at the position.
    /// </summary>
    private Focus? FocusContainingInsertIndex(Lane lane)
    {
        if (focusAtInsertId is FocusId preferredId)
        {
            Focus? preferred = lane.Focuses.Items.FirstOrDefault(
                focus => focus.Id == preferredId);

            if (preferred is not null
                && preferred.Start <= insertIndex
                && insertIndex <= preferred.Start + preferred.Length)
            {
                return preferred;
            }
        }

        Focus? containing = lane.Focuses.Items.FirstOrDefault(
            focus => focus.Start <= insertIndex && insertIndex < focus.Start + focus.Length);

        return containing ?? lane.Focuses.Items
            .Where(focus => focus.Start < insertIndex
                && focus.Start + focus.Length == insertIndex)
            .OrderByDescending(focus => focus.Start)
            .FirstOrDefault();
    }
}
