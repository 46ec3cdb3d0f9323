using System.Collections;

namespace Elvoro.Core.Structures.Collections;

/// <summary>
/// A read-only list of exactly one item, for passing a single item where a list is taken.
/// </summary>
public sealed class Holder<T> : IReadOnlyList<T>
{
    private readonly T _item;

    public Holder(T item)
    {
        _item = item;
    }

    public int Count => 1;

    public T this[int index] => index == 0 ? _item : throw new ArgumentOutOfRangeException(nameof(index));

    public IEnumerator<T> GetEnumerator()
    {
        yield return _item;
    }

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
