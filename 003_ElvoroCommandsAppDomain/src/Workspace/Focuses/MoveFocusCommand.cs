/*
 * Moves a set of focuses from one lane's focus track to a start position on another lane, or on
 * the same lane, by building a group of subcommands. Lanes are fetched through delegates each time
 * they are needed, so the command works on whatever lane objects the delegates return at that
 * moment. When a workspace resolver is present, admission checks the story root ordering, how
 * terminal focuses end and scene timestamp coverage against the post-move layout, and shadows
 * deep-clone the whole workspace. Population optionally shortens focuses and clamps incoming merge
 * offsets first, then adds the move and one auto-expand per focus.
 */
using Elvoro.AppDomain.Workspace;
using Elvoro.AppDomain.Workspace.Items.Focuses;
using Elvoro.AppDomain.Workspace.Items.Scenes;
using Elvoro.AppDomain.Workspace.Managers;
using Elvoro.AppDomain.Workspace.Support.Enums;
using Elvoro.Commands.AppDomain.Workspace.Focuses.Utils;
using Elvoro.Core.CommandCore;
using Elvoro.Core.CommandCore.Segment;
using Elvoro.Core.DomainLogic.OrchestratorMutation.Segment;
using Elvoro.Core.Geometry;
using Elvoro.Core.Geometry.Ranges;
using Elvoro.Core.Ids;
using Elvoro.Core.Structures.Tracks;
using Elvoro.Core.Support.Exceptions;
using Elvoro.Core.Support.Interfaces.Collections.Contiguous;

namespace Elvoro.Commands.AppDomain.Workspace.Focuses {

	public class MoveFocusCommand : GroupCommand {

		/// <summary>
		/// Cleared and refilled on every PopulateCommands run, so it lists only connections clamped
		/// by the latest population.
		/// </summary>
		private readonly List<Guid> _clippedMergeConnectionIds = new();
		public IReadOnlyList<Guid> ClippedMergeConnectionIds => _clippedMergeConnectionIds;

		private readonly Func<Lane> resolveSource;
		private readonly Func<Lane> resolveDestination;
		private readonly IReadOnlyList<FocusId> focusIds;
		private readonly int newStart;
		private readonly bool allowClipping;
		private readonly Func<WorkspaceManager>? resolveWorkspace;
		/// <summary>
		/// With the default arguments there is no workspace resolver, so the workspace checks in
		/// ValidateResolution, PrepareUndo and ValidateAdmission are skipped and merge offsets are
		/// never clamped.
		/// </summary>
		public MoveFocusCommand(
			Func<Lane> resolveSource,
			Func<Lane> resolveDestination,
			IReadOnlyList<FocusId> focusIds,
			int newStart,
			bool allowClipping = false,
			Func<WorkspaceManager>? resolveWorkspace = null
		) {
			this.resolveSource = resolveSource;
			this.resolveDestination = resolveDestination;
			this.focusIds = focusIds;
			this.newStart = newStart;
			this.allowClipping = allowClipping;
			this.resolveWorkspace = resolveWorkspace;
		}

		/// <summary>
		/// Uses the same resolver for source and destination, giving a move within one lane without
		/// clipping.
		/// </summary>
		public MoveFocusCommand(
			Func<Lane> resolveLane,
			IReadOnlyList<FocusId> focusIds,
			int newStart
		) : this(resolveLane, resolveLane, focusIds, newStart) {
		}

		/// <summary>
		/// The lambdas look lanes up by id in the workspace on each call instead of holding the
		/// passed lane objects; clipping is turned on.
		/// </summary>
		public MoveFocusCommand(
			WorkspaceManager workspace,
			Lane source,
			Lane destination,
			IReadOnlyList<Focus> focuses,
			int newStart
		) : this(
			() => workspace.Lanes.GetById(source.Id.Value),
			() => workspace.Lanes.GetById(destination.Id.Value),
			focuses.Select(f => f.Id).ToList(),
			newStart,
			allowClipping: true,
			resolveWorkspace: () => workspace
		) {
		}

		public MoveFocusCommand(
			WorkspaceManager workspace,
			Lane lane,
			IReadOnlyList<Focus> focuses,
			int newStart
		) : this(
			() => workspace.Lanes.GetById(lane.Id.Value),
			() => workspace.Lanes.GetById(lane.Id.Value),
			focuses.Select(f => f.Id).ToList(),
			newStart,
			allowClipping: true,
			resolveWorkspace: () => workspace
		) {
		}

