using Elvoro.Core.DomainLogic.Validation.SingleInstances.BaseTypes;
using Elvoro.Core.Geometry.Ranges;
using Elvoro.Core.Support.Exceptions;
using Elvoro.Core.Support.Interfaces.BaseProperties;
using Elvoro.Core.Support.Interfaces.Collections.Contiguous;

namespace Elvoro.Core.Structures.Lists;

/// <summary>
/// Ordered storage of items keyed by Id. Add and Remove follow the unique-collection rules (a
/// present Id is not added again, a missing one is not removed); index and range edits are checked
/// with <see cref="UniqueListRules{T}"/> and throw a <see cref="DomainValidationException"/> when a
/// rule fails, leaving the list unchanged.
/// </summary>
public sealed class UniqueList<T> : IUniqueList<T> where T : class, IUnique
{
    private readonly List<T> _items;
    private readonly Dictionary<Guid, T> _byId;

    public UniqueList()
    {
        _items = [];
        _byId = [];
    }

    public UniqueList(IEnumerable<T> items) : this()
    {
        AddRange(items.ToList());
    }

    public int Count => _items.Count;

    public IReadOnlyList<T> Items => _items;

    public T this[int index] => _items[index];

    public UniqueList<T> CloneShallow() => new(_items);

    // ---------- lookups ----------

    public bool Contains(T item) => _byId.ContainsKey(item.Id);

    public bool Contains(Guid id) => _byId.ContainsKey(id);

    public bool ContainsAny(IEnumerable<Guid> ids) => ids.Any(_byId.ContainsKey);

    public bool ContainsAny(IEnumerable<T> items) => items.Any(Contains);

    public T GetById(Guid id) =>
        _byId.TryGetValue(id, out var item)
            ? item
            : throw new DomainValidationException($"Item {id} not found.");

    /// <summary>
    /// Items in the order the ids are given; throws when any id is missing.
    /// </summary>
    public IReadOnlyList<T> GetItems(IEnumerable<Guid> ids) => ids.Select(GetById).ToList();

    public int IndexOfId(Guid id)
    {
        for (int i = 0; i < _items.Count; i++)
        {
            if (_items[i].Id == id)
                return i;
        }
        return -1;
    }

    public int IndexOf(T item) => IndexOfId(item.Id);

    /// <summary>
    /// The two items may be given in either order; the range runs from the earlier to the later,
    /// both included.
    /// </summary>
    public HalfOpenRange GetStorageItemsRange(T a, T b)
    {
        int indexA = IndexOf(a);
        int indexB = IndexOf(b);
        if (indexA < 0 || indexB < 0)
            throw new DomainValidationException("Range items not found in list.");

        int first = Math.Min(indexA, indexB);
        int last = Math.Max(indexA, indexB);
        return new HalfOpenRange(first, last - first + 1);
    }

    public IReadOnlyList<T> GetItemsBetween(T a, T b) => GetItemsBetween(GetStorageItemsRange(a, b));

    public IReadOnlyList<T> GetItemsBetween(HalfOpenRange range)
    {
        UniqueListRules<T>.CanGetRange(this, range).ThrowIfFail();
        return _items.GetRange(range.Start, range.Length);
    }

    // ---------- unique-collection edits ----------

    public void Add(T item)
    {
        // A present Id is left alone; Replace is the way to swap an instance.
        if (Contains(item.Id))
            return;
        UniqueListRules<T>.ValidId(item.Id).ThrowIfFail();
        _items.Add(item);
        _byId.Add(item.Id, item);
    }

    public void Remove(T item)
    {
        int index = IndexOf(item);
        if (index < 0)
            return;
        _items.RemoveAt(index);
        _byId.Remove(item.Id);
    }

    public void Replace(T replaceItem, T newItem)
    {
        UniqueListRules<T>.CanReplace(this, replaceItem, newItem).ThrowIfFail();
        int index = IndexOf(replaceItem);
        _byId.Remove(replaceItem.Id);
        _items[index] = newItem;
        _byId[newItem.Id] = newItem;
    }

    public void AddRange(IReadOnlyList<T> items)
    {
        foreach (var item in items)
            Add(item);
    }

