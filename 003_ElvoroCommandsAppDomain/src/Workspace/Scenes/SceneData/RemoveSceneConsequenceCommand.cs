/*
 * Removes one or more consequences from a scene's Consequences track. All the work is delegated to
 * TrackItemRemoveCommand, which gets a scene resolver, a selector picking the track, and the raw
 * id values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Elvoro.AppDomain.Workspace.Items.Consequences;
using Elvoro.AppDomain.Workspace.Items.Scenes.Data;
using Elvoro.Commands.AppDomain.Shared;
using Elvoro.Core.Ids;
using Elvoro.Core.Structures.Tracks;

namespace Elvoro.Commands.AppDomain.Workspace.Scenes.SceneData;

public class RemoveSceneConsequenceCommand : TrackItemRemoveCommand<Items.Scenes.Data.SceneData, ConsequenceData>
{
	/// <summary>
	/// Select is deferred, so each ConsequenceId is unwrapped to its Value whenever the base
	/// command enumerates the sequence.
	/// </summary>
	public RemoveSceneConsequenceCommand(
		Func<Items.Scenes.Data.SceneData> resolveScene,
		IEnumerable<ConsequenceId> consequenceIds)
		: base(resolveScene,
			scene => scene.Consequences,
			consequenceIds.Select(id => id.Value))
	{
	}

	public RemoveSceneConsequenceCommand(
		Func<Items.Scenes.Data.SceneData> resolveScene,
		ConsequenceId consequenceId)
		: this(resolveScene, new[] { consequenceId })
	{
	}

	/// <summary>
	/// The lambda captures this scene instance, so every resolve returns the same object.
	/// </summary>
	public RemoveSceneConsequenceCommand(
		Items.Scenes.Data.SceneData scene,
		ConsequenceId consequenceId)
		: this(() => scene, new[] { consequenceId })
	{
	}

	public RemoveSceneConsequenceCommand(
		Items.Scenes.Data.SceneData scene,
		IEnumerable<ConsequenceId> consequenceIds)
		: this(() => scene, consequenceIds)
	{
	}

	public override string DisplayLabel => "Remove consequence";
}
