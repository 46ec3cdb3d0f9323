/*
 * Read-only view of Guid-identified items: count, item list, membership tests by item or Id, and
 * lookup by Id.
 */
using Elvoro.Core.Support.Interfaces.BaseProperties;

namespace Elvoro.Core.Support.Interfaces.Collections;

public interface IReadOnlyUniqueCollection<T> where T : class, IUnique
{
    int Count { get; }
    IReadOnlyList<T> Items { get; }
    bool Contains(T item);
    bool Contains(Guid id);
    bool ContainsAny(IEnumerable<Guid> ids);
    bool ContainsAny(IEnumerable<T> items);
    T GetById(Guid id);
}
