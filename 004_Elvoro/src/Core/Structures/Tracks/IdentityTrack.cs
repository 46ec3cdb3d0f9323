/*
 * An ordered, position-free track of unique items whose edits run in two layers. The track's own
 * rule class is checked first. The shared unique list then performs the change, applying its own
 * list rules before touching anything, so a failure in either layer throws. Add, remove and
 * replace go through the base track, which follows each edit with the empty Reflow. Index, move
 * and swap edits call the storage directly.
 */
using Elvoro.Core.DomainLogic.Validation.SingleInstances.Tracks;
using Elvoro.Core.Geometry.Ranges;
using Elvoro.Core.Structures.Lists;
using Elvoro.Core.Support.Interfaces.BaseProperties;
using Elvoro.Core.Support.Interfaces.Collections.Contiguous;
using Elvoro.Core.Support.Interfaces.Policies;

namespace Elvoro.Core.Structures.Tracks;

/// <summary>
/// A track whose items carry no position: it is an ordered list of unique items, bounded only by
/// its extent (the most items it may hold). Every edit is checked by
/// <see cref="IdentityTrackRules{TItem}"/> first and throws when a rule fails.
/// </summary>
public class IdentityTrack<TItem> : BaseTrack<IdentityTrack<TItem>, TItem>,
    IUniqueList<TItem>, IReadOnlyUniqueList<TItem>
    where TItem : class, IUnique
{
    /// <summary>
    /// Private so that only CloneShallow can pass in existing storage and keep the same Id.
    /// </summary>
    private IdentityTrack(UniqueList<TItem> storage, Guid id, IItemResizePolicy<IdentityTrack<TItem>, TItem>? itemResizePolicy, ITrackPositionPolicy<IdentityTrack<TItem>, TItem>? trackPositionPolicy, ITrackExtentPolicy<IdentityTrack<TItem>, TItem>? trackExtentPolicy)
        : base(storage, id, itemResizePolicy, trackPositionPolicy, trackExtentPolicy)
    {
    }

    /// <summary>
    /// A new track gets empty storage and a fresh Id. The base constructor takes Start and Extent
    /// from the policies' initial values.
    /// </summary>
    public IdentityTrack(IItemResizePolicy<IdentityTrack<TItem>, TItem>? itemResizePolicy, ITrackPositionPolicy<IdentityTrack<TItem>, TItem>? trackPositionPolicy, ITrackExtentPolicy<IdentityTrack<TItem>, TItem>? trackExtentPolicy)
        : this(new UniqueList<TItem>(), Guid.NewGuid(), itemResizePolicy, trackPositionPolicy, trackExtentPolicy)
    {
    }

    /// <summary>
    /// Lets the base track's SetStart, SetExtent and Resize hand this track to policies typed on
    /// IdentityTrack.
    /// </summary>
    protected override IdentityTrack<TItem> TypedThis => this;

    /// <summary>
    /// Same Id, policies and bounds; the list is copied but the items are shared.
    /// </summary>
    public override IdentityTrack<TItem> CloneShallow()
    {
        IdentityTrack<TItem> clone = new(Storage.CloneShallow(), Id, ItemResizePolicy, TrackPositionPolicy, TrackExtentPolicy);
        // The base constructor has just reset Start and Extent to the policies' initial values.
        // Copying the source's current bounds keeps a moved or resized track as it is now.
        clone.AdoptBounds(this);
        return clone;
    }

    /// <summary>
    /// Identity items have no layout, so there is nothing to recompute.
    /// </summary>
    public override void Reflow()
    {
    }

    /// <summary>
    /// No track rule is checked here. The storage sort is stable, so items the comparison calls
    /// equal keep their order.
    /// </summary>
    public void Sort(Comparison<TItem> comparison) => Storage.Sort(comparison);

    // ----------------- Add/remove/replace --------------------

    public override void Add(TItem item)
    {
        IdentityTrackRules<TItem>.CanAdd(this, item).ThrowIfFail();
        base.Add(item);
    }

    public override void Remove(TItem item)
    {
        IdentityTrackRules<TItem>.CanRemove(this, item).ThrowIfFail();
        base.Remove(item);
    }

    public override void Replace(TItem replaceItem, TItem newItem)
    {
        IdentityTrackRules<TItem>.CanReplace(this, replaceItem, newItem).ThrowIfFail();
        base.Replace(replaceItem, newItem);
    }

    public override void AddRange(IReadOnlyList<TItem> items)
    {
        IdentityTrackRules<TItem>.CanAddRange(this, items).ThrowIfFail();
        base.AddRange(items);
    }

    public override void RemoveRange(IReadOnlyList<TItem> items)
    {
        IdentityTrackRules<TItem>.CanRemoveRange(this, items).ThrowIfFail();
        base.RemoveRange(items);
    }

    // ----------------- Index edits --------------------

    public void Insert(int index, TItem item)
    {
        IdentityTrackRules<TItem>.CanInsert(this, index, item).ThrowIfFail();
        // Storage.Insert checks its own list rules as well, so both rule sets must pass.
        Storage.Insert(index, item);
    }

    public void Move(int oldIndex, int newIndex)
    {
        IdentityTrackRules<TItem>.CanMove(this, oldIndex, newIndex).ThrowIfFail();
        Storage.Move(oldIndex, newIndex);
    }

    public void Move(TItem item, int newIndex)
    {
        IdentityTrackRules<TItem>.CanMove(this, item, newIndex).ThrowIfFail();
        Storage.Move(item, newIndex);
    }

    public void RemoveAt(int index)
    {
        IdentityTrackRules<TItem>.CanRemoveAt(this, index).ThrowIfFail();
        Storage.RemoveAt(index);
    }

    public void InsertRange(int index, IReadOnlyList<TItem> items)
    {
        IdentityTrackRules<TItem>.CanInsertRange(this, index, items).ThrowIfFail();
        Storage.InsertRange(index, items);
    }

    public void RemoveRange(HalfOpenRange range)
    {
        IdentityTrackRules<TItem>.CanRemoveRange(this, range).ThrowIfFail();
        Storage.RemoveRange(range);
    }

    /// <summary>
    /// For example, with A B C D E, range (start 1, length 2) and dropIndex 3: removing B C leaves
    /// A D E, and inserting at 3 gives A D E B C.
    /// </summary>
    public void MoveRange(HalfOpenRange range, int dropIndex)
    {
        IdentityTrackRules<TItem>.CanMoveRange(this, range, dropIndex).ThrowIfFail();
        Storage.MoveRange(range, dropIndex);
    }

    /// <summary>
    /// The two items may come in either order; storage turns them into the inclusive range between
    /// them.
    /// </summary>
    public void MoveRange(TItem fromItem, TItem toItem, int dropIndex)
    {
        IdentityTrackRules<TItem>.CanMoveRange(this, fromItem, toItem, dropIndex).ThrowIfFail();
        Storage.MoveRange(fromItem, toItem, dropIndex);
    }

    /// <summary>
    /// For example, with A B C D E, a = (0, 1) and b = (3, 2), the result is D E B C A. The middle
    /// items B C keep their place.
    /// </summary>
    public void SwapRanges(HalfOpenRange a, HalfOpenRange b)
    {
        IdentityTrackRules<TItem>.CanSwapRanges(this, a, b).ThrowIfFail();
        Storage.SwapRanges(a, b);
    }

    public void SwapRanges(TItem fromAItem, TItem toAItem, TItem fromBItem, TItem toBItem)
    {
        IdentityTrackRules<TItem>.CanSwapRanges(this, fromAItem, toAItem, fromBItem, toBItem).ThrowIfFail();
        Storage.SwapRanges(fromAItem, toAItem, fromBItem, toBItem);
    }
}
