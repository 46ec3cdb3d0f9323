/*
 * A drag-reorder target: both methods take the dragged ids, the target id and a placement, and
 * return a bool.
 */
namespace Elvoro.AvaloniaUI.Shared.Reordering;

public interface IReorderTarget
{
    bool CanReorder(
        IReadOnlyList<Guid> draggedIds,
        Guid targetId,
        ReorderPlacement placement);

    bool Reorder(
        IReadOnlyList<Guid> draggedIds,
        Guid targetId,
        ReorderPlacement placement);
}
