/*
 * Moves a set of focuses out of one lane into a new lane inserted at a given position in the
 * workspace's lane list, placing them from a given start. The new lane is built when the command
 * is constructed, from the workspace's current TimelineEnd, so its id is known before anything
 * runs. The children run in order: the lane is added first, then the focuses are moved into it by
 * looking it up by id. The shadow copy uses a shallow workspace clone with the moved focuses
 * isolated and a shallow clone of the new lane.
 */
using Elvoro.AppDomain.Workspace;
using Elvoro.Commands.AppDomain.Workspace.Lanes.DirectLane;
using Elvoro.Core.CommandCore;
using Elvoro.Core.CommandCore.Segment;
using Elvoro.Core.Ids;
using Elvoro.Core.Support.Exceptions;

namespace Elvoro.Commands.AppDomain.Workspace.Focuses;

public sealed partial class MoveFocusToNewLaneCommand : GroupCommand
{
    private readonly IReadOnlyList<FocusId> _focusIds;
    private readonly int _laneInsertIndex;

    /// <summary>
    /// Built once at construction rather than in PopulateCommands; the shadow copy receives a
    /// shallow clone of it instead.
    /// </summary>
    [CreationOwned]
    private readonly Managers.Lane _newLane;

    private readonly int _newStart;
    private readonly LaneId _sourceLaneId;
    private readonly Func<WorkspaceManager> _resolveWorkspace;

    public MoveFocusToNewLaneCommand(
        WorkspaceManager workspace,
        Managers.Lane sourceLane,
        IReadOnlyList<Managers.Focus> focuses,
        int laneInsertIndex,
        int newStart
    )
        : this(
            () => workspace,
            sourceLane.Id,
            focuses.Select(f => f.Id).ToList(),
            laneInsertIndex,
            newStart,
            new Managers.Lane(workspace.TimelineEnd)
        ) { }

    /// <summary>
    /// resolveSource and resolveWorkspace are each invoked once here, at construction, to take the
    /// source lane id and the TimelineEnd for the new lane.
    /// </summary>
    public MoveFocusToNewLaneCommand(
        Func<WorkspaceManager> resolveWorkspace,
        Func<Managers.Lane> resolveSource,
        IReadOnlyList<FocusId> focusIds,
        int laneInsertIndex,
        int newStart
    )
        : this(
            resolveWorkspace,
            resolveSource().Id,
            focusIds,
            laneInsertIndex,
            newStart,
            new Managers.Lane(resolveWorkspace().TimelineEnd)
        ) { }

    private MoveFocusToNewLaneCommand(
        Func<WorkspaceManager> resolveWorkspace,
        LaneId sourceLaneId,
        IReadOnlyList<FocusId> focusIds,
        int laneInsertIndex,
        int newStart,
        Managers.Lane newLane
    )
    {
        _resolveWorkspace = resolveWorkspace;
        _sourceLaneId = sourceLaneId;
        _focusIds = focusIds;
        _laneInsertIndex = laneInsertIndex;
        _newStart = newStart;
        _newLane = newLane;
    }

    /// <summary>
    /// Readable as soon as the command is constructed, because the lane and its id exist before the
    /// command runs.
    /// </summary>
    public LaneId NewLaneId => _newLane.Id;

    protected override Command CreateShadowCommand()
    {
        var workspaceClone = _resolveWorkspace().CloneShallowWithFocusesIsolated(_focusIds);
        var laneClone = _newLane.CloneShallow();
        return new MoveFocusToNewLaneCommand(
            () => workspaceClone,
            _sourceLaneId,
            _focusIds,
            _laneInsertIndex,
            _newStart,
            laneClone
        );
    }

    protected override bool HasGroupWork()
    {
        // An empty focus list leaves nothing to move.
        return _focusIds.Count > 0;
    }

    protected override void ValidateResolution()
    {
        base.ValidateResolution();

        var source = ResolveSource();
        // The looked-up items are discarded; only the lookup of every listed id in the source lane
        // matters here.
        source.Focuses.GetItems(_focusIds.Select(id => id.Value).ToList());
    }

    protected override void PrepareUndo()
    {
        base.PrepareUndo();

        // The same lookup runs against the new lane, found by id, before undo is prepared.
        _resolveWorkspace()
            .Lanes.GetById(_newLane.Id.Value)
            .Focuses.GetItems(_focusIds.Select(id => id.Value).ToList());
    }

    protected override void ValidateAdmission()
    {
        base.ValidateAdmission();

        var laneCount = _resolveWorkspace().Lanes.Items.Count;
        // The upper bound is inclusive: with 3 lanes, indexes 0 to 3 are accepted, and 3 places
        // the new lane last.
        if (_laneInsertIndex < 0 || _laneInsertIndex > laneCount)
        {
            throw new HighLevelValidateException("The lane insertion position is out of range.");
        }
    }

    protected override void PopulateCommands()
    {
        // This must run before the move, because the move's destination resolver looks the new
        // lane up by id in the workspace.
        AddCommand(
            new AddLaneCommand(_resolveWorkspace, [_newLane], addIndex: _laneInsertIndex)
        );
        // Source and destination are resolved when the move executes, so the shadow copy acts on
        // its cloned workspace; clipping is allowed at the new start.
        AddCommand(
            new MoveFocusCommand(
                ResolveSource,
                () => _resolveWorkspace().Lanes.GetById(_newLane.Id.Value),
                _focusIds,
                _newStart,
                allowClipping: true,
                _resolveWorkspace
            )
        );
    }
}
