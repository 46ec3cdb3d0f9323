using Elvoro.Core.Support.Exceptions;
using Elvoro.Core.Support.Interfaces.BaseProperties;

namespace Elvoro.Core.Structures.Trees;

/// <summary>
/// Walks and queries over explorer folder trees. Names are compared ignoring case; "in order"
/// means depth first, each folder followed by its own contents.
/// </summary>
public static class ExplorerUtils
{
    /// <summary>
    /// Every item below the folder, not the folder itself.
    /// </summary>
    public static List<IExplore> GetAllInOrder(IFolder folder)
    {
        var result = new List<IExplore>();
        var pending = new Stack<IEnumerator<IExplore>>();
        pending.Push(folder.Items.GetEnumerator());

        // Iterative so a deep tree cannot overflow the call stack.
        while (pending.Count > 0)
        {
            var level = pending.Peek();
            if (!level.MoveNext())
            {
                pending.Pop();
                continue;
            }

            var item = level.Current;
            result.Add(item);
            if (item is IFolder childFolder)
                pending.Push(childFolder.Items.GetEnumerator());
        }

        return result;
    }

    /// <summary>
    /// The folder's direct items of the target type.
    /// </summary>
    public static List<TTarget> GetAllOfTypeLocal<TTarget>(IFolder folder) where TTarget : class, IExplore =>
        folder.Items.OfType<TTarget>().ToList();

    /// <summary>
    /// Every item of the target type anywhere below the folder.
    /// </summary>
    public static List<TTarget> GetAllOfType<TTarget>(IFolder folder) where TTarget : class, IExplore =>
        GetAllInOrder(folder).OfType<TTarget>().ToList();

    /// <summary>
    /// Whether the root itself or anything below it has one of the ids.
    /// </summary>
    public static bool IsKeyPresent(IFolder root, IEnumerable<Guid> ids)
    {
        var wanted = ids.ToHashSet();
        return wanted.Contains(root.Id) || GetAllInOrder(root).Any(item => wanted.Contains(item.Id));
    }

    /// <summary>
    /// Whether an item of the given kind (any kind when null) carries one of the names, among the
    /// folder's items or, with <paramref name="recurse"/>, anywhere below it. The excluded item
    /// never counts.
    /// </summary>
    public static bool IsNamePresent(IFolder folder, IEnumerable<string> names, Type? kind, bool recurse, IExplore? exclude)
    {
        var nameList = names.ToList();
        var candidates = recurse ? GetAllInOrder(folder) : folder.Items;
        return candidates.Any(candidate =>
            (exclude is null || candidate.Id != exclude.Id)
            && (kind is null || kind.IsInstanceOfType(candidate))
            && nameList.Any(name => string.Equals(candidate.Name, name, StringComparison.OrdinalIgnoreCase)));
    }

    /// <summary>
    /// Whether another item of the same type as <paramref name="item"/> already carries its name
    /// (or <paramref name="proposedName"/> when given) among <paramref name="items"/> or, with
    /// <paramref name="recurse"/>, inside the folders among them.
    /// </summary>
    public static bool IsNamePresent(IEnumerable<IExplore> items, IExplore item, string? proposedName, bool recurse)
    {
        var name = proposedName ?? item.Name;
        foreach (var candidate in items)
        {
            if (candidate.Id != item.Id
                && candidate.GetType() == item.GetType()
                && string.Equals(candidate.Name, name, StringComparison.OrdinalIgnoreCase))
                return true;

            if (recurse && candidate is IFolder childFolder
                && IsNamePresent(childFolder.Items, item, proposedName, recurse))
                return true;
        }
        return false;
    }

    /// <summary>
    /// A tree is valid when no Id appears twice in it, the root included. Returns the verdict,
    /// or throws on a fault when <paramref name="throwOnError"/> is set.
    /// </summary>
    public static bool ValidateFolderStructureInternal(IFolder folder, bool throwOnError)
    {
        var seen = new HashSet<Guid> { folder.Id };
        foreach (var item in GetAllInOrder(folder))
        {
            if (seen.Add(item.Id))
                continue;

            if (throwOnError)
                throw new HighLevelValidateException(
                    $"Structure validation failed. Item '{item.Name}' ({item.Id}) appears more than once in folder '{folder.Name}'.");
            return false;
        }
        return true;
    }

    /// <summary>
    /// Whether moving the block of <paramref name="items"/> from <paramref name="fromId"/> to
    /// <paramref name="toId"/> (either order) into the destination folder would put a folder inside
    /// itself: the block holds the destination, or a folder the destination sits under.
    /// </summary>
    public static bool BlockCreatesCycle<TFolder, TItem>(IReadOnlyList<TItem> items, Guid fromId, Guid toId, Guid destinationId)
        where TFolder : class, IFolder
        where TItem : class, IExplore
    {
        int fromIndex = -1;
        int toIndex = -1;
        for (int i = 0; i < items.Count; i++)
        {
            if (items[i].Id == fromId) fromIndex = i;
            if (items[i].Id == toId) toIndex = i;
        }
        if (fromIndex < 0 || toIndex < 0)
            return false;

        int first = Math.Min(fromIndex, toIndex);
        int last = Math.Max(fromIndex, toIndex);
        for (int i = first; i <= last; i++)
        {
            if (items[i] is not TFolder folder)
                continue;
            if (folder.Id == destinationId || IsKeyPresent(folder, [destinationId]))
                return true;
        }
        return false;
    }
}
