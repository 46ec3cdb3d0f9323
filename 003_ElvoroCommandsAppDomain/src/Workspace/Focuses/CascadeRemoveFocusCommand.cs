/*
 * Builds one grouped command that deletes the target focuses plus the set FocusCascade derives
 * from them, then repairs the focuses left behind. ValidateResolution checks that every target
 * exists. ValidateAdmission computes the doomed set, refuses to remove the root focus, and runs
 * the survivor planner so an impossible repair throws before any child command is queued.
 * PopulateCommands recomputes the same set and queues child commands in a fixed order: timeline
 * scrub, boundary connectors, scenes, focuses per lane, emptied lanes, then survivor repairs.
 * Child commands hold delegates, so they look up the workspace when they run.
 */
using Elvoro.AppDomain.Workspace;
using Elvoro.AppDomain.Workspace.Items.Focuses;
using Elvoro.AppDomain.Workspace.Managers;
using Elvoro.AppDomain.Workspace.Timelines;
using Elvoro.Commands.AppDomain.Workspace.Lanes.DirectLane;
using Elvoro.Commands.AppDomain.Workspace.Scenes.WorkspaceScenes.FocusLevel;
using Elvoro.Commands.AppDomain.Workspace.Timelines;
using Elvoro.Core.CommandCore;
using Elvoro.Core.CommandCore.Contiguous.Identity;
using Elvoro.Core.Graph;
using Elvoro.Core.Ids;
using Elvoro.Core.Structures.Tracks;
using Elvoro.Core.Support.Exceptions;

namespace Elvoro.Commands.AppDomain.Workspace.Focuses;

// highlevel: remove the target focus and every focus reachable from it; connectors between the doomed
// set and surviving focuses are removed, and surviving focuses whose outgoing connectors all led into
// the doomed set are repaired by moving or expanding them so they reach the story's end
public sealed class CascadeRemoveFocusCommand : GroupCommand {
	/// <summary>
	/// Child-command lambdas call this resolver when they run, so they see the workspace as it is
	/// at that moment.
	/// </summary>
	private readonly Func<WorkspaceManager> _resolveWorkspace;
	private readonly IReadOnlyList<FocusId> _targetFocusIds;
	/// <summary>
	/// When null, no timeline scrub command is queued.
	/// </summary>
	private readonly Func<TimelineManager>? _resolveTimelineManager;

	/// <summary>
	/// The single target is wrapped in a one-element list, and each manager instance is wrapped in
	/// a delegate that always returns it.
	/// </summary>
	public CascadeRemoveFocusCommand(WorkspaceManager workspace, Focus target, TimelineManager? timelineManager = null)
		: this(() => workspace, [target.Id], timelineManager == null ? null : () => timelineManager) {
	}

	public CascadeRemoveFocusCommand(WorkspaceManager workspace, IReadOnlyList<FocusId> targetFocusIds, TimelineManager? timelineManager = null)
		: this(() => workspace, targetFocusIds, timelineManager == null ? null : () => timelineManager) {
	}

	/// <summary>
	/// Only targetFocusIds is null-checked here; the public constructors build the delegates, so
	/// those are never null.
	/// </summary>
	private CascadeRemoveFocusCommand(Func<WorkspaceManager> resolveWorkspace, IReadOnlyList<FocusId> targetFocusIds, Func<TimelineManager>? resolveTimelineManager = null) {
		ArgumentNullException.ThrowIfNull(targetFocusIds);
		_resolveWorkspace = resolveWorkspace;
		_targetFocusIds = targetFocusIds;
		_resolveTimelineManager = resolveTimelineManager;
	}

	public static IReadOnlySet<Guid> ComputeDoomedSet(WorkspaceManager workspace, FocusId targetFocusId) {
		ArgumentNullException.ThrowIfNull(workspace);
		return FocusCascade.ComputeCascadeSet(workspace.CaptureFocusGraph(), targetFocusId.Value);
	}

	/// <summary>
	/// Unwraps the ids to raw Guids; an empty list is passed through unchanged.
	/// </summary>
	public static IReadOnlySet<Guid> ComputeDoomedSet(WorkspaceManager workspace, IReadOnlyList<FocusId> targetFocusIds) {
		ArgumentNullException.ThrowIfNull(workspace);
		ArgumentNullException.ThrowIfNull(targetFocusIds);
		return FocusCascade.ComputeCascadeSet(workspace.CaptureFocusGraph(), targetFocusIds.Select(focusId => focusId.Value).ToList());
	}

