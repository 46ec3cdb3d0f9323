using System;
using System.Collections.Generic;
using Elvoro.Core.Geometry.Ranges;
using Elvoro.Core.Support.Interfaces.BaseProperties;

namespace Elvoro.Core.Support.Interfaces.Collections.Contiguous;

/// <summary>
/// A mutable unique collection addressed by index, with insert/remove/move APIs.
/// Extends <see cref="IUniqueCollection{T}"/> and <see cref="IReadOnlyUniqueList{T}"/>.
/// </summary>
public interface IUniqueList<T> : IUniqueCollection<T>, IReadOnlyUniqueList<T>
    where T : class, IUnique
{
    /// <summary>Insert <paramref name="item"/> at materialized <paramref name="index"/> (keys are immutable).</summary>
    void Insert(int index, T item);

    /// <summary>
    /// Move <paramref name="item"/> so it ends up at <paramref name="newIndex"/>.
    /// </summary>
    void Move(T item, int newIndex);

    /// <summary>
    /// Move the item at <paramref name="oldIndex"/> to <paramref name="newIndex"/>.
    /// </summary>
    void Move(int oldIndex, int newIndex);

    /// <summary>
    /// Delete the item at materialized <paramref name="index"/> (keys are immutable).
    /// </summary>
    void RemoveAt(int index);

    /// <summary>
    /// Insert a contiguous block of items at <paramref name="index"/>, preserving order.
    /// </summary>
    void InsertRange(int index, IReadOnlyList<T> items);

    /// <summary>Remove the materialized interval <paramref name="range"/>.</summary>
    void RemoveRange(HalfOpenRange range);

    /// <summary>
    /// Move the materialized interval <paramref name="range"/> (source coordinates) so it lands at <paramref name="dropIndex"/>.
    /// </summary>
    void MoveRange(HalfOpenRange range, int dropIndex);

    /// <summary>
    /// Move the materialized range spanning <paramref name="fromItem"/> to <paramref name="toItem"/>
    /// so it lands at <paramref name="dropIndex"/>.
    /// </summary>
    void MoveRange(T fromItem, T toItem, int dropIndex);

    /// <summary>
    /// Atomically exchange two adjacent, non-empty materialized half-open ranges (in either order).
    /// </summary>
    void SwapRanges(HalfOpenRange a, HalfOpenRange b);

    /// <summary>
    /// Four-item overload of the range swap: each pair of items marks the first and last item of
    /// one range, and the same adjacency and non-empty rules as the range form apply.
    /// </summary>
    void SwapRanges(T fromAItem, T toAItem, T fromBItem, T toBItem);

    /// <summary>Sort the materialized order (keys stable).</summary>
    void Sort(Comparison<T> comparison);
}
