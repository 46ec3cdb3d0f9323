/*
 * Adds one focus to a background lane as a group of child commands. The public constructor builds
 * a candidate new lane up front. PopulateCommands then queues three steps in order: extend the
 * background timestamps, either grow the chosen existing lane or add the new lane, and finally
 * insert the focus. Every child reaches the workspace through the `_resolveWorkspace` delegate.
 * This lets CreateShadowCommand rebind the whole group to shallow clones of the workspace, focus
 * and lanes.
 */
using Elvoro.AppDomain.Workspace;
using Elvoro.AppDomain.Workspace.Managers;
using Elvoro.AppDomain.Workspace.Support.Enums;
using Elvoro.Commands.AppDomain.Workspace.Focuses.Utils;
using Elvoro.Commands.AppDomain.Workspace.Lanes.DirectLane;
using Elvoro.Commands.AppDomain.Workspace.Scenes.SceneData;
using Elvoro.Commands.AppDomain.Workspace.Timestamps;
using Elvoro.Core.CommandCore;
using Elvoro.Core.CommandCore.Contiguous.Identity;
using Elvoro.Core.CommandCore.Segment;
using Elvoro.Core.Ids;
using Elvoro.Core.Structures.Tracks;
using Elvoro.Core.Support.Exceptions;
using Elvoro.Core.Support.Interfaces.Collections.Contiguous;

namespace Elvoro.Commands.AppDomain.Workspace.Focuses;

/// <summary>
/// Adds a background focus onto the shared background lane at the specified start tick.
/// When an existing background lane is specified, the focus is added to that lane;
/// otherwise a new background lane is created.
/// </summary>
public sealed class AddBackgroundFocusCommand : GroupCommand
{
    /// <summary>
    /// When null, the command adds `_newLane`; otherwise `_newLane` is built but never inserted.
    /// </summary>
    private readonly LaneId? _existingBackgroundLaneId;

    [CreationOwned] private readonly Focus _focus;
    [CreationOwned] private readonly Lane _newLane;

    /// <summary>
    /// A delegate rather than a direct reference, so a shadow copy can point every child command at
    /// a cloned workspace.
    /// </summary>
    private readonly Func<WorkspaceManager> _resolveWorkspace;

    public AddBackgroundFocusCommand(
        WorkspaceManager workspace,
        Focus focus,
        LaneId? existingBackgroundLaneId = null)
        : this(
            () => workspace,
            focus,
            existingBackgroundLaneId,
            new Lane(Math.Max(workspace.BackgroundTimelineEnd, focus.Start + focus.Length)))
    {
    }

    private AddBackgroundFocusCommand(
        Func<WorkspaceManager> resolveWorkspace,
        Focus focus,
        LaneId? existingBackgroundLaneId,
        Lane newLane)
    {
        _resolveWorkspace = resolveWorkspace;
        _focus = focus;
        _existingBackgroundLaneId = existingBackgroundLaneId;
        _newLane = newLane;
    }

    /// <summary>
    /// This id is valid before the command runs, because the new lane's id exists from
    /// construction.
    /// </summary>
    public LaneId TargetLaneId => _existingBackgroundLaneId ?? _newLane.Id;

    protected override Command CreateShadowCommand()
    {
        WorkspaceManager workspaceClone = _resolveWorkspace().CloneShallow();
        Focus focusClone = _focus.CloneShallow();
        Lane newLaneClone = _newLane.CloneShallow();
        if (_existingBackgroundLaneId is LaneId existingBackgroundLaneId)
        {
            Lane existingLane = workspaceClone.BackgroundLanes.GetById(existingBackgroundLaneId.Value);
            // The existing lane is swapped for its own shallow clone, so the focus insert and
            // resize in the shadow run act on the copy rather than on the lane held by the real
            // workspace.
            workspaceClone.BackgroundLanes.Replace(existingLane, existingLane.CloneShallow());
        }

        return new AddBackgroundFocusCommand(
            () => workspaceClone,
            focusClone,
            _existingBackgroundLaneId,
            newLaneClone);
    }

    protected override void ValidateResolution()
    {
        base.ValidateResolution();
        // Only an explicitly chosen lane can have disappeared; a new lane needs no check.
        if (_existingBackgroundLaneId is LaneId id
            && _resolveWorkspace().BackgroundLanes.Items.All(lane => !lane.Id.Equals(id)))
        {
            throw new HighLevelValidateException("The target background lane no longer exists.");
        }
    }

    protected override void ValidateAdmission()
    {
        base.ValidateAdmission();
        // This uses the same end as the timestamp-extent step in PopulateCommands, so the scenes
        // are checked against the extent that step will produce.
        int requiredEnd = Math.Max(
            _resolveWorkspace().BackgroundTimelineEnd,
            _focus.Start + _focus.Length);
        TimestampCoverageGuard.RequireScenesFitTimestamps(
            _resolveWorkspace(),
            WorkspaceTimestampArea.Background,
            requiredEnd,
            _focus.Start,
            _focus.Scenes.Items);
    }

    protected override void PopulateCommands()
    {
        // Runs first so the background timestamps already reach the focus end before any lane
        // grows or the focus is inserted.
        base.AddCommand(new EnsureBackgroundTimestampExtentCommand(
            _resolveWorkspace(),
            Math.Max(_resolveWorkspace().BackgroundTimelineEnd, _focus.Start + _focus.Length)));

        LaneId backgroundLaneId;
        if (_existingBackgroundLaneId is LaneId id)
        {
            backgroundLaneId = id;
            Lane existingLane = _resolveWorkspace().BackgroundLanes.GetById(backgroundLaneId.Value);
            // An existing lane only grows to the focus end, not to the timeline end. For example,
            // lane length 50 with a focus at 40 of length 20 is resized to 60; a lane of 70 is
            // left as is.
            int requiredLaneEnd = _focus.Start + _focus.Length;
            if (existingLane.Length < requiredLaneEnd)
            {
                base.AddCommand(new IdentityResizeCommand<Lane>(
                    () => _resolveWorkspace().BackgroundLanes,
                    backgroundLaneId.Value,
                    requiredLaneEnd));
            }
        }
        else
        {
            base.AddCommand(new AddBackgroundLaneCommand(
                _resolveWorkspace,
                [_newLane]));
            backgroundLaneId = _newLane.Id;
        }

        // The lane is looked up by id when this child runs, after the lane-adding or resizing step
        // has taken effect, instead of being captured here.
        base.AddCommand(new SegmentAddCommand<Focus>(
            () => _resolveWorkspace().BackgroundLanes.GetById(backgroundLaneId.Value).Focuses,
            [_focus]));
    }
}
