/*
 * Turns a workspace's lanes, focuses, scenes and timestamps into target rectangles and a spatial
 * index for hit-testing. A layout input is built by WorkspaceLayoutInputFactory, optionally cut
 * down to one area, realized by WorkspaceLayoutRealization, and its bounds are then written onto
 * the live items. New bounds go into NextBounds only, so callers must call CommitTargetBounds
 * afterwards to make them current. With no area given, the story items and then the background
 * items are placed from one realization.
 */
using Elvoro.AppDomain.Workspace.Managers;
using Elvoro.AppDomain.Workspace.Support.Enums;
using Elvoro.Core.Support.BaseClasses;
using Elvoro.VisualCore.Geometry;
using Elvoro.VisualCore.Geometry.QuadTree;
using Elvoro.VisualCore.Workspace;

namespace Elvoro.AppDomain.Workspace.Rendering;

public static class WorkspaceLayout
{
	public static LayoutResult ComputeBounds(
		WorkspaceManager workspace)
	{
		var input =
			WorkspaceLayoutInputFactory.Build(workspace).Input;

		return ComputeBounds(workspace, input, null);
	}

	public static LayoutResult ComputeBounds(
		WorkspaceManager workspace,
		WorkspaceTimestampArea area)
	{
		var input =
			WorkspaceLayoutInputFactory.Build(workspace).Input;

		var emptyLanes =
			Array.Empty<WorkspaceLaneInput>();

		var emptyTimestamps =
			Array.Empty<WorkspaceTimestampInput>();

		// For any area other than Story, the background lanes and timestamps take the primary
		// slots and no gap anchors are passed. Story keeps the reason-card gap anchors and the
		// target entry gap requirements.
		var readingInput =
			area != WorkspaceTimestampArea.Story
				? new WorkspaceLayoutInput(
					input.BackgroundLanes,
					emptyLanes,
					input.BackgroundTimestamps,
					emptyTimestamps,
					Array.Empty<WorkspaceGapRequirement>())
				: new WorkspaceLayoutInput(
					input.Lanes,
					emptyLanes,
					input.Timestamps,
					emptyTimestamps,
					input.ReasonCardGapAnchors)
				{
					TargetEntryGapRequirements = input.TargetEntryGapRequirements
				};

		return ComputeBounds(workspace, readingInput, area);
	}

	private static LayoutResult ComputeBounds(
		WorkspaceManager workspace,
		WorkspaceLayoutInput input,
		WorkspaceTimestampArea? area)
	{
		var realized = WorkspaceLayoutRealization.Realize(input);

		var items =
			new List<GridIdentity>();

		var targetBounds =
			new Dictionary<Guid, Rect>();

		// A null area satisfies both this check and the next one, so the overload without an area
		// places story and background items together.
		if (area != WorkspaceTimestampArea.Background)
		{
			foreach (var timestamp in workspace.Timestamps.Items)
				Apply(
					timestamp,
					realized,
					items,
					targetBounds);

			foreach (var lane in workspace.Lanes.Items)
				ApplyLaneRow(
					lane,
					realized,
					items,
					targetBounds);
		}

		// Background items are skipped when there are no background lanes, even if background
		// timestamps exist.
		if (area != WorkspaceTimestampArea.Story
			 && workspace.BackgroundLanes.Items.Count > 0)
		{
			foreach (var timestamp in workspace.BackgroundTimestamps.Items)
				Apply(
					timestamp,
					realized,
					items,
					targetBounds);

			foreach (var lane in workspace.BackgroundLanes.Items)
				ApplyLaneRow(
					lane,
					realized,
					items,
					targetBounds);
		}

		// The tree is indexed by SweptBounds rather than NextBounds.
		var quadTree =
			QuadTree<GridIdentity>.Build(
				items,
				item => item.SweptBounds,
				maxDepth: 16,
				maxItemsPerNode: 8);

		return new LayoutResult(
			targetBounds,
			quadTree,
			realized.GapRegions,
			realized.GapMap,
			realized.BackgroundSectionTopPx);
	}

	/// <summary>
	/// Copies each item's staged NextBounds into Bounds. Until this runs, the items keep their
	/// previous bounds.
	/// </summary>
	public static void CommitTargetBounds(
		IEnumerable<GridIdentity> items)
	{
		foreach (var item in items)
			item.Bounds = item.NextBounds;
	}

	private static void ApplyLaneRow(
		Lane lane,
		WorkspaceLayoutOutput realized,
		List<GridIdentity> items,
		Dictionary<Guid, Rect> targetBounds)
	{
		Apply(lane, realized, items, targetBounds);

		foreach (var focus in lane.Focuses.Items)
		{
			Apply(focus, realized, items, targetBounds);

			foreach (var scene in focus.Scenes.Items)
			{
				// The inset is set before Apply so the scene carries the realized inset together
				// with its new bounds.
				scene.SpaceInset =
					realized.SceneSpaceInsets[scene.Id.Value];

				Apply(scene, realized, items, targetBounds);
			}
		}
	}

	private static void Apply(
		GridIdentity item,
		WorkspaceLayoutOutput realized,
		List<GridIdentity> items,
		Dictionary<Guid, Rect> targetBounds)
	{
		// An item without a realized bound fails here. A repeated Id overwrites its entry in
		// targetBounds but is still added to items twice.
		var target =
			realized.ItemBounds[item.Id];

		item.NextBounds =
			target;

		targetBounds[item.Id] =
			target;

		items.Add(item);
	}
}
