using Elvoro.Core.Support.Interfaces.BaseProperties;

namespace Elvoro.Core.Structures.Lists;

/// <summary>
/// Id lookups over plain ordered lists of unique items, for callers that hold an item list rather
/// than a unique list.
/// </summary>
public static class UniqueListSearch
{
    /// <summary>
    /// Index of the first item with the id at or after <paramref name="startIndex"/>, or -1 when
    /// there is none.
    /// </summary>
    public static int IndexOfById<T>(this IReadOnlyList<T> items, Guid id, int startIndex = 0)
        where T : IUnique
    {
        for (int i = Math.Max(startIndex, 0); i < items.Count; i++)
        {
            if (items[i].Id == id)
                return i;
        }
        return -1;
    }

    /// <summary>
    /// First and last index of the block the ids occupy, when they sit next to each other in
    /// <paramref name="items"/> (in any order). When they do not — an id is missing, the ids are
    /// split by another item, or there are no ids — the result is (0, -1): First is greater than
    /// Last and Last is negative.
    /// </summary>
    public static (int First, int Last) ContiguousBlockRange<T>(this IReadOnlyList<T> items, IReadOnlyList<Guid> ids)
        where T : IUnique
    {
        var wanted = new HashSet<Guid>(ids);
        if (wanted.Count == 0)
            return (0, -1);

        var indexes = new List<int>(wanted.Count);
        for (int i = 0; i < items.Count; i++)
        {
            if (wanted.Contains(items[i].Id))
                indexes.Add(i);
        }

        // Every id must be found, and the found indexes must run without a gap.
        if (indexes.Count != wanted.Count)
            return (0, -1);

        int first = indexes[0];
        int last = indexes[^1];
        if (last - first + 1 != indexes.Count)
            return (0, -1);

        return (first, last);
    }
}
