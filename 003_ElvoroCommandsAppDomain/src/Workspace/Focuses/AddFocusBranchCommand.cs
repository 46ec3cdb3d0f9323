/*
 * Adds a new branch focus after a source focus that already has a forward split. The public
 * constructor builds the sibling up front. The validation overrides check that the source focus
 * exists, already has a split, and leaves timeline room. PopulateCommands then queues child
 * commands in order: it finds or creates a lane for the sibling, adds the focus to that lane, and
 * connects the source to it. CreateShadowCommand rebuilds the same command against a shallow
 * workspace clone, so a trial run does not touch the live source focus or its sibling lane.
 */
using System.Diagnostics.Contracts;

using Elvoro.AppDomain.Library;
using Elvoro.AppDomain.Workspace;
using Elvoro.AppDomain.Workspace.Managers;
using Elvoro.AppDomain.Workspace.Items.Scenes.Presentation;
using Elvoro.AppDomain.Workspace.Support.Enums;
using Elvoro.AppDomain.Workspace.Support.Properties;
using Elvoro.Commands.AppDomain.Workspace.Focuses.Utils;
using Elvoro.Commands.AppDomain.Workspace.Lanes.DirectLane;
using Elvoro.Core.CommandCore;
using Elvoro.Core.CommandCore.Contiguous.Identity;
using Elvoro.Core.Support.Exceptions;
using Elvoro.Core.Ids;

namespace Elvoro.Commands.AppDomain.Workspace.Focuses;

public sealed class AddFocusBranchCommand : GroupCommand
{
	private readonly FocusId _sourceFocusId;
	private readonly WorkspaceSceneId _siblingSeedSceneId;
	/// <summary>
	/// Workspace and library are held as resolvers rather than instances so that the shadow copy
	/// can reuse every method unchanged against its cloned workspace.
	/// </summary>
	private readonly Func<WorkspaceManager> _resolveWorkspace;
	private readonly Func<LibraryManager>? _resolveLibrary;

	[CreationOwned]
	private readonly Focus _newSibling;

	public AddFocusBranchCommand(
		WorkspaceManager workspace,
		Focus source,
		FocusType focusType,
		LibraryManager? library = null)
		: this(
			() => workspace,
			library is null ? null : () => library,
			source.Id,
			CreateSibling(source, workspace, focusType))
	{
	}

	private AddFocusBranchCommand(
		Func<WorkspaceManager> resolveWorkspace,
		Func<LibraryManager>? resolveLibrary,
		FocusId sourceFocusId,
		Focus newSibling)
	{
		_resolveWorkspace = resolveWorkspace;
		_resolveLibrary = resolveLibrary;
		_sourceFocusId = sourceFocusId;
		_newSibling = newSibling;
		// Single throws unless the sibling holds exactly one scene, which CreateSibling guarantees
		// by adding exactly one.
		_siblingSeedSceneId = _newSibling.Scenes.Items.Single().Id;
	}

	[Pure]
	public FocusId AddedFocusId => _newSibling.Id;

	/// <summary>
	/// The scene data the new branch references, for callers that must
	/// populate their rendering cache after execution.
	/// </summary>
	public IReadOnlyList<Elvoro.AppDomain.Workspace.Items.Scenes.Data.SceneData> CreatedSceneData =>
		_newSibling.Scenes.Items
			.Select(scene => scene.Scene.Data)
			.DistinctBy(sceneData => sceneData.Id)
			.ToList();

	protected override Command CreateShadowCommand()
	{
		// Only the source focus is isolated in the clone, so later edits to the source through the
		// clone do not reach the live focus.
		WorkspaceManager workspaceClone = _resolveWorkspace()
			.CloneShallowWithFocusesIsolated([_sourceFocusId]);
		Focus sourceClone = ResolveFocus(workspaceClone, _sourceFocusId);

		LaneId? existingLaneId = SiblingLanePlacement.ResolveExistingSiblingLaneId(workspaceClone, sourceClone, _newSibling.Start);

		if (existingLaneId.HasValue)
		{
			LaneId laneId = existingLaneId.GetValueOrDefault();
			Lane existingLane = workspaceClone.Lanes.GetById(laneId.Value);
			// The existing sibling lane is swapped for a shallow copy because PopulateCommands may
			// resize that lane and add a focus to it.
			workspaceClone.Lanes.Replace(existingLane, existingLane.CloneShallow());
		}

		Focus newSiblingClone = _newSibling.CloneShallow();
		return new AddFocusBranchCommand(() => workspaceClone, _resolveLibrary, _sourceFocusId, newSiblingClone);
	}

	protected override void ValidateResolution()
	{
		base.ValidateResolution();
		ResolveFocus(_resolveWorkspace(), _sourceFocusId);
	}

