/*
 * Renames a scene by handing the generic property-set base a title getter, a setter, a deep-clone
 * function and the Content change aspect.
 */
using System;
using Elvoro.Commands.AppDomain.Shared;
using Elvoro.Core.CommandCore.Invalidation;

namespace Elvoro.Commands.AppDomain.Workspace.Scenes.SceneData;
using SceneData = Elvoro.AppDomain.Workspace.Items.Scenes.Data.SceneData;

using Elvoro.AppDomain.Workspace.Items.Scenes.Data;

/// <summary>
/// Sets the title of a scene. Undo restores the previous title.
/// </summary>
public class EditSceneTitleCommand : PropertySetCommand<SceneData, string>
{
    /// <summary>
    /// The getter lets the base read the current title and the setter writes either the new title
    /// or a stored one back.
    /// </summary>
    public EditSceneTitleCommand(
        Func<SceneData> resolveScene,
        string newTitle
    ) : base(
        resolveScene,
        newTitle,
        scene => scene.Title,
        (scene, value) => scene.Title = value,
        scene => scene.CloneDeep(),
        changeAspects: ChangeAspects.Content
    )
    { }

    /// <summary>
    /// Wraps a fixed scene in a delegate that always returns that same instance.
    /// </summary>
    public EditSceneTitleCommand(
        SceneData scene,
        string newTitle
    ) : this(() => scene, newTitle) { }

    public override string DisplayLabel => "Rename scene";
}
