namespace Elvoro.Rendering.Canvas.Composition.Messages;

/// <summary>
/// How an item's picture on the workspace canvas is composed and drawn.
/// </summary>
public enum WorkspacePictureRole
{
    /// <summary>A scene strip card.</summary>
    Scene,
    /// <summary>The header band of a focus.</summary>
    FocusHeader,
}