	protected override Command CreateShadowCommand() {
		// The workspace is cloned deeply but the timeline manager only shallowly; the target id
		// list is shared with the shadow.
		WorkspaceManager workspaceClone = _resolveWorkspace().CloneDeep();
		var timelineManagerClone = _resolveTimelineManager?.Invoke().CloneShallow();
		return new CascadeRemoveFocusCommand(() => workspaceClone, _targetFocusIds, timelineManagerClone == null ? null : () => timelineManagerClone);
	}

	protected override bool HasGroupWork() {
		// An empty target list means the group has nothing to do.
		return _targetFocusIds.Count > 0;
	}

	protected override void ValidateResolution() {
		base.ValidateResolution();
		WorkspaceManager workspace = _resolveWorkspace();
		// Throws HighLevelValidateException at the first target that is not found.
		foreach (FocusId focusId in _targetFocusIds)
			ResolveFocus(workspace, focusId);
	}

	protected override void ValidateAdmission() {
		base.ValidateAdmission();
		WorkspaceManager workspace = _resolveWorkspace();
		IReadOnlySet<Guid> doomedIds = ComputeDoomedSet(workspace, _targetFocusIds);
		if (workspace.RootFocusId != null && doomedIds.Contains(workspace.RootFocusId.Value.Value))
			throw new HighLevelValidateException("The story's starting focus cannot be removed.");
		// Called only so that an unrepairable survivor throws here; the plans are discarded and
		// rebuilt in PopulateCommands.
		PlanSurvivorRepairs(workspace, doomedIds);
	}

