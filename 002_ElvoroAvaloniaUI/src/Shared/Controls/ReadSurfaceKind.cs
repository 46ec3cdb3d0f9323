namespace Elvoro.AvaloniaUI.Shared.Controls;

/// <summary>
/// Names which reading surface an <c>Open in editor</c> affordance opens within —
/// a scene read surface opens on the writer's outline, a tag read surface on its
/// editor pane.
/// </summary>
public enum ReadSurfaceKind
{
    /// <summary>
    /// Scene opens the writer's outline; Tag opens the tag editor pane.
    /// </summary>
    Scene,
    Tag
}