		/// <summary>
		/// A shadow with a workspace gets a deep-cloned workspace, and its lanes are found in that
		/// clone by id, so the shadow never touches the live lanes.
		/// </summary>
		protected override Command? CreateShadowCommand() {
			if (resolveWorkspace != null) {
				var workspaceClone = resolveWorkspace!().CloneDeep();
				var sourceId = resolveSource().Id;
				var destinationId = resolveDestination().Id;
				var sourceLaneClone = workspaceClone.Lanes.GetById(sourceId.Value);
				var destinationLaneClone = workspaceClone.Lanes.GetById(destinationId.Value);
				return new MoveFocusCommand(
					() => sourceLaneClone,
					() => destinationLaneClone,
					focusIds,
					newStart,
					allowClipping,
					() => workspaceClone
				);
			}

			var newSource = resolveSource().CloneShallow();
			// When both resolvers return the same lane, one shallow clone is reused so the shadow
			// still moves within a single track.
			var newDestination = ReferenceEquals(resolveSource(), resolveDestination()) ? newSource : resolveDestination().CloneShallow() ;

			return new MoveFocusCommand(
				() => newSource,
				() => newDestination,
				focusIds,
				newStart,
				allowClipping
			);
		}

		protected override void ValidateResolution() {
			base.ValidateResolution();

			if (resolveWorkspace == null) {
				return;
			}

			// Only the lookup of the ids on the source lane matters here; the returned focuses are
			// discarded.
			resolveSource().Focuses.GetItems(focusIds.Select(id => id.Value).ToList());
		}

		protected override void PrepareUndo() {
			base.PrepareUndo();

			if (resolveWorkspace == null) {
				return;
			}

			// Same lookup as in ValidateResolution, but on the destination lane; the result is
			// discarded.
			resolveDestination().Focuses.GetItems(focusIds.Select(id => id.Value).ToList());
		}

		protected override void ValidateAdmission() {
			base.ValidateAdmission();

			if (resolveWorkspace == null) {
				return;
			}

			var workspace = resolveWorkspace!();
			var source = resolveSource().Focuses;
			var destination = resolveDestination().Focuses;

			// Sorting by start makes element 0 the earliest selected focus, which anchors the
			// snap; an empty selection skips every check.
			var selectedFocuses = source
				.GetItems(focusIds.Select(id => id.Value).ToList())
				.OrderBy(f => f.Start)
				.ToList()!;
			if (selectedFocuses.Count == 0) {
				return;
			}

			// A single focus snaps by distance, a group snaps on its earliest member, and every
			// selected focus shifts by the same offset; for example, earliest start 10 snapped to
			// 25 gives an offset of 15.
			var computedOffset = selectedFocuses.Count == 1
				? SegmentTrackOrchestrator<Focus>.GetSnapByDistanceIndex(source, destination, selectedFocuses[0], newStart)
				: SegmentTrackOrchestrator<Focus>.GetSnapIndex(source, destination, selectedFocuses[0], newStart);
			var offset = computedOffset - selectedFocuses[0].Start;

			var movedIds = new HashSet<Guid>(focusIds.Select(id => id.Value));

			// Compares post-move starts, with only selected focuses shifted; an equal start is
			// allowed. For example, root at 0 unmoved and a focus at 3 moved by -5 lands at -2,
			// which is before 0 and throws.
			var rootFocus = workspace.RootFocus;
			if (rootFocus != null) {
				var rootPostMoveStart = movedIds.Contains(rootFocus.Id.Value)
					? rootFocus.Start + offset
					: rootFocus.Start;
				var rootMovesBefore = workspace.GetAllFocuses().Any(candidate => {
					var closestStart = movedIds.Contains(candidate.Id.Value)
						? candidate.Start + offset
						: candidate.Start;
					return closestStart < rootPostMoveStart;
				});
				if (rootMovesBefore) {
					throw new HighLevelValidateException("No focus may start before the story root.");
				}
			}

			foreach (var focus in selectedFocuses) {
				var isBackgroundFocus = workspace.IsBackgroundFocus(focus.Id);
				var focusStart = focus.Start + offset;
				// A story focus with no outgoing connections must keep ending at the timeline end.
				// The boundary is the smallest start at or after its new end, taken from unmoved
				// destination focuses and the shifted starts of the other moved focuses, or the
				// track extent if there is none.
				if (!isBackgroundFocus && focus.Outgoing.Count == 0) {
					var newFocusEnd = focusStart + focus.Length;
					var nextBoundary = destination.Items
						.Where(f => !movedIds.Contains(f.Id.Value))
						.Select(f => f.Start)
						.Concat(
							selectedFocuses
								.Where(other => other.Id.Value != focus.Id.Value)
								.Select(other => other.Start + offset)
						)
						.Where(start => start >= newFocusEnd)
						.DefaultIfEmpty(destination.Extent)
						.Min();
					if (nextBoundary != workspace.TimelineEnd) {
						throw new HighLevelValidateException("Cannot move the focus there because it has no outgoing connector, and a terminal Story focus must continue to end exactly at the timeline end.");
					}
				}

				var area = isBackgroundFocus
					? WorkspaceTimestampArea.Background
					: WorkspaceTimestampArea.Story;

				// Ranges come from the timestamp track of the area the focus belongs to:
				// background or story.
				var timestampRanges = workspace.TimestampTrack(area).Items
					.Select(timestamp => workspace.GetTimestampIndexRange(timestamp, area))
					.ToList();
				// Each scene range is shifted by the focus's new start and must fit inside at
				// least one of those ranges.
				foreach (var scene in focus.Scenes.Items) {
					var sceneWorldRange = scene.Range.Shift(focusStart);
					if (!timestampRanges.Any(timestampRange => timestampRange.Contains(sceneWorldRange))) {
						throw new HighLevelValidateException("Cannot move the focus there because a scene would no longer be fully covered by exactly one timestamp.");
					}
				}
			}
		}

