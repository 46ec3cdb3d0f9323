/*
 * Replaces a scene's Notes through PropertySetCommand, passing it a getter, a setter and a
 * deep-clone function. The DescribeChanges override replaces the change report the base would
 * give.
 */
using System;
using Elvoro.AppDomain.Workspace.Items.Scenes.Data;
using Elvoro.Core.CommandCore.Invalidation;
using Elvoro.Commands.AppDomain.Shared;
using Elvoro.Core.Ids;

namespace Elvoro.Commands.AppDomain.Workspace.Scenes.SceneData;

public class SetSceneNotesCommand : PropertySetCommand<Items.Scenes.Data.SceneData, string>
{
	/// <summary>
	/// The base command is given ChangeAspects.Everything, but DescribeChanges below narrows the reported
	/// change to scene metadata.
	/// </summary>
	public SetSceneNotesCommand(Func<Items.Scenes.Data.SceneData> resolveScene, string newNotes)
		: base(resolveScene, newNotes,
			scene => scene.Notes,
			(scene, value) => scene.Notes = value,
			scene => scene.CloneDeep(),
			null,
			ChangeAspects.Everything)
	{
	}

	/// <summary>
	/// The result is the same Scene/Metadata pair for every new notes value, including an unchanged
	/// one.
	/// </summary>
	public override ChangeSet DescribeChanges()
		=> ChangeSet.Create(EntityKinds.Scene, ChangeAspects.Metadata);

	public SetSceneNotesCommand(Items.Scenes.Data.SceneData scene, string newNotes)
		: this(() => scene, newNotes)
	{
	}
}