	protected override void ValidateAdmission()
	{
		base.ValidateAdmission();
		WorkspaceManager workspace = _resolveWorkspace();
		Focus source = ResolveFocus(workspace, _sourceFocusId);
		// For example, a source with Start 100 and Length 50 gives predecessorEnd 150, the same
		// start CreateSibling gave the new sibling.
		int predecessorEnd = source.Start + source.Length;
		int timelineEnd = workspace.TimelineEnd;
		if (!workspace.HasForwardSplit(source))
		{
			throw new HighLevelValidateException("This focus has no existing split to branch from. Use Split focus to create the first branch.");
		}

		// The new branch needs at least 16 units after the source. With predecessorEnd 150 and
		// TimelineEnd 160, 166 > 160, so it is rejected.
		if (predecessorEnd + 16 > timelineEnd)
		{
			throw new HighLevelValidateException("There is no timeline space after this focus to add a branch.");
		}

		TimestampCoverageGuard.RequireScenesFitTimestamps(
			workspace,
			WorkspaceTimestampArea.Story,
			timelineEnd,
			predecessorEnd,
			_newSibling.Scenes.Items);
	}

	protected override void PopulateCommands()
	{
		WorkspaceManager workspace = _resolveWorkspace();
		Focus source = ResolveFocus(workspace, _sourceFocusId);

		(Lane? Lane, int Index) owner = workspace.Lanes.Items
			.Select((lane, index) => (Lane: lane, Index: index))
			.FirstOrDefault(pair => pair.Lane.Focuses.Contains(source.Id.Value));

		// A focus found by FindFocus but listed in no lane cannot be placed next to, so population
		// stops here.
		if (owner.Lane is null)
		{
			throw new HighLevelValidateException("The source focus has no lane.");
		}

		int sourceLaneIndex = owner.Index;
		int timelineEnd = workspace.TimelineEnd;
		LaneId siblingLaneId;

		LaneId? existingLaneId = SiblingLanePlacement.ResolveExistingSiblingLaneId(workspace, source, _newSibling.Start);

		if (existingLaneId.HasValue)
		{
			LaneId laneId = existingLaneId.GetValueOrDefault();
			siblingLaneId = laneId;
			// A reused lane is only ever grown to the timeline end, never shrunk. A lane that is
			// already long enough gets no resize command.
			if (workspace.Lanes.GetById(siblingLaneId.Value).Length < timelineEnd)
			{
				AddCommand(new IdentityResizeCommand<Lane>(
					() => _resolveWorkspace().Lanes,
					siblingLaneId.Value,
					timelineEnd));
			}
		}
		else
		{
			// The new lane gets the full timeline length. It receives the source lane's index as
			// its position.
			Lane newLane = new(timelineEnd);
			siblingLaneId = newLane.Id;
			AddCommand(new AddLaneCommand(
				_resolveWorkspace,
				[newLane],
				sourceLaneIndex));
		}

		// The lane is resolved by id at execution time, so it works for both a reused lane and one
		// that the earlier AddLaneCommand has just inserted. Each resolution adds a fresh shallow
		// clone of the sibling.
		AddCommand(new AddFocusCommand(
			() => _resolveWorkspace().Lanes.GetById(siblingLaneId.Value),
			() => [_newSibling.CloneShallow()],
			resolveLibrary: _resolveLibrary));
		// Connection is queued last, after the sibling has been placed in its lane.
		AddCommand(new ConnectFocusCommand(workspace, source, _newSibling));
	}

	private static Focus CreateSibling(Focus source, WorkspaceManager workspace, FocusType focusType)
	{
		ArgumentNullException.ThrowIfNull(source);
		ArgumentNullException.ThrowIfNull(workspace);

		int start = source.Start + source.Length;
		int availableTimelineLength = workspace.TimelineEnd - start;
		ItemColor color = workspace.DefaultPaletteColor;
		// The sibling runs to the timeline end but is never shorter than 16. With TimelineEnd 200
		// and start 150 the length is 50; with TimelineEnd 155 it would still be 16, a case
		// ValidateAdmission rejects.
		int length = Math.Max(16, availableTimelineLength);

		Focus sibling = new(start, length, focusType, color);
		// The single seed scene sits at offset 0 with length 16, matching the minimum room that
		// ValidateAdmission demands.
		sibling.Scenes.Add(new WorkspaceScene(0, 16, color));

		return sibling;
	}

	private static Focus ResolveFocus(WorkspaceManager workspace, FocusId focusId)
	{
		return workspace.FindFocus(focusId)
			?? throw new HighLevelValidateException("The focus is not in the workspace.");
	}
}
