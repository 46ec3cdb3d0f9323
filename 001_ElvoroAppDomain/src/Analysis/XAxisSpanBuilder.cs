/*
 * Turns per-scene index ranges into labelled x-axis spans for a chart. On the chronology axis
 * there is one span per workspace timestamp, each at depth 0. On any other axis the story's folder
 * tree is converted into walk folders for HierarchyBucketMath, which produces nested spans. Either
 * result is then tiled against the series count and trimmed to the deepest layers. Build returns
 * null when there are no ranges or no groups.
 */
namespace Elvoro.AppDomain.Analysis;

using System;
using System.Collections.Generic;
using System.Linq;
using Elvoro.AppDomain.Analysis.Results.Metrics;
using Elvoro.AppDomain.FileExplorer.FolderInterfaces.Instances;
using Elvoro.AppDomain.Library.StoryPosition;
using Elvoro.AppDomain.Workspace;
using Elvoro.AppDomain.Workspace.Items.Scenes.Data;
using Elvoro.AppDomain.Workspace.Items.Scenes.Presentation;
using Elvoro.Core.Ids;
using Elvoro.VisualCore.Charts;

/// <summary>
/// Builds grouped x-axis spans from the story's scene folders or from the
/// chronology timestamps for the metrics chart.
/// Hierarchy walking and tiling live in Elvoro.VisualCore.
/// </summary>
public static class XAxisSpanBuilder
{
	public static IReadOnlyList<XAxisSpan>? Build(
		IReadOnlyDictionary<SceneId, (int Min, int Max)> rangeById,
		SceneFolder storyScenePosition,
		WorkspaceManager workspace,
		SceneAxis axis,
		int seriesCount,
		int maxLayers)
	{
		// With no scene ranges there is nothing to group, so the caller gets null and no span
		// axis.
		if (rangeById.Count == 0)
		{
			return null;
		}

		// Every axis value other than Chronology takes the discourse (folder) path.
		var chrono = axis == SceneAxis.Chronology;

		IReadOnlyList<XAxisSpan>? spans = TileSpans(chrono
				? BuildChronologyGroups(rangeById, workspace)
				: BuildDiscourseGroups(rangeById, storyScenePosition),
			seriesCount);

		// Trimming happens only after tiling, and a null result from either grouping path passes
		// straight through.
		return spans == null ? null : Trim(spans, maxLayers);
	}

	static IReadOnlyList<XAxisSpan>? BuildChronologyGroups(
		IReadOnlyDictionary<SceneId, (int Min, int Max)> rangeById,
		WorkspaceManager workspace)
	{
		var groups = new List<XAxisSpan>();

		// A timestamp whose scenes all lack a range is skipped, so it produces no empty span.
		foreach (Workspace.Managers.Timestamp timeSpan in workspace.Timestamps.Items)
		{
			IEnumerable<SceneId> sceneIds = workspace.GetScenesInTimestampSpan(timeSpan).Select(scene => scene.Scene.Data.Id);

			if (TryFoldExtent(sceneIds, rangeById, out int min, out int max))
			{
				groups.Add(new XAxisSpan(timeSpan.Text, min, max, 0));
			}
		}

		return groups.Count > 0 ? groups : null;
	}

	/// <summary>
	/// Performs the same folder walk as BuildDiscourseGroups but returns the indexed spans without
	/// tiling or trimming. An empty input gives an empty list rather than null.
	/// </summary>
	public static IReadOnlyList<IndexedHierarchySpan> BuildRawDiscourseSpans(
		IReadOnlyDictionary<SceneId, (int Min, int Max)> rangeById,
		SceneFolder storyScenePosition)
	{
		if (rangeById.Count == 0)
		{
			return [];
		}

		// Only folders directly under the story root are walked, so scenes placed at the root
		// itself belong to no span.
		return HierarchyBucketMath.WalkFolderTree([.. storyScenePosition.Items.Items.OfType<SceneFolder>().Select(folder => ToWalkFolder(folder, rangeById))]);
	}