		protected override void PopulateCommands() {
			_clippedMergeConnectionIds.Clear();
			var sortedFocuses = resolveSource().Focuses
				.GetItems(focusIds.Select(id => id.Value).ToList())
				.OrderBy(f => f.Start)
				.ToList()!;
			// Clipping only ever shortens focuses; starts are left to the move command.
			if (allowClipping) {
				// This offset uses newStart with the same snapping applied during
				// admission.
				var snappedStart = sortedFocuses.Count == 1
					? SegmentTrackOrchestrator<Focus>.GetSnapByDistanceIndex(resolveSource().Focuses, resolveDestination().Focuses, sortedFocuses[0], newStart)
					: SegmentTrackOrchestrator<Focus>.GetSnapIndex(resolveSource().Focuses, resolveDestination().Focuses, sortedFocuses[0], newStart);
				var offset = snappedStart - sortedFocuses[0].Start;
				var trackExtent = resolveDestination().Focuses.Extent;
				// Starts of unmoved destination focuses, which are the obstacles a moved focus may
				// be clipped against.
				var otherStarts = resolveDestination().Focuses.Items.Where(f => !focusIds.Contains(f.Id)).Select(f => f.Start).ToList();
				foreach (var focus in sortedFocuses) {
					var committedLength = WorkspaceDragGeometry.ResolveMoveCommittedLength(
						focus.Start + offset,
						focus.Length,
						focus.Outgoing.Count > 0,
						trackExtent,
						otherStarts
					);
					if (committedLength < focus.Length) {
						if (resolveWorkspace != null) {
							// An incoming merge offset may not exceed the clipped length minus the
							// space length; for example, length 30 and space 10 give at most 20,
							// so an offset of 25 is set to 20 and its id is recorded.
							var maximumMergeOffset = committedLength - focus.SpaceLength;
							var overlyLargeIncomingMergeConnections = focus.Incoming.Items
								.Where(connection => connection.MergeOffset > maximumMergeOffset);
							foreach (var connection in overlyLargeIncomingMergeConnections) {
								AddCommand(new SetFocusConnectMergeOffsetCommand(
									resolveWorkspace,
									connection.Id,
									maximumMergeOffset
								));
								_clippedMergeConnectionIds.Add(connection.Id.Value);
							}
						}
						// The resize targets the source track because the focus has not moved yet
						// at this point; it is added ahead of the move.
						AddCommand(new SegmentResizeCommand<Focus>(
							() => resolveSource().Focuses,
							focus.Id.Value,
							committedLength
						));
					}
				}
			}
			// Receives the raw newStart, not the snapped start, and is added after any resize and
			// merge-offset commands.
			AddCommand(new SegmentMoveCommand<Focus>(
				() => resolveSource().Focuses,
				() => resolveDestination().Focuses,
				focusIds.Select(id => id.Value).ToList(),
				newStart));
			// One auto-expand per focus id, on the destination lane, added after the move.
			foreach (var foc in focusIds) {
				AddCommand(new AutoExpandFocusCommand(resolveDestination, foc));
			}
		}
	}
}
