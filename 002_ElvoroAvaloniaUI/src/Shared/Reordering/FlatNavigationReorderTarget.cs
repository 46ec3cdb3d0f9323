/*
 * Moves a single dragged row before or after a sibling in an observable collection and reports the
 * resulting key order through a callback. CanReorder and Reorder share ResolveMove, so a drop is
 * allowed only when it would change an index. Multi-item drags, Into placement, unknown ids and
 * positions that leave the row where it is are all rejected. ApplyStoredOrder restores a saved key
 * order without invoking that callback.
 */
using System.Collections.ObjectModel;

namespace Elvoro.AvaloniaUI.Shared.Reordering;

/// <summary>
/// Concrete <see cref="IReorderTarget"/> for flat sibling rows. Moves only
/// <see cref="ReorderableNavigationItem"/>s.
/// </summary>
public sealed class FlatNavigationReorderTarget<TItem> : IReorderTarget
    where TItem : ReorderableNavigationItem
{
    private readonly ObservableCollection<TItem> _items;
    private readonly Action<IReadOnlyList<string>> _orderChanged;

    public FlatNavigationReorderTarget(
        ObservableCollection<TItem> items,
        Action<IReadOnlyList<string>> orderChanged)
    {
        _items = items ?? throw new ArgumentNullException(nameof(items));
        _orderChanged = orderChanged ?? throw new ArgumentNullException(nameof(orderChanged));
    }

    /// <summary>
    /// Allowed exactly when <see cref="Reorder"/> would move an item.
    /// </summary>
    public bool CanReorder(
        IReadOnlyList<Guid> draggedIds,
        Guid targetId,
        ReorderPlacement placement)
        => ResolveMove(draggedIds, targetId, placement) is not null;

    public bool Reorder(
        IReadOnlyList<Guid> draggedIds,
        Guid targetId,
        ReorderPlacement placement)
    {
        var move = ResolveMove(draggedIds, targetId, placement);
        if (move is not (var from, var to))
            return false;

        _items.Move(from, to);
        _orderChanged([.. _items.Select(item => item.Key)]);
        return true;
    }

    private (int From, int To)? ResolveMove(
        IReadOnlyList<Guid> draggedIds,
        Guid targetId,
        ReorderPlacement placement)
    {
        if (draggedIds.Count != 1 || placement == ReorderPlacement.Into)
            return null;

        var from = IndexOf(draggedIds[0]);
        var target = IndexOf(targetId);
        if (from < 0 || target < 0)
            return null;

        // Gaps sit between rows: Before row 3 is gap 3, and After row 3 is gap 4. GapToSlot then
        // combines that gap with the source index into the destination passed to Move.
        var gap = target + (placement == ReorderPlacement.After ? 1 : 0);
        var to = Core.DomainLogic.OrchestratorMutation.ContiguousOrchestrators.DropIndexMath.GapToSlot(gap, from);
        // A destination equal to the source means nothing would move, so the drop is reported as
        // not allowed.
        return to == from ? null : (from, to);
    }

    private int IndexOf(Guid id)
    {
        for (var i = 0; i < _items.Count; i++)
            if (_items[i].Id == id)
                return i;

        return -1;
    }

    /// <summary>
    /// Applies a persisted order to the live collection without firing
    /// reorder callbacks; unknown keys retain their construction order.
    /// </summary>
    public static void ApplyStoredOrder(
        ObservableCollection<TItem> items,
        IReadOnlyList<string> storedKeys)
    {
        if (storedKeys.Count == 0)
            return;

        // ToDictionary throws if two items share a key. Keys are matched ordinally, and Remove
        // ensures that a key repeated in storedKeys places its item only once.
        var byKey = items.ToDictionary(item => item.Key, StringComparer.Ordinal);
        var ordered = new List<TItem>(items.Count);
        foreach (var key in storedKeys)
            if (byKey.Remove(key, out var item))
                ordered.Add(item);

        // Anything still left in byKey was not named in storedKeys and is appended after the
        // stored ones in its current relative order.
        ordered.AddRange(items.Where(item => byKey.ContainsKey(item.Key)));

        items.Clear();
        foreach (var item in ordered)
            items.Add(item);
    }
}
