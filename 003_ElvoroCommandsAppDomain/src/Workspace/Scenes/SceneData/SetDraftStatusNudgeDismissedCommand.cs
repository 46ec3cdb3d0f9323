/*
 * Sets a scene's DraftStatusNudgeDismissed flag through PropertySetCommand. The base receives a
 * getter, a setter, a deep-clone function, null for the fourth argument, and
 * ChangeAspects.Everything. SetSceneStatusCommand resets this same flag to false whenever it
 * executes.
 */
using System;
using Elvoro.AppDomain.Workspace.Items.Scenes.Data;
using Elvoro.Core.CommandCore.Invalidation;
using Elvoro.Commands.AppDomain.Shared;
using Elvoro.Core.Ids;

namespace Elvoro.Commands.AppDomain.Workspace.Scenes.SceneData;

/// <summary>
/// Sets the per-scene <c>&lt; 4 Elvoros</c> nudge dismissal, stored on the
/// SceneData.
/// </summary>
public class SetDraftStatusNudgeDismissedCommand : PropertySetCommand<Items.Scenes.Data.SceneData, bool>
{
	/// <summary>
	/// The getter and setter both target DraftStatusNudgeDismissed. The base uses them to read the
	/// current value and to apply the new one.
	/// </summary>
	public SetDraftStatusNudgeDismissedCommand(
		Func<Items.Scenes.Data.SceneData> resolveScene,
		bool newDismissed)
		: base(resolveScene,
			newDismissed,
			scene => scene.DraftStatusNudgeDismissed,
			(scene, value) => scene.DraftStatusNudgeDismissed = value,
			scene => scene.CloneDeep(),
			null,
			ChangeAspects.Everything)
	{
	}

	public SetDraftStatusNudgeDismissedCommand(
		Items.Scenes.Data.SceneData scene,
		bool newDismissed)
		: this(() => scene, newDismissed)
	{
	}

	public override string DisplayLabel => "Dismiss draft nudge";
}
