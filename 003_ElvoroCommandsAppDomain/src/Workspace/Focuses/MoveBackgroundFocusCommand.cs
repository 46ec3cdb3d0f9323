/*
 * Moves a block of background focuses from one lane to an existing lane or to a newly created one,
 * by running a group of subcommands. The public constructors reduce their inputs to lane ids,
 * focus ids, a start and a spare lane, and pass them to one private constructor. The workspace is
 * reached through a resolver, so a shadow copy can run the same steps against a deep clone.
 * Validation checks that the source lane, its focuses and any chosen target lane exist, and undo
 * preparation looks the focuses up in the target lane. PopulateCommands queues these steps in
 * order: extend the timestamps, grow or add the target lane, move the block, and remove an emptied
 * source lane.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Elvoro.AppDomain.Workspace;
using Elvoro.AppDomain.Workspace.Managers;
using Elvoro.Commands.AppDomain.Workspace.Lanes.DirectLane;
using Elvoro.Commands.AppDomain.Workspace.Timestamps;
using Elvoro.Core.CommandCore;
using Elvoro.Core.CommandCore.Contiguous.Identity;
using Elvoro.Core.CommandCore.Segment;
using Elvoro.Core.Ids;
using Elvoro.Core.Support.Exceptions;

namespace Elvoro.Commands.AppDomain.Workspace.Focuses;

/// <summary>
/// Moves one selected background focus or a contiguous block of selected background focuses to a different background lane.
/// </summary>
/// <remarks>
/// CtorCreates: newLane
/// </remarks>
public sealed class MoveBackgroundFocusCommand : GroupCommand
{
    private readonly IReadOnlyList<FocusId> _focusIds;
    private readonly LaneId _sourceLaneId;
    /// <summary>
    /// When this is null, a new lane is added at _targetLaneInsertIndex. Each public constructor
    /// sets exactly one of these two fields.
    /// </summary>
    private readonly LaneId? _targetLaneId;
    private readonly int? _targetLaneInsertIndex;
    private readonly int _newStart;
    /// <summary>
    /// Every constructor builds this lane, even when an existing target is given. It joins the
    /// workspace only when _targetLaneId is null.
    /// </summary>
    [CreationOwned]
    private readonly Lane _newLane;
    /// <summary>
    /// The workspace is resolved on each call rather than stored, so the shadow command can point
    /// its resolver at a cloned workspace.
    /// </summary>
    private readonly Func<WorkspaceManager> _resolveWorkspace;

    public MoveBackgroundFocusCommand(
        WorkspaceManager workspace,
        Lane sourceLane,
        Lane targetLane,
        Focus focus,
        int newStart)
        : this(workspace, sourceLane, targetLane, new[] { focus }, newStart)
    {
    }

    /// <summary>
    /// The spare lane's length is the larger of the target length and the block's end. For example,
    /// a target of length 10, newStart 8 and an extent of 5 give Max(10, 13) = 13. Arguments are
    /// evaluated left to right, so GetFocusIds rejects a null or empty list before GetMovedExtent
    /// runs.
    /// </summary>
    public MoveBackgroundFocusCommand(
        WorkspaceManager workspace,
        Lane sourceLane,
        Lane targetLane,
        IReadOnlyList<Focus> focuses,
        int newStart)
        : this(
            () => workspace,
            sourceLane.Id,
            targetLane.Id,
            null,
            GetFocusIds(focuses),
            newStart,
            new Lane(Math.Max(targetLane.Length, newStart + GetMovedExtent(focuses))))
    {
    }

    /// <summary>
    /// The new lane is sized from the background timeline end instead of from an existing target's
    /// length.
    /// </summary>
    public MoveBackgroundFocusCommand(
        WorkspaceManager workspace,
        Lane sourceLane,
        IReadOnlyList<Focus> focuses,
        int targetLaneInsertIndex,
        int newStart)
        : this(
            () => workspace,
            sourceLane.Id,
            null,
            targetLaneInsertIndex,
            GetFocusIds(focuses),
            newStart,
            new Lane(Math.Max(workspace.BackgroundTimelineEnd, newStart + GetMovedExtent(focuses))))
    {
    }

    public MoveBackgroundFocusCommand(
        WorkspaceManager workspace,
        Lane sourceLane,
        Focus focus,
        int targetLaneInsertIndex,
        int newStart)
        : this(
            () => workspace,
            sourceLane.Id,
            null,
            targetLaneInsertIndex,
            new[] { focus.Id },
            newStart,
            new Lane(Math.Max(workspace.BackgroundTimelineEnd, newStart + focus.Length)))
    {
    }

    private MoveBackgroundFocusCommand(
        Func<WorkspaceManager> resolveWorkspace,
        LaneId sourceLaneId,
        LaneId? targetLaneId,
        int? targetLaneInsertIndex,
        IReadOnlyList<FocusId> focusIds,
        int newStart,
        Lane newLane)
    {
        _resolveWorkspace = resolveWorkspace;
        _sourceLaneId = sourceLaneId;
        _targetLaneId = targetLaneId;
        _targetLaneInsertIndex = targetLaneInsertIndex;
        _focusIds = focusIds;
        _newStart = newStart;
        _newLane = newLane;
    }

    /// <summary>
    /// Rejecting a null or empty list here keeps Min and Max in GetMovedExtent off an empty
    /// sequence. The ids are copied into a new list.
    /// </summary>
    private static IReadOnlyList<FocusId> GetFocusIds(IReadOnlyList<Focus> focuses)
    {
        ArgumentNullException.ThrowIfNull(focuses);

        if (focuses.Count == 0)
        {
            throw new ArgumentException("At least one background focus is required.", nameof(focuses));
        }

        return focuses.Select(focus => focus.Id).ToList();
    }

    private static int GetMovedExtent(IReadOnlyList<Focus> focuses)
    {
        // The extent runs from the earliest start to the farthest end, including any gaps. For
        // example, focuses at start 4 with length 3 and start 10 with length 2 give 3 and 8, so
        // the extent is 8.
        var firstStart = focuses.Min(focus => focus.Start);
        return focuses.Max(focus => focus.Start - firstStart + focus.Length);
    }

    protected override Command CreateShadowCommand()
    {
        // The workspace is cloned deeply and the spare lane shallowly. The focus id list is shared
        // with the shadow.
        var workspaceClone = _resolveWorkspace().CloneDeep();
        var newLaneClone = _newLane.CloneShallow();
        return new MoveBackgroundFocusCommand(
            () => workspaceClone,
            _sourceLaneId,
            _targetLaneId,
            _targetLaneInsertIndex,
            _focusIds,
            _newStart,
            newLaneClone);
    }

    protected override void ValidateResolution()
    {
        base.ValidateResolution();

        var workspace = _resolveWorkspace();
        var sourceLane = workspace.BackgroundLanes.Items.FirstOrDefault(lane => lane.Id == _sourceLaneId)
            ?? throw new HighLevelValidateException("The source background lane no longer exists.");

        // The result is discarded; the call serves only as a lookup of every moved focus id in the
        // source lane.
        _ = sourceLane.Focuses.GetItems(_focusIds.Select(id => id.Value).ToList());

        // This is checked only when an existing target was chosen, because a new lane is not in
        // the workspace yet.
        if (_targetLaneId is { } targetId && workspace.BackgroundLanes.Items.All(lane => lane.Id != targetId))
        {
            throw new HighLevelValidateException("The target background lane no longer exists.");
        }
    }

    protected override void PrepareUndo()
    {
        base.PrepareUndo();

        var workspace = _resolveWorkspace();
        // After the move, the focuses live in the target lane, which is the new lane when no
        // target id was given.
        var targetLaneId = _targetLaneId ?? _newLane.Id;
        var targetLane = workspace.BackgroundLanes.Items.FirstOrDefault(lane => lane.Id == targetLaneId)
            ?? throw new HighLevelValidateException("The target background lane no longer exists.");

        _ = targetLane.Focuses.GetItems(_focusIds.Select(id => id.Value).ToList());
    }

    /// <summary>
    /// The background timestamps grow to cover the moved block first; the target lane is then
    /// grown or created, the block moves as one, and a source lane the move leaves empty is
    /// removed.
    /// </summary>
    protected override void PopulateCommands()
    {
        var workspace = _resolveWorkspace();
        var sourceLane = workspace.BackgroundLanes.GetById(_sourceLaneId.Value);
        var focuses = sourceLane.Focuses.GetItems(_focusIds.Select(id => id.Value).ToList());
        // The end is recomputed from the focuses' current positions. For example, newStart 8 with
        // an extent of 5 gives 13.
        var requiredEnd = _newStart + GetMovedExtent(focuses);

        // Taking the larger of the two ends means the timestamps are never shortened.
        AddCommand(new EnsureBackgroundTimestampExtentCommand(
            workspace,
            Math.Max(workspace.BackgroundTimelineEnd, requiredEnd)));

        LaneId targetLaneId;
        if (_targetLaneId is { } existingTargetId)
        {
            targetLaneId = existingTargetId;
            var targetLane = workspace.BackgroundLanes.GetById(targetLaneId.Value);
            // An existing lane is only grown, never shrunk, to take the block.
            if (targetLane.Length < requiredEnd)
            {
                AddCommand(new IdentityResizeCommand<Lane>(
                    () => _resolveWorkspace().BackgroundLanes,
                    targetLaneId.Value,
                    requiredEnd));
            }
        }
        else
        {
            AddCommand(new AddBackgroundLaneCommand(_resolveWorkspace, [_newLane], _targetLaneInsertIndex));
            targetLaneId = _newLane.Id;
        }

        // The target lane is looked up when the move runs, because a new lane exists only after
        // the add above.
        AddCommand(new SegmentMoveCommand<Focus>(
            () => _resolveWorkspace().BackgroundLanes.GetById(_sourceLaneId.Value).Focuses,
            () => _resolveWorkspace().BackgroundLanes.GetById(targetLaneId.Value).Focuses,
            _focusIds.Select(id => id.Value).ToList(),
            _newStart,
            null));

        // The source lane's count is read before any queued command runs. Equal counts mean every
        // focus in the lane is being moved, so the lane would be left empty. A move within the
        // same lane never removes it.
        if (targetLaneId != _sourceLaneId && sourceLane.Focuses.Items.Count == _focusIds.Count)
        {
            AddCommand(new RemoveBackgroundLaneCommand(_resolveWorkspace, [_sourceLaneId]));
        }
    }
}
