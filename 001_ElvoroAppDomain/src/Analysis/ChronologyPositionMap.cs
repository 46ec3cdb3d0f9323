/*
 * Maps each scene's id to its workspace start position; if an id repeats, the start of the last
 * such scene wins.
 */
namespace Elvoro.AppDomain.Analysis;

using System.Collections.Generic;
using Elvoro.AppDomain.Workspace.Items.Scenes.Presentation;
using Elvoro.Core.Ids;

public static class ChronologyPositionMap
{
	public static IReadOnlyDictionary<SceneId, int> Build(IEnumerable<WorkspaceScene> scenes)
	{
		Dictionary<SceneId, int> positionById = new();
		foreach (WorkspaceScene scene in scenes)
		{
			positionById[scene.Scene.Data.Id] = scene.Start;
		}

		return positionById;
	}
}