	protected override void PopulateCommands() {
		WorkspaceManager workspace = _resolveWorkspace();
		IReadOnlySet<Guid> doomedIds = ComputeDoomedSet(workspace, _targetFocusIds);
		// Every doomed focus is resolved now, so a missing one throws before any command is added.
		List<Focus> doomedFocuses = doomedIds.Select(id => ResolveFocus(workspace, new FocusId(id))).ToList();

		if (_resolveTimelineManager != null)
			AddCommand(TimelineReferenceScrub.BuildScrubCommands(_resolveTimelineManager(), doomedIds.Select(id => new FocusId(id)).ToList()));

		foreach (Focus focus in doomedFocuses) {
			// Only connectors that cross from the doomed set to a survivor are removed, and they
			// are removed from the survivor's side. For doomed A → survivor B, the connector id is
			// removed from B.Incoming. Connectors between two doomed focuses stay on them.
			foreach (FocusConnect connect in focus.Outgoing.Items.Where(c => !doomedIds.Contains(c.ToId.Value))) {
				// Copied into a local so the lambda resolves B by id when the child command runs.
				FocusId targetId = connect.ToId;
				AddCommand(new IdentityRemoveCommand<FocusConnect>(() => ResolveFocus(_resolveWorkspace(), targetId).Incoming, [connect.Id.Value]));
			}
			foreach (FocusConnect connect in focus.Incoming.Items.Where(c => !doomedIds.Contains(c.FromId.Value))) {
				FocusId sourceId = connect.FromId;
				AddCommand(new IdentityRemoveCommand<FocusConnect>(() => ResolveFocus(_resolveWorkspace(), sourceId).Outgoing, [connect.Id.Value]));
			}
		}

		foreach (Focus focus in doomedFocuses) {
			var focusId = focus.Id;
			List<WorkspaceSceneId> sceneIds = focus.Scenes.Items.Select(scene => scene.Id).ToList();
			// Focuses without scenes get no scene command.
			if (sceneIds.Count > 0)
				AddCommand(new RemoveSceneCommand(() => ResolveFocus(_resolveWorkspace(), focusId), sceneIds));
		}

		List<IGrouping<LaneId, Focus>> laneGroups = doomedFocuses.GroupBy(focus => ResolveLaneId(workspace, focus.Id)).ToList();
		// A lane is removed only when all of its focuses are doomed. With 3 focuses in a lane: if
		// all 3 are doomed the lane goes; if 2 are doomed it stays.
		List<LaneId> removedLaneIds = laneGroups
			.Where(laneGroup => workspace.Lanes.GetById(laneGroup.Key.Value).Focuses.Items.Count == laneGroup.Count())
			.Select(laneGroup => laneGroup.Key)
			.ToList();
		foreach (IGrouping<LaneId, Focus> laneGroup in laneGroups) {
			LaneId laneId = laneGroup.Key;
			List<FocusId> laneFocusIds = laneGroup.Select(focus => focus.Id).ToList();
			// One RemoveFocusCommand per lane, covering all doomed focuses in that lane.
			AddCommand(new RemoveFocusCommand(() => _resolveWorkspace().Lanes.GetById(laneId.Value), laneFocusIds));
		}

		if (removedLaneIds.Count > 0)
			AddCommand(new Lanes.DirectLane.RemoveLaneCommand(_resolveWorkspace, removedLaneIds));

		// Plans are built from the same workspace snapshot the earlier steps read, so they match
		// the plans ValidateAdmission checked.
		foreach (SurvivorRepairPlan plan in PlanSurvivorRepairs(workspace, doomedIds)) {
			switch (plan.Kind) {
				case SurvivorRepairKind.StayInOwnLane: {
					int end = workspace.TimelineEnd;
					// Grows the lane to TimelineEnd first, so the auto-expand has room to reach
					// the end.
					if (workspace.Lanes.GetById(plan.OwnLaneId.Value).Length < end)
						AddCommand(new IdentityResizeCommand<Lane>(() => _resolveWorkspace().Lanes, plan.OwnLaneId.Value, end));
					AddCommand(new Utils.AutoExpandFocusCommand(() => _resolveWorkspace().Lanes.GetById(plan.OwnLaneId.Value), plan.SurvivorId));
					break;
				}
				case SurvivorRepairKind.MoveToExistingLane: {
					LaneId destination = plan.ExistingDestinationLaneId!.Value;
					Focus survivor = ResolveFocus(workspace, plan.SurvivorId);
					int end = workspace.TimelineEnd;
					if (workspace.Lanes.GetById(destination.Value).Length < end)
						AddCommand(new IdentityResizeCommand<Lane>(() => _resolveWorkspace().Lanes, destination.Value, end));
					// Lanes are resolved now rather than through delegates, and the survivor keeps
					// its current start.
					AddCommand(new MoveFocusCommand(workspace, workspace.Lanes.GetById(plan.OwnLaneId.Value), workspace.Lanes.GetById(destination.Value), [survivor], survivor.Start));
					break;
				}
				case SurvivorRepairKind.MoveToNewLane: {
					Focus survivor = ResolveFocus(workspace, plan.SurvivorId);
					AddCommand(new MoveFocusToNewLaneCommand(_resolveWorkspace, () => _resolveWorkspace().Lanes.GetById(plan.OwnLaneId.Value), [plan.SurvivorId], 0, survivor.Start));
					break;
				}
			}
		}
	}

	/// <summary>
	/// ExistingDestinationLaneId is set only for MoveToExistingLane.
	/// </summary>
	private readonly record struct SurvivorRepairPlan(FocusId SurvivorId, LaneId OwnLaneId, SurvivorRepairKind Kind, LaneId? ExistingDestinationLaneId);

	private enum SurvivorRepairKind {
		StayInOwnLane,
		MoveToExistingLane,
		MoveToNewLane,
	}

