/*
 * Moves consequences within a scene's Consequences track. All the work is delegated to
 * TrackItemShiftCommand with a track selector and unwrapped ids.
 */
using System;
using Elvoro.AppDomain.Workspace.Items.Consequences;
using Elvoro.AppDomain.Workspace.Items.Scenes.Data;
using Elvoro.Commands.AppDomain.Shared;
using Elvoro.Core.Ids;
using Elvoro.Core.Structures.Tracks;

namespace Elvoro.Commands.AppDomain.Workspace.Scenes.SceneData;

public sealed class ShiftSceneConsequenceCommand : TrackItemShiftCommand<Items.Scenes.Data.SceneData, ConsequenceData>
{
	/// <summary>
	/// The from id and the to id are unwrapped to their raw values before the base receives them,
	/// together with dropIndex.
	/// </summary>
	public ShiftSceneConsequenceCommand(
		Func<Items.Scenes.Data.SceneData> resolveScene,
		ConsequenceId fromItemId,
		ConsequenceId toItemId,
		int dropIndex)
		: base(resolveScene,
			scene => scene.Consequences,
			fromItemId.Value,
			toItemId.Value,
			dropIndex)
	{
	}

	public override string DisplayLabel => "Reorder outcome";
}