	static IReadOnlyList<XAxisSpan>? BuildDiscourseGroups(
		IReadOnlyDictionary<SceneId, (int Min, int Max)> rangeById,
		SceneFolder storyScenePosition)
	{
		var spans = HierarchyBucketMath
			.WalkFolderTree([.. storyScenePosition.Items.Items.OfType<SceneFolder>().Select(folder => ToWalkFolder(folder, rangeById))])
			.Select(span => new XAxisSpan(span.Label, span.StartIndex, span.EndIndex, span.Depth))
			.ToList();

		return spans.Count > 0 ? spans : null;
	}

	/// <summary>
	/// Recursively mirrors one folder: subfolders become children, and scenes with a range entry
	/// become owned ranges. Scenes without a range and all other item kinds are dropped, but the
	/// folder itself is kept even if it ends up empty.
	/// </summary>
	static HierarchyWalkFolder ToWalkFolder(
		SceneFolder folder,
		IReadOnlyDictionary<SceneId, (int Min, int Max)> rangeById)
	{
		var owned = new List<(int Min, int Max)>();
		var children = new List<HierarchyWalkFolder>();

		foreach (ISceneExplore explore in folder.Items.Items)
		{
			switch (explore)
			{
				case SceneFolder sf:
					children.Add(ToWalkFolder(sf, rangeById));
					break;
				case SceneData scene when rangeById.TryGetValue(scene.Id, out (int Min, int Max) range):
					owned.Add(range);
					break;
			}
		}

		return new HierarchyWalkFolder(folder.Name, owned, children, folder.Id.Value);
	}

	static bool TryFoldExtent(
		IEnumerable<SceneId> sceneIds,
		IReadOnlyDictionary<SceneId, (int Min, int Max)> rangeById,
		out int min,
		out int max)
	{
		// These start values make the fold fail when nothing matches, because max stays below min.
		// For example, the ranges (3,5) and (8,9) fold to 3..9.
		min = int.MaxValue;
		max = int.MinValue;

		foreach (SceneId sceneId in sceneIds)
		{
			if (rangeById.TryGetValue(sceneId, out (int Min, int Max) range))
			{
				min = Math.Min(min, range.Min);
				max = Math.Max(max, range.Max);
			}
		}

		return max >= min;
	}

	/// <summary>Depth-tiled spans via HierarchyBucketMath.</summary>
	static IReadOnlyList<XAxisSpan>? TileSpans(IReadOnlyList<XAxisSpan>? spans, int seriesCount)
	{
		if (spans == null || spans.Count == 0)
		{
			return spans;
		}

		IReadOnlyList<IndexedHierarchySpan> indexed = [.. spans.Select(span => new IndexedHierarchySpan(span.Label, (int)span.StartIndex, (int)span.EndIndex, span.Depth, null))];

		return [.. HierarchyBucketMath.TileSpans(indexed, seriesCount).Select(span => new XAxisSpan(span.Label, span.StartIndex, span.EndIndex, span.Depth))];
	}

	public static IReadOnlyList<XAxisSpan> Trim(IReadOnlyList<XAxisSpan> spans, int maxLayers)
	{
		// Depths are sorted in descending order, so Take keeps the largest depth values. For
		// example, with depths {0,1,2} and maxLayers 2, the depth-0 spans are dropped. Math.Max
		// keeps at least one depth even when maxLayers is zero or negative.
		List<int> orderedDepths = [.. spans.Select(span => span.Depth).Distinct().OrderByDescending(depth => depth)];

		if (orderedDepths.Count <= maxLayers)
		{
			return spans;
		}

		HashSet<int> keep = [.. orderedDepths.Take(Math.Max(1, maxLayers))];

		return spans.Where(span => keep.Contains(span.Depth)).ToList();
	}

	public static IReadOnlyList<XAxisSpan> FilterToDepths(
		IReadOnlyList<XAxisSpan> spans,
		IReadOnlySet<int> selectedDepths)
	{
		// Spans whose depth is not selected are removed, so an empty selection yields an empty
		// list.
		return spans.Where(span => selectedDepths.Contains(span.Depth)).ToList();
	}

	public static int RowCount(IReadOnlyList<XAxisSpan>? spans)
	{
		// Each distinct depth occupies one axis row; null or empty input needs no rows.
		return spans == null || spans.Count <= 0 ? 0 : spans.Select(span => span.Depth).Distinct().Count();
	}
}
