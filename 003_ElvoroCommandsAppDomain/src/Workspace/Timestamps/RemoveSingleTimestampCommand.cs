/*
 * Removes a timestamp in one grouped step. Validation first checks that the timestamp id resolves
 * on the chosen row, then that its index region holds no scene and is fully inside at most one
 * focus per lane. PopulateCommands then queues child commands for each lane reaching past the
 * region start: shrink or drop the focus that covers the region, pull back its incoming merge
 * offsets, shift later focuses left, and resize or delete the lane. The timestamp span is removed
 * last. Child commands find their targets through closures over ids, so they act on whichever
 * manager `_resolveManager` returns when they run.
 */
#region

using System;
using System.Collections.Generic;
using System.Linq;
using Elvoro.AppDomain.Workspace;
using Elvoro.AppDomain.Workspace.Items.Focuses;
using Elvoro.AppDomain.Workspace.Items.Scenes.Presentation;
using Elvoro.AppDomain.Workspace.Managers;
using Elvoro.AppDomain.Workspace.Support.Enums;
using Elvoro.Commands.AppDomain.Workspace.Focuses;
using Elvoro.Commands.AppDomain.Workspace.Lanes.DirectLane;
using Elvoro.Core.CommandCore;
using Elvoro.Core.CommandCore.Contiguous.Identity;
using Elvoro.Core.CommandCore.Contiguous.Span;
using Elvoro.Core.CommandCore.Segment;
using Elvoro.Core.Geometry.Ranges;
using Elvoro.Core.Ids;
using Elvoro.Core.Structures.Tracks;
using Elvoro.Core.Support.Exceptions;

#endregion

namespace Elvoro.Commands.AppDomain.Workspace.Timestamps;

/// <summary>
/// Removes one timestamp along with the time its region occupies: the timestamp and the lane and focus
/// segments covering that region are removed in a single undoable step, with downstream content shifting
/// back. A timestamp whose region still holds any scene cannot be removed.
/// </summary>
internal sealed class RemoveSingleTimestampCommand : GroupCommand
{
    /// <summary>
    /// Held as a function rather than a manager so that the shadow copy can point every child
    /// command at a cloned manager instead of the live one.
    /// </summary>
    private readonly Func<WorkspaceManager> _resolveManager;
    private readonly TimestampId _timestampId;
    private readonly WorkspaceTimestampArea _area;

    /// <summary>
    /// Creates a remove-single-timestamp command.
    /// </summary>
    /// <param name="resolveManager">Resolves the owning workspace manager.</param>
    /// <param name="timestampId">The timestamp to remove.</param>
    /// <param name="area">Whether the timestamp lives on the background row or the only-time row.</param>
    public RemoveSingleTimestampCommand(Func<WorkspaceManager> resolveManager, TimestampId timestampId, WorkspaceTimestampArea area)
    {
        _resolveManager = resolveManager;
        _timestampId = timestampId;
        _area = area;
    }

    /// <inheritdoc />
    protected override Command CreateShadowCommand()
    {
        // The clone is taken once and captured, so every resolution inside the shadow command
        // returns that same copy.
        WorkspaceManager shadowManager = _resolveManager().CloneDeep();
        return new RemoveSingleTimestampCommand(() => shadowManager, _timestampId, _area);
    }

    private SpanTrack<Timestamp> ResolveTrack() => _resolveManager().TimestampTrack(_area);

    /// <inheritdoc />
    protected override void ValidateResolution()
    {
        base.ValidateResolution();
        // The returned timestamp is discarded; only the lookup by id matters here.
        ResolveTrack().GetById(_timestampId.Value);
    }

