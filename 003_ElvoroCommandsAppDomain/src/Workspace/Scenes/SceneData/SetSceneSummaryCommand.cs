/*
 * Replaces a scene's Summary through PropertySetCommand, passing it a getter, a setter and a
 * deep-clone function. DescribeChanges narrows the reported change to scene metadata.
 */
using System;
using Elvoro.AppDomain.Workspace.Items.Scenes.Data;
using Elvoro.Core.CommandCore.Invalidation;
using Elvoro.Commands.AppDomain.Shared;
using Elvoro.Core.Ids;

namespace Elvoro.Commands.AppDomain.Workspace.Scenes.SceneData;

public class SetSceneSummaryCommand : PropertySetCommand<Items.Scenes.Data.SceneData, string>
{
	public SetSceneSummaryCommand(Func<Items.Scenes.Data.SceneData> resolveScene, string newSummary)
		: base(resolveScene, newSummary,
			scene => scene.Summary,
			(scene, value) => scene.Summary = value,
			scene => scene.CloneDeep(),
			null,
			ChangeAspects.Everything)
	{
	}

	/// <summary>
	/// This returns the same Scene/Metadata pair for every summary value passed in.
	/// </summary>
	public override ChangeSet DescribeChanges()
		=> ChangeSet.Create(EntityKinds.Scene, ChangeAspects.Metadata);

	public SetSceneSummaryCommand(Items.Scenes.Data.SceneData scene, string newSummary)
		: this(() => scene, newSummary)
	{
	}
}
