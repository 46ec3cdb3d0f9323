using Elvoro.AvaloniaUI.Canvas;

namespace Elvoro.AvaloniaUI.Workspace.Canvas.Layers;

/// <summary>
/// Canvas layer that renders all scenes and their focuses in a Workspace.
/// </summary>
public sealed partial class WorkspaceLayer : CanvasLayer
{
    /// <summary>
    /// Kinds a pointer hit on the workspace canvas can resolve to; Empty means nothing under the
    /// pointer.
    /// </summary>
    internal enum WorkspaceHitKind
    {
        Empty,
        SceneResizeHandle,
        TimestampResizeHandle,
        BackgroundFocusResizeHandle,
        Scene,
        Focus,
        Timestamp,
        Connection
    }

    /// <summary>
    /// None means no resize handle is engaged.
    /// </summary>
    internal enum SceneResizeHandle
    {
        None,
        Left,
        Right
    }

    internal enum ConnectionHandleKind
    {
        Source,
        Target
    }
}
