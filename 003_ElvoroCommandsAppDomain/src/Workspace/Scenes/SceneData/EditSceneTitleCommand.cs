using System;
using Elvoro.Commands.AppDomain.Shared;
using Elvoro.Core.CommandCore.Invalidation;

namespace Elvoro.Commands.AppDomain.Workspace.Scenes.SceneData;

using Elvoro.AppDomain.Workspace.Items.Scenes.Data;

/// <summary>
/// Sets the title of a scene. Undo restores the previous title.
/// </summary>
public class EditSceneTitleCommand : PropertySetCommand<SceneData, string>
{
    /// <summary>
    /// The base class reads and writes Title through these delegates and uses the deep clone for
    /// rehearsal runs.
    /// </summary>
    public EditSceneTitleCommand(
        Func<SceneData> resolveScene,
        string newTitle
    ) : base(
        resolveScene: resolveScene,
        newValue: newTitle,
        read: scene => scene.Title,
        write: (scene, value) => scene.Title = value,
        cloneDeep: scene => scene.CloneDeep(),
        invalidates: ChangeAspects.Content
    )
    { }

    public EditSceneTitleCommand(
        SceneData scene,
        string newTitle
    ) : this(() => scene, newTitle) { }

    public override string DisplayLabel => "Rename scene";
}
