/*
 * Moves one scene, or a run of scenes given by its first and last scene id, from a source focus's
 * scene track to a drop index in the same focus or in another one. PopulateCommands resolves both
 * foci, collects the run, and DetermineOutcome picks a plain segment move if the track rules allow
 * it. If they reject a move inside one track it picks a space shift, and across tracks it picks an
 * exact swap with a matching run or does nothing. The chosen outcome becomes queued child commands
 * that re-resolve their tracks through the stored delegates. PredictOutcome and
 * PredictShiftLandingStart run the same decisions without queuing anything.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Elvoro.AppDomain.Workspace;
using Elvoro.AppDomain.Workspace.Items.Scenes.Presentation;
using Elvoro.AppDomain.Workspace.Managers;
using Elvoro.Commands.AppDomain.Workspace.Timestamps;
using Elvoro.Core.CommandCore;
using Elvoro.Core.CommandCore.Segment;
using Elvoro.Core.DomainLogic.OrchestratorMutation.ContiguousOrchestrators;
using Elvoro.Core.DomainLogic.OrchestratorMutation.Segment;
using Elvoro.Core.DomainLogic.Validation.Orchestrators.Segments;
using Elvoro.Core.Geometry.Ranges;
using Elvoro.Core.Ids;
using Elvoro.Core.Structures.Lists;
using Elvoro.Core.Structures.Tracks;
using Elvoro.Core.Support;
using Elvoro.Core.Support.BaseClasses;
using Elvoro.Core.Support.Exceptions;
using Elvoro.Core.Support.Interfaces.Collections;
using Elvoro.Core.Support.Interfaces.Collections.Contiguous;

namespace Elvoro.Commands.AppDomain.Workspace.Scenes.WorkspaceScenes.FocusLevel;

public class MoveSceneCommand : GroupCommand
{
	/// <summary>
	/// Both resolvers are called again each time a track is needed, rather than holding a Focus, so
	/// the command follows whatever object the lookup returns at that moment.
	/// </summary>
	private readonly Func<Focus> resolveFrom;
	private readonly Func<Focus> resolveTo;
	/// <summary>
	/// fromSceneId and toSceneId mark the first and last scenes of the run, and both must be in the
	/// source focus; toSceneId never names a scene in the target focus.
	/// </summary>
	private readonly WorkspaceSceneId fromSceneId;
	private readonly WorkspaceSceneId toSceneId;
	private readonly int dropIndex;
	private readonly ISpaceHolder timestamps;
	/// <summary>
	/// Optional; when set, CreateShadowCommand deep-clones the whole workspace instead of
	/// shallow-cloning the two foci.
	/// </summary>
	private readonly Func<WorkspaceManager?>? resolveWorkspace;
	/// <summary>
	/// When set and both foci are the same, DetermineOutcome returns Shift straight away, and this
	/// value is used as the target space index instead of ShiftSpaceDrop.
	/// </summary>
	private readonly int? forcedShiftSpaceDrop;

	public enum SceneMoveOutcome
	{
		/// <summary>
		/// None means PopulateCommands queues no child command at all.
		/// </summary>
		None,
		Move,
		Shift,
		Swap
	}

	public MoveSceneCommand(Func<Focus> resolveFrom, Func<Focus> resolveTo, WorkspaceSceneId fromSceneId, WorkspaceSceneId toSceneId, int dropIndex, ISpaceHolder timestamps, Func<WorkspaceManager?>? resolveWorkspace = null, int? forcedShiftSpaceDrop = null)
	{
		this.resolveFrom = resolveFrom;
		this.resolveTo = resolveTo;
		this.fromSceneId = fromSceneId;
		this.toSceneId = toSceneId;
		this.dropIndex = dropIndex;
		this.timestamps = timestamps;
		this.resolveWorkspace = resolveWorkspace;
		this.forcedShiftSpaceDrop = forcedShiftSpaceDrop;
	}

	/// <summary>
	/// Looks each focus up by Id on every call, so a missing focus raises
	/// HighLevelValidateException at that point. The timestamp track is taken from the target focus
	/// once, here.
	/// </summary>
	public MoveSceneCommand(WorkspaceManager workspace, Focus from, Focus to, WorkspaceScene fromScene, WorkspaceScene toScene, int dropIndex, int? forcedShiftSpaceDrop = null)
		: this(
			resolveFrom: () => workspace.FindFocus(from.Id) ?? throw new HighLevelValidateException("Source focus no longer exists."),
			resolveTo: () => workspace.FindFocus(to.Id) ?? throw new HighLevelValidateException("Target focus no longer exists."),
			fromSceneId: fromScene.Id,
			toSceneId: toScene.Id,
			dropIndex: dropIndex,
			timestamps: workspace.TimestampTrackForFocus(to),
			resolveWorkspace: () => workspace,
			forcedShiftSpaceDrop: forcedShiftSpaceDrop)
	{ }

	/// <summary>
	/// Single-scene move within one focus: the same resolver and the same scene id fill both pairs.
	/// </summary>
	public MoveSceneCommand(Func<Focus> resolveFocus, WorkspaceSceneId sceneId, int dropIndex, ISpaceHolder timestamps)
		: this(resolveFocus, resolveFocus, sceneId, sceneId, dropIndex, timestamps)
	{ }

	/// <summary>
	/// Range move within one focus, from fromSceneId through toSceneId.
	/// </summary>
	public MoveSceneCommand(Func<Focus> resolveFocus, WorkspaceSceneId fromSceneId, WorkspaceSceneId toSceneId, int dropIndex, ISpaceHolder timestamps)
		: this(resolveFocus, resolveFocus, fromSceneId, toSceneId, dropIndex, timestamps)
	{ }

	public override string DisplayLabel { get => "Move scene"; }

	protected override void PopulateCommands()
	{
		var from = this.resolveFrom();
		var to = this.resolveTo();
		var fromScene = from.Scenes.GetById(this.fromSceneId.Value);
		// Looked up in the source focus, because it ends the run being moved.
		var toScene = from.Scenes.GetById(this.toSceneId.Value);
		// Compares ids rather than references, so two separately resolved objects for the same
		// focus count as one track.
		var isWithin = from.Id.Equals(to.Id);
		var isSingleMove = this.fromSceneId == this.toSceneId;

		var scenes = from.Scenes
			.GetItemsBetween(fromScene, toScene);

		var outcome = DetermineOutcome(from, to, fromScene, scenes, isWithin, isSingleMove, this.dropIndex, this.forcedShiftSpaceDrop);
		switch (outcome)
		{
			case SceneMoveOutcome.Move:
				// Only the ids are captured here; the move command resolves the source and
				// destination tracks itself through the delegates.
				this.AddCommand(new SegmentMoveCommand<WorkspaceScene>(
					resolveSource: () => this.resolveFrom().Scenes,
					resolveDestination: () => this.resolveTo().Scenes,
					segmentIds: scenes.Select(scene => scene.Id.Value).ToList(),
					newStart: this.dropIndex,
					higherSpaces: this.timestamps));
				break;
			case SceneMoveOutcome.Shift:
				// Converts the run's index range to a range of space-grid indices, and
				// ShiftSpacesCommand moves those spaces to the target space.
				var fromRange = from.Scenes.GetRangeBetween(fromScene, toScene);
				var sourceSpaceRange = from.Scenes.GetSpaceGridRange(fromRange);
				var shiftSpaceDrop = this.forcedShiftSpaceDrop ?? ShiftSpaceDrop(from, fromScene, isSingleMove, this.dropIndex);
				this.AddCommand(new ShiftSpacesCommand<WorkspaceScene>(
					resolveTracks: [() => this.resolveFrom().Scenes],
					spaceRange: sourceSpaceRange,
					toSpaceIndex: shiftSpaceDrop,
					higherSpaces: this.timestamps));
				break;
			case SceneMoveOutcome.Swap:
				// Checked again here even though DetermineOutcome already chose Swap, because this
				// call is also what yields destinationScenes and destinationStart.
				if (TryGetExactSwapScenes(from, to, scenes, this.dropIndex, out var destinationScenes, out var destinationStart))
				{
					AddSwapCommands(from, to, scenes, destinationScenes, destinationStart);
				}
				break;
		}
	}

	/// <summary>
	/// Runs the same steps as PopulateCommands without queuing commands, so a caller can show the
	/// outcome before executing the move.
	/// </summary>
	public static SceneMoveOutcome PredictOutcome(Focus from, Focus to, WorkspaceSceneId fromSceneId, WorkspaceSceneId toSceneId, int dropIndex, int? forcedShiftSpaceDrop = null)
	{
		var fromScene = from.Scenes.GetById(fromSceneId.Value);
		var toScene = from.Scenes.GetById(toSceneId.Value);
		var isWithin = from.Id.Equals(to.Id);
		var isSingleMove = fromSceneId == toSceneId;
		var scenes = from.Scenes
			.GetItemsBetween(fromScene, toScene);

		return DetermineOutcome(from, to, fromScene, scenes, isWithin, isSingleMove, dropIndex, forcedShiftSpaceDrop);
	}

	private static SceneMoveOutcome DetermineOutcome(Focus from, Focus to, WorkspaceScene fromScene, IReadOnlyList<WorkspaceScene> scenes, bool isWithin, bool isSingleMove, int dropIndex, int? forcedShiftSpaceDrop)
	{
		if (isWithin && forcedShiftSpaceDrop.HasValue)
		{
			return SceneMoveOutcome.Shift;
		}

		// Picks one of three rule checks: a single scene within the track, a run within the track,
		// or a run between two tracks.
		var canMove = isWithin && isSingleMove
			? SegmentTrackOrchestratorRules<WorkspaceScene>.CanMoveSegmentWithinTrack(from.Scenes, fromScene, dropIndex).Success
			: isWithin && !isSingleMove
				? SegmentTrackOrchestratorRules<WorkspaceScene>.CanMoveSegmentRangeWithinTrack(from.Scenes, scenes, dropIndex).Success
				: SegmentTrackOrchestratorRules<WorkspaceScene>.CanMoveSegmentRangeBetweenTracks(from.Scenes, to.Scenes, scenes, dropIndex).Success;
		if (canMove)
			return SceneMoveOutcome.Move;
		// A move inside one track that the rules reject falls back to shifting spaces; only moves
		// between tracks can become a swap.
		if (isWithin)
			return SceneMoveOutcome.Shift;

		return TryGetExactSwapScenes(from, to, scenes, dropIndex, out _, out _)
			? SceneMoveOutcome.Swap
			: SceneMoveOutcome.None;
	}

	/// <summary>Queues the remove-then-add pair for an exact cross-track scene swap.</summary>
	private void AddSwapCommands(Focus from, Focus to, IReadOnlyList<WorkspaceScene> sourceScenes, IReadOnlyList<WorkspaceScene> destinationScenes, int destinationStart)
	{
		// Uses the first and last source scenes for the range, so sourceScenes must not be empty.
		var sourceRange = from.Scenes.GetRangeBetween(sourceScenes[0], sourceScenes[^1]);
		var sourceIds = sourceScenes.Select(scene => scene.Id.Value).ToList();
		var destinationIds = destinationScenes.Select(scene => scene.Id.Value).ToList();
		var removeSource = new SegmentRemoveCommand<WorkspaceScene>(
			resolveTrack: () => this.resolveFrom().Scenes,
			segmentIds: sourceIds);
		var removeDestination = new SegmentRemoveCommand<WorkspaceScene>(
			resolveTrack: () => this.resolveTo().Scenes,
			segmentIds: destinationIds);
		// Both removals are queued before either add, so each track has space free for the scenes
		// coming in.
		this.AddCommand(removeSource);
		this.AddCommand(removeDestination);
		// The items are built from RemovedItems inside a lambda, so they are read when the add
		// command resolves them, not now. Starts are rebased by the offset between the two ranges:
		// with destinationStart 40 and a source range starting at 10, a destination scene at 45
		// lands at 15.
		this.AddCommand(new SegmentAddCommand<WorkspaceScene>(
			resolveTrack: () => this.resolveFrom().Scenes,
			resolveAddItems: () => removeDestination.RemovedItems.Select(scene => scene.WithStart(scene.Start - destinationStart + sourceRange.Start)).ToList(),
			higherSpaces: this.timestamps));
		// Mirror rebasing: with the same numbers, a source scene at 12 lands at 42 in the target
		// track.
		this.AddCommand(new SegmentAddCommand<WorkspaceScene>(
			resolveTrack: () => this.resolveTo().Scenes,
			resolveAddItems: () => removeSource.RemovedItems.Select(scene => scene.WithStart(scene.Start - sourceRange.Start + destinationStart)).ToList(),
			higherSpaces: this.timestamps));
	}

	public static bool TryGetExactSwapScenes(Focus from, Focus to, IReadOnlyList<WorkspaceScene> sourceScenes, int dropIndex, out IReadOnlyList<WorkspaceScene> destinationScenes, out int destinationStart)
	{
		// The target run must have the same length as the source run. The swapping range is the
		// source range moved so that it starts at the snapped destinationStart.
		var sourceRange = from.Scenes.GetRangeBetween(sourceScenes[0], sourceScenes[^1]);
		destinationStart = SegmentTrackOrchestrator<WorkspaceScene>.GetSnapIndex(from.Scenes, to.Scenes, sourceScenes[0], dropIndex);
		var swappingRange = sourceRange.Shift(destinationStart - sourceRange.Start);

		destinationScenes = to.Scenes.GetSegmentsOverlapping(swappingRange)
			.OrderBy(scene => scene.Start)
			.ToList();

		// Swap is exact only if the overlapped target scenes fill the range edge to edge with no
		// gaps. Example: source range 10 to 30 snapped to 50 gives range 50 to 70. Scenes at 50
		// (length 8) and 58 (length 12) pass; a gap at 58 to 60 fails. End is exclusive, which is
		// why the last check adds Length.
		return destinationScenes.Count > 0
			&& to.Scenes.RangeContainsOnlyWholeSegments(swappingRange)
			&& destinationScenes[0].Start == swappingRange.Start
			&& destinationScenes[^1].Start + destinationScenes[^1].Length == swappingRange.End
			&& destinationScenes.Zip(destinationScenes.Skip(1), (current, next) => current.Start + current.Length == next.Start).All(isContiguous => isContiguous);
	}

	/// <summary>
	/// Uses the same ShiftSpaceDrop rule as the Shift branch, so the predicted start matches where
	/// ShiftSpacesCommand will place the run.
	/// </summary>
	public static int PredictShiftLandingStart(Focus focus, WorkspaceSceneId fromSceneId, WorkspaceSceneId toSceneId, int dropIndex, int? forcedShiftSpaceDrop = null)
	{
		var fromScene = focus.Scenes.GetById(fromSceneId.Value);
		var toScene = focus.Scenes.GetById(toSceneId.Value);
		var isSingleMove = fromSceneId == toSceneId;
		var between = focus.Scenes.GetRangeBetween(fromScene, toScene);
		var spaceBetween = focus.Scenes.GetSpaceGridRange(between);
		var spaceDrop = forcedShiftSpaceDrop ?? ShiftSpaceDrop(focus, fromScene, isSingleMove, dropIndex);
		var landingIndex = MoveUtils.GetShiftDropIndex(spaceBetween, spaceDrop);
		// Turns the landing space index back into a track index by taking the start of that
		// space's range.
		return focus.Scenes.GetSpaceIndexRange(landingIndex).Start;
	}

	private static int ShiftSpaceDrop(Focus focus, WorkspaceScene fromScene, bool isSingleMove, int dropIndex)
	{
		var targetSpace = focus.Scenes.GetSpaceIndex(dropIndex);
		// A run always targets the space that contains dropIndex; only a single scene gets the
		// hovered-scene adjustment below.
		if (!isSingleMove)
		{
			return targetSpace;
		}

		var hoveredScene = focus.Scenes.GetSegmentOwningIndex(dropIndex);
		// Dropping on empty space, or onto the moving scene itself, keeps the plain target space.
		if (hoveredScene == null || hoveredScene.Id.Equals(fromScene.Id))
		{
			return targetSpace;
		}

		var hoveredSpace = focus.Scenes.GetSpaceGridRange(hoveredScene);
		// End is exclusive, so End - 1 is the hovered scene's last space. Moving forward onto a
		// later scene lands after it, and moving backward lands at its first space.
		return hoveredScene.Start >= fromScene.Start
			? hoveredSpace.End - 1
			: hoveredSpace.Start;
	}

	protected override Command CreateShadowCommand()
	{
		if (this.resolveWorkspace != null)
		{
			// Ids are captured now, so the shadow's resolvers look the foci up in the clone rather
			// than in the live workspace.
			var workspaceClone = this.resolveWorkspace().CloneDeep();
			var fromId = this.resolveFrom().Id;
			var toId = this.resolveTo().Id;
			return new MoveSceneCommand(
				resolveFrom: () => workspaceClone.FindFocus(fromId) ?? throw new HighLevelValidateException("Source focus no longer exists."),
				resolveTo: () => workspaceClone.FindFocus(toId) ?? throw new HighLevelValidateException("Target focus no longer exists."),
				fromSceneId: this.fromSceneId,
				toSceneId: this.toSceneId,
				dropIndex: this.dropIndex,
				timestamps: workspaceClone.TimestampTrackForFocus(workspaceClone.FindFocus(toId) ?? throw new HighLevelValidateException("Target focus no longer exists.")),
				resolveWorkspace: () => workspaceClone,
				forcedShiftSpaceDrop: this.forcedShiftSpaceDrop);
		}

		var fromFocus = this.resolveFrom();
		var toFocus = this.resolveTo();
		var fromClone = fromFocus.CloneShallow();
		// The same clone is reused when both foci share an id, so both resolvers return one object
		// and the move stays within one track.
		var toClone = fromFocus.Id.Equals(toFocus.Id) ? fromClone : toFocus.CloneShallow();
		return new MoveSceneCommand(() => fromClone, () => toClone, this.fromSceneId, this.toSceneId, this.dropIndex, this.timestamps, null, this.forcedShiftSpaceDrop);
	}
}
