using Elvoro.Core.Support.Interfaces.BaseProperties;

namespace Elvoro.Core.Support.Interfaces.Collections;

/// <summary>
/// A duplicate Id is never stored twice.
/// </summary>
public interface IUniqueCollection<T> : IReadOnlyUniqueCollection<T> where T : class, IUnique
{
    // Uniqueness is determined by T.Id (GUID).
    // - Add: no-op if Id already present. MUST NOT replace; use Replace for that.
    // - Remove: no-op if Id not present.
    // - Replace(T replaceItem, T newItem): replace matching item (by Id) with provided instance.
    void Add(T item);
    void Remove(T item);
    void Replace(T replaceItem, T newItem);
    /// <summary>
    /// Range forms follow the same no-op rules per item.
    /// </summary>
    void AddRange(IReadOnlyList<T> items);
    void RemoveRange(IReadOnlyList<T> items);
}
