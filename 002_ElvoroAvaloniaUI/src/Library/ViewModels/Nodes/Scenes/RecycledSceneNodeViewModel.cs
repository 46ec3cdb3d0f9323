/*
 * Recycle-view leaf node for one scene. It is labelled with the scene's Name, holds the scene with
 * a required placement receipt, and shows no colour swatch.
 */
using Elvoro.AppDomain.Project;
using Elvoro.AppDomain.Workspace.Items.Scenes.Data;

namespace Elvoro.AvaloniaUI.Library.ViewModels.Nodes.Scenes;

public sealed class RecycledSceneNodeViewModel : RecycledNodeViewModel
{
    public RecycledSceneNodeViewModel(SceneData scene, RecycledPlacementReceipt receipt)
        : base(scene.Id.Value, scene.Name, "#9a8a70")
    {
        Scene = scene;
        Receipt = receipt;
    }

    public SceneData Scene { get; }
    public RecycledPlacementReceipt Receipt { get; }
    public override bool HasColorSwatch => false;
}
