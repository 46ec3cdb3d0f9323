namespace Elvoro.AppDomain.Library.StoryPosition;

/// <summary>
/// Whether a node in the scene tree is a folder or a scene.
/// </summary>
public enum SceneTreeNodeKind
{
    /// <summary>
    /// Folders group nodes and scenes are the leaves, so code walking the tree branches on this
    /// value.
    /// </summary>
    Folder,
    Scene
}