    public void RemoveRange(IReadOnlyList<T> items)
    {
        foreach (var item in items)
            Remove(item);
    }

    // ---------- index edits ----------

    public void Insert(int index, T item)
    {
        UniqueListRules<T>.CanInsert(this, index, item).ThrowIfFail();
        _items.Insert(index, item);
        _byId.Add(item.Id, item);
    }

    public void InsertRange(int index, IReadOnlyList<T> items)
    {
        UniqueListRules<T>.CanInsertRange(this, index, items).ThrowIfFail();
        _items.InsertRange(index, items);
        foreach (var item in items)
            _byId.Add(item.Id, item);
    }

    public void RemoveAt(int index)
    {
        UniqueListRules<T>.CanRemoveAt(this, index).ThrowIfFail();
        _byId.Remove(_items[index].Id);
        _items.RemoveAt(index);
    }

    public void RemoveRange(HalfOpenRange range)
    {
        UniqueListRules<T>.CanRemoveRange(this, range).ThrowIfFail();
        foreach (var item in _items.GetRange(range.Start, range.Length))
            _byId.Remove(item.Id);
        _items.RemoveRange(range.Start, range.Length);
    }

    /// <summary>
    /// newIndex is the index the item has once the move is done.
    /// </summary>
    public void Move(int oldIndex, int newIndex)
    {
        UniqueListRules<T>.CanMove(this, oldIndex, newIndex).ThrowIfFail();
        var item = _items[oldIndex];
        _items.RemoveAt(oldIndex);
        _items.Insert(newIndex, item);
    }

    public void Move(T item, int newIndex)
    {
        UniqueListRules<T>.CanMove(this, item, newIndex).ThrowIfFail();
        Move(IndexOf(item), newIndex);
    }

    /// <summary>
    /// dropIndex is the index the first moved item has once the move is done, counted in the list
    /// without the moved block (0 to Count - range.Length).
    /// </summary>
    public void MoveRange(HalfOpenRange range, int dropIndex)
    {
        UniqueListRules<T>.CanMoveRange(this, range, dropIndex).ThrowIfFail();
        var block = _items.GetRange(range.Start, range.Length);
        _items.RemoveRange(range.Start, range.Length);
        _items.InsertRange(dropIndex, block);
    }

    public void MoveRange(T fromItem, T toItem, int dropIndex)
    {
        UniqueListRules<T>.CanMoveRange(this, fromItem, toItem, dropIndex).ThrowIfFail();
        MoveRange(GetStorageItemsRange(fromItem, toItem), dropIndex);
    }

    /// <summary>
    /// Each block takes the other's place; items between the two blocks stay where they are.
    /// </summary>
    public void SwapRanges(HalfOpenRange a, HalfOpenRange b)
    {
        UniqueListRules<T>.CanSwapRanges(this, a, b).ThrowIfFail();
        var first = a.Start <= b.Start ? a : b;
        var second = a.Start <= b.Start ? b : a;

        var reordered = new List<T>(_items.Count);
        reordered.AddRange(_items.GetRange(0, first.Start));
        reordered.AddRange(_items.GetRange(second.Start, second.Length));
        reordered.AddRange(_items.GetRange(first.End, second.Start - first.End));
        reordered.AddRange(_items.GetRange(first.Start, first.Length));
        reordered.AddRange(_items.GetRange(second.End, _items.Count - second.End));

        _items.Clear();
        _items.AddRange(reordered);
    }

    public void SwapRanges(T fromAItem, T toAItem, T fromBItem, T toBItem)
    {
        UniqueListRules<T>.CanSwapRanges(this, fromAItem, toAItem, fromBItem, toBItem).ThrowIfFail();
        SwapRanges(GetStorageItemsRange(fromAItem, toAItem), GetStorageItemsRange(fromBItem, toBItem));
    }

    /// <summary>
    /// Stable: items the comparison calls equal keep their order.
    /// </summary>
    public void Sort(Comparison<T> comparison)
    {
        var sorted = _items.Order(Comparer<T>.Create(comparison)).ToList();
        _items.Clear();
        _items.AddRange(sorted);
    }
}
