/*
 * Removes blank space from every lane in the story or background track, and from the timestamp
 * that covers it. The outer command checks its arguments and queues one single-space removal per
 * requested space, all at the same index. Each single removal shrinks or shifts the focuses,
 * scenes, merge offsets, lanes and timestamp touched by that space. Every child command finds its
 * lane or focus again by id through resolveWorkspace, so the whole group can run against a
 * deep-cloned workspace for its shadow.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Elvoro.AppDomain.Workspace;
using Elvoro.AppDomain.Workspace.Items.Focuses;
using Elvoro.AppDomain.Workspace.Items.Scenes.Presentation;
using Elvoro.AppDomain.Workspace.Managers;
using Elvoro.AppDomain.Workspace.Support.Enums;
using Elvoro.Commands.AppDomain.Workspace.Focuses;
using Elvoro.Commands.AppDomain.Workspace.Scenes.WorkspaceScenes.FocusLevel;
using Elvoro.Core.CommandCore;
using Elvoro.Core.CommandCore.Contiguous.Identity;
using Elvoro.Core.CommandCore.Contiguous.Span;
using Elvoro.Core.CommandCore.Segment;
using Elvoro.Core.Geometry.Ranges;
using Elvoro.Core.Ids;
using Elvoro.Core.Structures.Tracks;
using Elvoro.Core.Support.Exceptions;

namespace Elvoro.Commands.AppDomain.Workspace.Lanes;

/// <summary>
/// Removes a shared workspace space from every lane in the selected track.
/// </summary>
/// <remarks>
/// The command removes the requested count one unit at a time, keeping focuses that
/// overlap a space attached.
/// </remarks>
public class WorkspaceRemoveBlankSpaceCommand(
	Func<WorkspaceManager> resolveWorkspace,
	int removeIndex,
	int spaceCount,
	WorkspaceTimestampArea area = WorkspaceTimestampArea.Story)
	: GroupCommand
{
	/// <summary>
	/// Initializes the command against one mutable workspace instance.
	/// </summary>
	public WorkspaceRemoveBlankSpaceCommand(
		WorkspaceManager workspace,
		int removeIndex,
		int spaceCount,
		WorkspaceTimestampArea area = WorkspaceTimestampArea.Story)
		: this(() => workspace, removeIndex, spaceCount, area) { }

	/// <inheritdoc />
	protected override Command CreateShadowCommand()
	{
		// The shadow works on a deep clone, so dry runs never share lanes, focuses or timestamps
		// with the live workspace.
		WorkspaceManager workspaceClone = resolveWorkspace().CloneDeep();
		return new WorkspaceRemoveBlankSpaceCommand(() => workspaceClone, removeIndex, spaceCount, area);
	}

	/// <inheritdoc />
	protected override void ValidateAdmission()
	{
		base.ValidateAdmission();
		if (removeIndex < 0)
		{
			throw new HighLevelValidateException("Remove index is out of bounds.");
		}

		if (spaceCount < 0)
		{
			throw new HighLevelValidateException("Space count cannot be negative.");
		}
	}

	/// <inheritdoc />
	protected override bool HasGroupWork()
	{
		// A count of zero passes validation but queues nothing.
		return spaceCount > 0;
	}

	/// <inheritdoc />
	protected override void PopulateCommands()
	{
		for (int i = 0; i < spaceCount; i++)
		{
			// Each removal pulls later content back by one space, so the same index reaches the
			// next space: removeIndex 8 with spaceCount 3 queues three removals at 8.
			AddCommand(new RemoveSingleWorkspaceSpaceCommand(resolveWorkspace, removeIndex, area));
		}
	}
}

/// <summary>
/// Removes one space from every lane and from the timestamp that covers it.
/// </summary>
internal sealed class RemoveSingleWorkspaceSpaceCommand(
	Func<WorkspaceManager> resolveWorkspace,
	int removeIndex,
	WorkspaceTimestampArea area) : GroupCommand
{
	protected override Command CreateShadowCommand()
	{
		WorkspaceManager clone = resolveWorkspace().CloneDeep();
		return new RemoveSingleWorkspaceSpaceCommand(() => clone, removeIndex, area);
	}

	protected override void ValidateAdmission()
	{
		base.ValidateAdmission();
		WorkspaceManager manager = resolveWorkspace();
		// removeIndex is an offset in units, not a space index; region spans one space of length
		// units from it.
		int length = manager.Timestamps.SpaceLength;
		HalfOpenRange region = new(removeIndex, length);
		// Lanes ending at or before the region start are untouched, so they are not checked.
		foreach (Lane lane in Lanes(manager).Items.Where(candidate => candidate.Length > region.Start))
		{
			Focus? straddling = lane.Focuses.Items.FirstOrDefault(focus => focus.Range.Overlaps(region));
			// With a space of 4 units and a focus SpaceLength of 4, a 4-unit focus would shrink to
			// 0, below 4, and is refused.
			if (straddling is not null && straddling.Length - length < straddling.SpaceLength)
			{
				throw new HighLevelValidateException(
					"Cannot remove this space because it is the last space occupied by a focus. Move the focus first.");
			}

			// Only the part of the space inside the lane counts: removeIndex 8, length 4 and a
			// 10-unit lane give localLength 2, leaving 8 units.
			int localLength = Math.Min(region.End, lane.Length) - region.Start;
			if (lane.Length - localLength < lane.SpaceLength)
			{
				throw new HighLevelValidateException(
					"Cannot remove this space because it is the last space in a lane.");
			}
		}
	}

	protected override bool HasGroupWork()
	{
		WorkspaceManager manager = resolveWorkspace();
		// Work exists if any lane reaches past the index or a timestamp covers it, even when no
		// lane does.
		return Lanes(manager).Items.Any(lane => lane.Length > removeIndex) ||
			   TimestampCovering(manager) is not null;
	}

	protected override void PopulateCommands()
	{
		WorkspaceManager manager = resolveWorkspace();
		int length = manager.Timestamps.SpaceLength;
		HalfOpenRange region = new(removeIndex, length);

		// The list is taken up front from the unchanged workspace; all later steps refer to lanes
		// and focuses only by id.
		var lanes = Lanes(manager).Items.Where(candidate => candidate.Length > region.Start).ToList();

		foreach (Lane lane in lanes)
		{
			LaneId laneId = lane.Id;
			Focus? straddling = lane.Focuses.Items.FirstOrDefault(focus => focus.Range.Overlaps(region));
			int localLength;

			if (straddling is not null)
			{
				FocusId focusId = straddling.Id;
				// localStart is the removed space's offset inside the focus; scenes overlapping
				// [localStart, localStart + length) are deleted first.
				int localStart = region.Start - straddling.Start;
				List<WorkspaceSceneId> coveringScenes = straddling.Scenes.Items
					.Where(scene => scene.Start < localStart + length && scene.Range.End > localStart)
					.Select(scene => scene.Id)
					.ToList();
				if (coveringScenes.Count > 0)
				{
					AddCommand(new RemoveSceneCommand(() => ResolveFocus(laneId, focusId), coveringScenes));
				}

				AddCommand(new RemoveBlankSpaceCommand<WorkspaceScene>(
					() => ResolveFocus(laneId, focusId).Scenes,
					new HalfOpenRange(localStart / length, 1)));
				AddCommand(new SegmentResizeCommand<Focus>(
					() => ResolveLane(laneId).Focuses,
					focusId.Value,
					straddling.Length - length,
					higherSpaces: null));

				int shiftFrom = localStart + length;
				// Merge offsets inside the removed space snap to localStart, later ones move back
				// by length, and all are capped at maximum. Focus length 12, space 4, SpaceLength
				// 4, localStart 4: offset 6 becomes 4, and offset 10 becomes 6, capped to 4.
				int maximum = straddling.Length - length - straddling.SpaceLength;
				foreach (FocusConnect connection in straddling.Incoming.Items
					.Where(connection => connection.MergeOffset >= localStart))
				{
					int resolved = Math.Min(
						connection.MergeOffset < shiftFrom ? localStart : connection.MergeOffset - length,
						maximum);
					// Unchanged offsets get no command.
					if (resolved != connection.MergeOffset)
					{
						AddCommand(new SetFocusConnectMergeOffsetCommand(resolveWorkspace, connection.Id, resolved));
					}
				}

				// The shrink is queued before this move, so the following focuses move back into
				// the room it freed, keeping their gaps.
				IReadOnlyList<Focus> after = lane.Focuses.GetAllNext(straddling);
				if (after.Count > 0)
				{
					AddCommand(new SegmentMoveCommand<Focus>(
						() => ResolveLane(laneId).Focuses,
						after.Select(focus => focus.Id.Value).ToList(),
						after[0].Start - length,
						higherSpaces: null));
				}
			}
			else
			{
				// No content inside the region: pull focuses that start beyond it back by exactly
				// one space.
				List<Focus> beyond = lane.Focuses.Items.Where(focus => focus.Start >= region.End)
					.OrderBy(focus => focus.Start)
					.ToList();
				if (beyond.Count > 0)
				{
					AddCommand(new SegmentMoveCommand<Focus>(
						() => ResolveLane(laneId).Focuses,
						beyond.Select(focus => focus.Id.Value).ToList(),
						beyond[0].Start - length,
						higherSpaces: null));
				}
			}

			localLength = Math.Min(region.End, lane.Length) - region.Start;
			// The lane shrinks by the same clipped length checked during admission.
			AddCommand(new IdentityResizeCommand<Lane>(
				() => Lanes(resolveWorkspace()),
				laneId.Value,
				lane.Length - localLength));
		}

		Timestamp? stamp = TimestampCovering(manager);
		if (stamp is null)
		{
			return;
		}

		// Timestamp lengths count spaces: a one-space timestamp is removed outright, a longer one
		// loses one space.
		if (stamp.Length <= 1)
		{
			AddCommand(new SpanRemoveCommand<Timestamp>(
				() => resolveWorkspace().TimestampTrack(area),
				new[] { stamp.Id.Value }));
		}
		else
		{
			AddCommand(new SpanResizeCommand<Timestamp>(
				() => resolveWorkspace().TimestampTrack(area),
				stamp.Id.Value,
				stamp.Length - 1));
		}
	}

	private Timestamp? TimestampCovering(WorkspaceManager manager)
	{
		SpanTrack<Timestamp> track = manager.TimestampTrack(area);
		// Converts the unit offset to a space index: removeIndex 8 with SpaceLength 4 looks for
		// the timestamp whose range holds space 2.
		int spaceIndex = removeIndex / track.SpaceLength;
		return track.Items.FirstOrDefault(timestamp =>
		{
			HalfOpenRange range = track.GetRangeOf(timestamp);
			return range.Start <= spaceIndex && spaceIndex < range.End;
		});
	}

	/// <summary>
	/// Any area other than Background selects the main lane track.
	/// </summary>
	private IdentityTrack<Lane> Lanes(WorkspaceManager manager) =>
		area == WorkspaceTimestampArea.Background ? manager.BackgroundLanes : manager.Lanes;

	/// <summary>
	/// Looks up again on every call, so queued commands act on whatever workspace resolveWorkspace
	/// returns when they run.
	/// </summary>
	private Lane ResolveLane(LaneId laneId) => Lanes(resolveWorkspace()).GetById(laneId.Value);

	private Focus ResolveFocus(LaneId laneId, FocusId focusId) => ResolveLane(laneId).Focuses.GetById(focusId.Value);
}
