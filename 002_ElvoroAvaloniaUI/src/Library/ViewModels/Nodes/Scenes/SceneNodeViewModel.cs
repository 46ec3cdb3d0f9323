/*
 * Wraps one SceneData as the leaf node that scene folder nodes create for their scene items,
 * labelled with the scene's Name.
 */
using Elvoro.AppDomain.Workspace.Items.Scenes.Data;

namespace Elvoro.AvaloniaUI.Library.ViewModels.Nodes.Scenes;

/// <summary>
/// Library View node for a scene.
/// </summary>
public sealed class SceneNodeViewModel : LibraryNodeViewModel
{
    internal const string NeutralColorHex = "#6f6450";

    public SceneNodeViewModel(SceneData scene)
        : base(scene.Id.Value, scene.Name, NeutralColorHex)
    {
        Scene = scene;
    }

    public SceneData Scene { get; }
    /// <summary>
    /// Dragging is offered only while the node is not in read-only inspection.
    /// </summary>
    public override bool IsDragSource => !IsReadOnlyInspection;
    public override bool HasColorSwatch => false;
}
