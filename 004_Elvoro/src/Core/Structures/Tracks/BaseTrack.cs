using Elvoro.Core.Geometry.Ranges;
using Elvoro.Core.Structures.Lists;
using Elvoro.Core.Support.Exceptions;
using Elvoro.Core.Support.Interfaces.BaseProperties;
using Elvoro.Core.Support.Interfaces.Collections;
using Elvoro.Core.Support.Interfaces.Collections.Contiguous;
using Elvoro.Core.Support.Interfaces.Policies;

namespace Elvoro.Core.Structures.Tracks;

/// <summary>
/// Shared body of every track: unique storage, the three optional policies (item resize, track
/// position, track extent) and the track's own bounds. A null policy means the track has no such
/// capability. Every edit of the stored items is followed by <see cref="Reflow"/>.
/// </summary>
public abstract class BaseTrack<TTrack, TItem> : ITrack<TTrack, TItem>
    where TTrack : BaseTrack<TTrack, TItem>
    where TItem : class, IUnique
{
    protected BaseTrack(
        UniqueList<TItem> storage,
        Guid id,
        IItemResizePolicy<TTrack, TItem>? itemResizePolicy,
        ITrackPositionPolicy<TTrack, TItem>? trackPositionPolicy,
        ITrackExtentPolicy<TTrack, TItem>? trackExtentPolicy)
    {
        ArgumentNullException.ThrowIfNull(storage);
        Storage = storage;
        Id = id;
        ItemResizePolicy = itemResizePolicy;
        TrackPositionPolicy = trackPositionPolicy;
        TrackExtentPolicy = trackExtentPolicy;
        // A track without a position policy has no start; one without an extent policy has no
        // bound.
        Start = trackPositionPolicy?.InitialStart;
        Extent = trackExtentPolicy?.InitialExtent ?? int.MaxValue;
    }

    public Guid Id { get; }

    /// <summary>
    /// The concrete track, for handing to the policies, which are typed on it.
    /// </summary>
    protected abstract TTrack TypedThis { get; }

    protected UniqueList<TItem> Storage { get; }

    public IItemResizePolicy<TTrack, TItem>? ItemResizePolicy { get; }
    public ITrackPositionPolicy<TTrack, TItem>? TrackPositionPolicy { get; }
    public ITrackExtentPolicy<TTrack, TItem>? TrackExtentPolicy { get; }

    /// <summary>
    /// Where the track sits in its parent's coordinates; null when the track has no position
    /// policy.
    /// </summary>
    public int? Start { get; private set; }

    /// <summary>
    /// The track's length; int.MaxValue when it is unbounded.
    /// </summary>
    public int Extent { get; private set; }

    /// <summary>
    /// The track's own coordinates, [0, Extent).
    /// </summary>
    public HalfOpenRange ExtentRange => new(0, Extent);

    public abstract TTrack CloneShallow();

    public abstract void Reflow();

    /// <summary>
    /// Copies start and extent from the track this one is cloned from, without consulting the
    /// policies: the source bounds were valid already.
    /// </summary>
    protected void AdoptBounds(TTrack source)
    {
        Start = source.Start;
        Extent = source.Extent;
    }

    public void SetStart(int newStart)
    {
        if (TrackPositionPolicy is null)
            throw new NullPolicyException("Track has no position policy.");
        TrackPositionPolicy.CanMoveTrack(TypedThis, newStart).ThrowIfFail();
        Start = newStart;
    }

    public void SetExtent(int newExtent)
    {
        if (TrackExtentPolicy is null)
            throw new NullPolicyException("Track has no extent policy.");
        TrackExtentPolicy.CanResizeTrack(TypedThis, newExtent).ThrowIfFail();
        Extent = newExtent;
    }

    /// <summary>
    /// Resizes one item through the item resize policy: validated first, then applied.
    /// </summary>
    public void Resize(TItem item, int newLength, ISpaceHolder? higherSpaces = null)
    {
        if (ItemResizePolicy is null)
            throw new NullPolicyException("Track does not support resizing items.");
        ItemResizePolicy.ValidateResize(TypedThis, item, newLength, higherSpaces!).ThrowIfFail();
        ItemResizePolicy.ApplyResize(TypedThis, item, newLength);
    }

    public IReadOnlyUniqueList<TItem> GetStorage() => Storage;

    // ---------- reads ----------

    public int Count => Storage.Count;
    public bool IsEmpty => Storage.Count == 0;
    public IReadOnlyList<TItem> Items => Storage.Items;
    public TItem this[int index] => Storage[index];

    public bool Contains(TItem item) => Storage.Contains(item);
    public bool Contains(Guid id) => Storage.Contains(id);
    public bool ContainsAny(IEnumerable<Guid> ids) => Storage.ContainsAny(ids);
    public bool ContainsAny(IEnumerable<TItem> items) => Storage.ContainsAny(items);
    public TItem GetById(Guid id) => Storage.GetById(id);
    public IReadOnlyList<TItem> GetItems(IEnumerable<Guid> ids) => Storage.GetItems(ids);
    public int IndexOfId(Guid id) => Storage.IndexOfId(id);
    public int IndexOf(TItem item) => Storage.IndexOf(item);
    public HalfOpenRange GetStorageItemsRange(TItem a, TItem b) => Storage.GetStorageItemsRange(a, b);
    public IReadOnlyList<TItem> GetItemsBetween(TItem a, TItem b) => Storage.GetItemsBetween(a, b);
    public IReadOnlyList<TItem> GetItemsBetween(HalfOpenRange range) => Storage.GetItemsBetween(range);

    // ---------- edits ----------

    public virtual void Add(TItem item)
    {
        Storage.Add(item);
        Reflow();
    }

    public virtual void Remove(TItem item)
    {
        Storage.Remove(item);
        Reflow();
    }

    public virtual void Replace(TItem replaceItem, TItem newItem)
    {
        Storage.Replace(replaceItem, newItem);
        Reflow();
    }

    public virtual void AddRange(IReadOnlyList<TItem> items)
    {
        Storage.AddRange(items);
        Reflow();
    }

    public virtual void RemoveRange(IReadOnlyList<TItem> items)
    {
        Storage.RemoveRange(items);
        Reflow();
    }
}
