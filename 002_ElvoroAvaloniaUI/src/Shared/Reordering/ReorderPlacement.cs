namespace Elvoro.AvaloniaUI.Shared.Reordering;

/// <summary>
/// Where a dragged item is proposed to land relative to a hovered target: before
/// it, into it (containers only), or after it.
/// </summary>
public enum ReorderPlacement
{
    /// <summary>
    /// Into is valid only for containers.
    /// </summary>
    Before,
    Into,
    After,
}
