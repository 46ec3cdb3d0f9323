using System;
using System.Linq;
using Elvoro.AppDomain.Workspace;
using Elvoro.AppDomain.Workspace.Managers;
using Elvoro.Commands.AppDomain.Shared;
using Elvoro.Commands.AppDomain.Workspace.Lanes.DirectLane;
using Elvoro.Core.CommandCore;
using Elvoro.Core.CommandCore.Segment;
using Elvoro.Core.Ids;
using Elvoro.Core.Support.Exceptions;

namespace Elvoro.Commands.AppDomain.Workspace.Focuses;

/// <summary>
/// Removes the background lane containing the specified focus when executed.
/// The focus is resolved at validation/execution time from the provided workspace.
/// </summary>
public sealed class RemoveBackgroundFocusCommand : GroupCommand
{
	private readonly FocusId _focusId;
	private readonly Func<WorkspaceManager> _resolveWorkspace;

	public RemoveBackgroundFocusCommand(
		WorkspaceManager workspace,
		Focus focus)
		: this(
			() => workspace,
			focus.Id)
	{
	}

	/// <summary>
	/// Stores only the id and a resolver, so the focus is found again at validation and execution
	/// time.
	/// </summary>
	private RemoveBackgroundFocusCommand(
		Func<WorkspaceManager> resolveWorkspace,
		FocusId focusId)
	{
		_resolveWorkspace = resolveWorkspace;
		_focusId = focusId;
	}

	/// <summary>
	/// The shadow command runs against a deep clone of the workspace, so trying it leaves the live
	/// workspace untouched.
	/// </summary>
	protected override Command CreateShadowCommand()
	{
		WorkspaceManager workspaceClone = _resolveWorkspace().CloneDeep();
		return new RemoveBackgroundFocusCommand(() => workspaceClone, _focusId);
	}

	/// <summary>
	/// Rejects a focus that has no background lane, with a validation error rather than a silent
	/// no-op.
	/// </summary>
	protected override void ValidateResolution()
	{
		base.ValidateResolution();

		WorkspaceManager workspaceSnapshot = _resolveWorkspace();

		if (workspaceSnapshot.FindBackgroundLaneOf(_focusId) == null)
			throw new HighLevelValidateException("The focus is not a background focus.");
	}

	/// <summary>
	/// The focus leaves its background lane first; the lane itself goes too when this focus was
	/// the only one it held, since an empty background lane cannot stay behind.
	/// </summary>
	protected override void PopulateCommands()
	{
		WorkspaceManager workspace = _resolveWorkspace();
		Lane lane = workspace.FindBackgroundLaneOf(_focusId)
			?? throw new HighLevelValidateException("The focus is not a background focus.");
		LaneId laneId = lane.Id;

		AddCommand(new SegmentRemoveCommand<Focus>(
			() => _resolveWorkspace().BackgroundLanes.GetById(laneId.Value).Focuses,
			[_focusId.Value]));

		if (lane.Focuses.Items.Count == 1)
			AddCommand(new RemoveBackgroundLaneCommand(_resolveWorkspace, [laneId]));
	}
}