    /// <inheritdoc />
    protected override void ValidateAdmission()
    {
        base.ValidateAdmission();

        WorkspaceManager manager = _resolveManager();
        Timestamp timestamp = manager.TimestampTrack(_area).GetById(_timestampId.Value);
        HalfOpenRange region = manager.GetTimestampIndexRange(timestamp, _area);
        int removedLength = region.Length;

        // Scenes are looked up across every focus of the row in question, not just the focus that
        // overlaps the region.
        if (RegionHoldsScene(manager, region))
        {
            throw new HighLevelValidateException("Cannot remove a timestamp that still contains scenes. Empty the timestamp first.");
        }

        foreach (Lane lane in Lanes(manager).Items)
        {
            // Per lane the region must fall entirely inside a single focus or touch none at all,
            // so later steps can handle one contiguous cut.
            List<Focus> overlapping = lane.Focuses.Items.Where(focus => focus.Range.Overlaps(region)).ToList();
            if (overlapping.Count > 1)
            {
                throw new HighLevelValidateException("Cannot remove a timestamp whose region is split across more than one focus in a lane.");
            }

            if (overlapping.Count != 1)
            {
                continue;
            }

            Focus focus = overlapping[0];
            if (!focus.Range.Contains(region))
            {
                throw new HighLevelValidateException("Cannot remove a timestamp whose region is only partially covered by a focus.");
            }

            // A focus exactly as long as the removed region would disappear entirely. This is
            // allowed only on the background row, where PopulateCommands removes that focus
            // outright.
            if (focus.Length == removedLength && _area != WorkspaceTimestampArea.Background)
            {
                throw new HighLevelValidateException("Cannot remove a timestamp that would empty a focus entirely.");
            }
        }
    }