	// cheapest-move survivor repairs: prefer staying in own lane, then another existing lane,
	// only then leaving the lane for a brand new one
	private static IReadOnlyList<SurvivorRepairPlan> PlanSurvivorRepairs(WorkspaceManager workspace, IReadOnlySet<Guid> doomedIds) {
		// A survivor is a focus that is not doomed, has at least one outgoing connector, and has
		// every outgoing connector ending in the doomed set. S→D1 plus S→D2, both doomed,
		// qualifies; S→D1 plus S→X does not; a focus with no outgoing connectors never qualifies.
		List<Focus> survivors = workspace.GetAllFocuses()
			.Where(focus => !doomedIds.Contains(focus.Id.Value) && focus.Outgoing.Items.Count > 0 && focus.Outgoing.Items.All(c => doomedIds.Contains(c.ToId.Value)))
			.ToList();
		if (survivors.Count == 0)
			return [];

		int timelineEnd = workspace.TimelineEnd;
		List<LaneId> allLaneIds = workspace.Lanes.Items.Select(lane => lane.Id).ToList();
		// Kept parallel to allLaneIds by index and without doomed focuses. Each plan updates these
		// intervals, so later survivors see space already claimed by earlier ones.
		List<List<FocusLaneInterval>> laneIntervals = workspace.Lanes.Items
			.Select(lane => lane.Focuses.Items.Where(focus => !doomedIds.Contains(focus.Id.Value)).Select(focus => new FocusLaneInterval(focus.Id.Value, focus.Start, focus.Length)).ToList())
			.ToList();
		// A lane whose every focus is doomed is removed before the repairs run, so it cannot be a destination.
		List<bool> laneRemoved = workspace.Lanes.Items
			.Select(lane => lane.Focuses.Items.Count > 0 && lane.Focuses.Items.All(focus => doomedIds.Contains(focus.Id.Value)))
			.ToList();
		var plans = new List<SurvivorRepairPlan>(survivors.Count);
		foreach (Focus survivor in survivors) {
			// A focus that starts at or after the end cannot be stretched to reach it.
			if (survivor.Start >= timelineEnd)
				throw new HighLevelValidateException("Removing these would leave a focus unable to reach the story's end.");
			LaneId ownLaneId = ResolveLaneId(workspace, survivor.Id);
			int ownLane = allLaneIds.IndexOf(ownLaneId);
			// ignoreItemId keeps the survivor's own interval from blocking itself. On success, its
			// interval is widened to span start through timelineEnd.
			if (FocusLanePlanner.FindPreferredLanesForSuffix(laneIntervals, [ownLane], survivor.Start, timelineEnd, minimumSubsequenceLength: 1, ignoreItemId: survivor.Id.Value).Count > 0) {
				ReplaceInterval(laneIntervals[ownLane], survivor.Id.Value, survivor.Start, timelineEnd);
				plans.Add(new SurvivorRepairPlan(survivor.Id, ownLaneId, SurvivorRepairKind.StayInOwnLane, null));
				continue;
			}
			// Candidate order runs from the nearest lane above outward, then the lanes below in
			// ascending order. With ownLane 2 of 5 lanes, the order is [1, 0, 3, 4].
			List<int> otherLanes = [.. Enumerable.Range(0, ownLane).Reverse(), .. Enumerable.Range(ownLane + 1, allLaneIds.Count - ownLane - 1)];
			otherLanes.RemoveAll(lane => laneRemoved[lane]);
			IReadOnlyList<int> chosen = FocusLanePlanner.FindPreferredLanesForSuffix(laneIntervals, otherLanes, survivor.Start, timelineEnd, minimumSubsequenceLength: 1, ignoreItemId: survivor.Id.Value);
			// Its old interval leaves its own lane in both the existing-lane and new-lane cases.
			RemoveInterval(laneIntervals[ownLane], survivor.Id.Value);
			if (chosen.Count > 0) {
				LaneId destinationId = allLaneIds[chosen[0]];
				ReplaceInterval(laneIntervals[chosen[0]], survivor.Id.Value, survivor.Start, timelineEnd);
				plans.Add(new SurvivorRepairPlan(survivor.Id, ownLaneId, SurvivorRepairKind.MoveToExistingLane, destinationId));
			}
			else {
				plans.Add(new SurvivorRepairPlan(survivor.Id, ownLaneId, SurvivorRepairKind.MoveToNewLane, null));
			}
		}
		return plans;
	}

	private static void ReplaceInterval(List<FocusLaneInterval> intervals, Guid itemId, int start, int end) {
		intervals.RemoveAll(interval => interval.ItemId == itemId);
		// The length is end minus start; start 4 and end 10 give length 6.
		intervals.Add(new FocusLaneInterval(itemId, start, end - start));
	}

	private static void RemoveInterval(List<FocusLaneInterval> intervals, Guid itemId) {
		intervals.RemoveAll(interval => interval.ItemId == itemId);
	}

	private static Focus ResolveFocus(WorkspaceManager workspace, FocusId focusId) {
		return workspace.FindFocus(focusId) ?? throw new HighLevelValidateException("The focus is not in the workspace.");
	}

	private static LaneId ResolveLaneId(WorkspaceManager workspace, FocusId focusId) {
		// Uses the first lane whose focuses contain the id, and throws if no lane holds it.
		return workspace.Lanes.Items.FirstOrDefault(lane => lane.Focuses.Contains(focusId.Value))?.Id
			?? throw new HighLevelValidateException("The focus has no lane.");
	}
}
