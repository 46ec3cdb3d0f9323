/*
 * Sets a scene's OnScreen flag through PropertySetCommand. The class has no access modifier, so it
 * defaults to internal and is usable only inside this assembly.
 */
using System;
using Elvoro.AppDomain.Workspace.Items.Scenes.Data;
using Elvoro.Core.CommandCore.Invalidation;
using Elvoro.Commands.AppDomain.Shared;

namespace Elvoro.Commands.AppDomain.Workspace.Scenes.SceneData;

sealed class SetSceneOnScreenCommand : PropertySetCommand<Items.Scenes.Data.SceneData, bool>
{
	/// <summary>
	/// These are the same argument shape as the other scene property commands: a getter, a setter,
	/// a deep clone, null, and ChangeAspects.Everything.
	/// </summary>
	public SetSceneOnScreenCommand(Func<Items.Scenes.Data.SceneData> resolveScene, bool newOnScreen)
		: base(resolveScene, newOnScreen,
			scene => scene.OnScreen,
			(scene, value) => scene.OnScreen = value,
			scene => scene.CloneDeep(),
			null,
			ChangeAspects.Everything)
	{
	}

	public SetSceneOnScreenCommand(Items.Scenes.Data.SceneData scene, bool newOnScreen)
		: this(() => scene, newOnScreen)
	{
	}
}
