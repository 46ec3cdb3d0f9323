/*
 * Adds positional access to a read-only unique collection: an item by index, an index by Id or
 * item, and a half-open range or item list spanning two items.
 */
using Elvoro.Core.Geometry.Ranges;
using Elvoro.Core.Support.Interfaces.BaseProperties;

namespace Elvoro.Core.Support.Interfaces.Collections.Contiguous;

public interface IReadOnlyUniqueList<T> : IReadOnlyUniqueCollection<T>
    where T : class, IUnique
{
    T this[int index] { get; }
    int IndexOfId(Guid id);
    int IndexOf(T item);
    HalfOpenRange GetStorageItemsRange(T a, T b);
    IReadOnlyList<T> GetItemsBetween(T a, T b);
    IReadOnlyList<T> GetItemsBetween(HalfOpenRange range);
}