    /// <inheritdoc />
    protected override void PopulateCommands()
    {
        WorkspaceManager manager = _resolveManager();
        SpanTrack<Timestamp> timestamps = manager.TimestampTrack(_area);
        IdentityTrack<Lane> lanes = Lanes(manager);
        Timestamp timestamp = timestamps.GetById(_timestampId.Value);
        int spaceLength = timestamps.SpaceLength;
        HalfOpenRange region = manager.GetTimestampIndexRange(timestamp, _area);
        int removedLength = region.Length;
        int timestampLength = timestamp.Length;

        // Lanes that end at or before the region start lose nothing and are skipped. The list is
        // copied before commands are queued.
        foreach (Lane lane in lanes.Items.Where(candidate => candidate.Length > region.Start).ToList())
        {
            LaneId laneId = lane.Id;
            // Admission has ensured that at most one focus overlaps the region, so the first match
            // is the only one.
            Focus? overlappingFocus = lane.Focuses.Items.FirstOrDefault(focus => focus.Range.Overlaps(region));

            if (overlappingFocus != null)
            {
                FocusId focusId = overlappingFocus.Id;

                if (overlappingFocus.Length == removedLength)
                {
                    AddCommand(new SegmentRemoveCommand<Focus>(() => ResolveLane(laneId).Focuses, new[] { focusId.Value }));
                }
                else
                {
                    int localStart = region.Start - overlappingFocus.Start;
                    // Scenes are addressed in slots of `spaceLength`. For example, a region
                    // starting at 30 in a focus starting at 10 with `spaceLength` 10 gives
                    // `localStart` 20 and slot 2, and `timestampLength` slots are cleared from
                    // there.
                    int sceneIndex = localStart / spaceLength;
                    AddCommand(new RemoveBlankSpaceCommand<WorkspaceScene>(() => ResolveFocus(laneId, focusId).Scenes, new HalfOpenRange(sceneIndex, timestampLength)));
                    AddCommand(new SegmentResizeCommand<Focus>(() => ResolveLane(laneId).Focuses, focusId.Value, overlappingFocus.Length - removedLength));

                    // Incoming connections at or beyond the cut point shift back and stay within the resized focus.
                    int cutEnd = localStart + removedLength;
                    // This is the resized focus length minus its own `SpaceLength`. For example, a
                    // length of 50 with 20 removed and `SpaceLength` 10 caps offsets at 20.
                    int mergeLimit = (overlappingFocus.Length - removedLength) - overlappingFocus.SpaceLength;
                    foreach (FocusConnect connection in overlappingFocus.Incoming.Items.Where(connection => connection.MergeOffset >= localStart))
                    {
                        // With `localStart` 20 and 20 removed, `cutEnd` is 40. An offset of 25
                        // falls inside the cut and snaps to 20. An offset of 45 shifts to 25 and
                        // is then capped by the limit.
                        int newMergeOffset = Math.Min(connection.MergeOffset < cutEnd ? localStart : connection.MergeOffset - removedLength, mergeLimit);
                        // Unchanged offsets produce no command.
                        if (newMergeOffset != connection.MergeOffset)
                        {
                            AddCommand(new SetFocusConnectMergeOffsetCommand(_resolveManager, connection.Id, newMergeOffset));
                        }
                    }
                }

                // Shift the focuses after the removed region leftwards to close the gap.
                IReadOnlyList<Focus> nextFocuses = lane.Focuses.GetAllNext(overlappingFocus);
                if (nextFocuses.Count > 0)
                {
                    // All following focuses move as one block, so the target is the first one's
                    // start pulled back by the removed length.
                    AddCommand(new SegmentMoveCommand<Focus>(() => ResolveLane(laneId).Focuses, nextFocuses.Select(focus => focus.Id.Value).ToList(), nextFocuses[0].Start - removedLength));
                }
            }
            else
            {
                // Without an overlap, only focuses starting at or after the region end shift. They
                // are sorted so that index 0 is the earliest.
                List<Focus> followingFocuses = lane.Focuses.Items.Where(focus => focus.Start >= region.End).OrderBy(focus => focus.Start).ToList();
                if (followingFocuses.Count > 0)
                {
                    AddCommand(new SegmentMoveCommand<Focus>(() => ResolveLane(laneId).Focuses, followingFocuses.Select(focus => focus.Id.Value).ToList(), followingFocuses[0].Start - removedLength));
                }
            }

            // Only the part of the region inside the lane counts. For example, a lane of length 35
            // with region [30,50) loses 5 and keeps 30.
            int laneRemoved = Math.Min(region.End, lane.Length) - region.Start;
            int laneRemaining = lane.Length - laneRemoved;
            // A background lane left with no length is deleted. Every other lane is resized to its
            // remaining length.
            if (laneRemaining == 0 && _area == WorkspaceTimestampArea.Background)
            {
                AddCommand(new RemoveBackgroundLaneCommand(_resolveManager, new[] { laneId }));
            }
            else
            {
                AddCommand(new IdentityResizeCommand<Lane>(() => Lanes(_resolveManager()), laneId.Value, laneRemaining));
            }
        }

        // The timestamp itself is removed after all lane and focus adjustments have been queued.
        AddCommand(new SpanRemoveCommand<Timestamp>(() => _resolveManager().TimestampTrack(_area), new[] { _timestampId.Value }));
    }

    /// <inheritdoc />
    protected override void PrepareUndo()
    {
    }

    /// <summary>
    /// Scene ranges are relative to their focus, so they are shifted by the focus start into the
    /// row's index space before the overlap test.
    /// </summary>
    private bool RegionHoldsScene(WorkspaceManager manager, HalfOpenRange region)
    {
        IEnumerable<Focus> focuses = _area == WorkspaceTimestampArea.Background ? manager.GetBackgroundFocuses() : manager.GetAllFocuses();
        return focuses.Any(focus => focus.Scenes.Items.Any(scene => region.Overlaps(scene.Range.Shift(focus.Start))));
    }

    /// <summary>
    /// The row chosen at construction decides which lane track every validation and child command
    /// uses.
    /// </summary>
    private IdentityTrack<Lane> Lanes(WorkspaceManager manager) => _area == WorkspaceTimestampArea.Background ? manager.BackgroundLanes : manager.Lanes;

    private Lane ResolveLane(LaneId laneId) => Lanes(_resolveManager()).GetById(laneId.Value);

    private Focus ResolveFocus(LaneId laneId, FocusId focusId) => ResolveLane(laneId).Focuses.GetById(focusId.Value);
}
