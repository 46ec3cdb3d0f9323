/*
 * Builds a tag-by-beat presence matrix for the given scenes. Rows are the distinct tags that pass
 * the analysis filter in any scene, ordered by name. Columns are every beat of every scene, in
 * scene order and then beat order. A cell is 1 when that beat carries the row's tag and 0
 * otherwise. Tags on beats that did not pass the filter get no row.
 */
namespace Elvoro.AppDomain.Analysis;

using System;
using System.Collections.Generic;
using System.Linq;
using Elvoro.AppDomain.Library.Tags;
using Elvoro.AppDomain.Workspace.Items.Scenes.Data;

public readonly record struct BeatPresenceRow(BaseTag Tag, int[] Counts);

public readonly record struct BeatPresenceGrid(string[] ColumnTitles, Guid[] ColumnSceneIds, IReadOnlyList<BeatPresenceRow> Rows);

public static class BeatPresenceColumns
{
	public static BeatPresenceGrid Build(IReadOnlyList<SceneData> scenes, AnalysisFilter filter)
	{
		// Keyed by tag id, so a tag that appears in several scenes becomes a single row, and
		// TryAdd keeps the first instance it meets.
		Dictionary<Guid, BaseTag> tagsById = [];

		foreach (SceneData scene in scenes)
		{
			foreach (BaseTag tag in SceneTagFilter.FilteredTags(scene, filter))
			{
				_ = tagsById.TryAdd(tag.Id.Value, tag);
			}
		}

		var tagRows = tagsById.Values.OrderBy(tag => tag.Name).ToList();

		var columns = scenes
			.SelectMany(scene => scene.Beats.Items.Select((beat, index) => (SceneId: scene.Id.Value, SceneTitle: scene.Title, BeatTitle: beat.Title, Event: beat, Index: index)))
			.ToList();

		// An untitled beat falls back to its 1-based position within its scene, so an untitled
		// third beat in "Opening" is titled "Opening / Event 3".
		string[] titles = [.. columns.Select(item => string.IsNullOrWhiteSpace(item.BeatTitle) ? $"{item.SceneTitle} / Event {item.Index + 1}" : $"{item.SceneTitle} / {item.BeatTitle}")];

		Guid[] sceneIds = [.. columns.Select(item => item.SceneId)];

		// Maps each tag id to its row so that beat tags can be found directly; a beat tag with no
		// entry here was filtered out and is skipped.
		Dictionary<Guid, int> rowIndexById = new(tagRows.Count);
		int[][] cells = new int[tagRows.Count][];

		for (int rowIndex = 0; rowIndex < tagRows.Count; rowIndex++)
		{
			rowIndexById[tagRows[rowIndex].Id.Value] = rowIndex;
			cells[rowIndex] = new int[columns.Count];
		}

		for (int beatIndex = 0; beatIndex < columns.Count; beatIndex++)
		{
			// Cells record presence rather than a tally, so a tag listed twice on one beat still
			// yields 1.
			foreach (Guid tagId in columns[beatIndex].Event.Tags.Items.Select(beatTag => beatTag.Id.Value).Distinct())
			{
				if (rowIndexById.TryGetValue(tagId, out int rowIndex))
				{
					cells[rowIndex][beatIndex] = 1;
				}
			}
		}

		List<BeatPresenceRow> rows = new(tagRows.Count);
		for (int rowIndex = 0; rowIndex < tagRows.Count; rowIndex++)
		{
			rows.Add(new BeatPresenceRow(tagRows[rowIndex], cells[rowIndex]));
		}

		return new BeatPresenceGrid(titles, sceneIds, rows);
	}
}
