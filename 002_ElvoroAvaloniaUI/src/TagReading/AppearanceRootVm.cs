/*
 * Groups appearance entries into folder trees built from their authored ancestor paths, then
 * flattens each tree depth-first into indented folder rows.
 */
using Elvoro.VisualCore.Library;

namespace Elvoro.AvaloniaUI.TagReading;

public sealed record AppearanceRootVm(
    bool IsOther,
    IReadOnlyList<AppearanceFolderLineVm> Lines)
{
    public static IReadOnlyList<AppearanceRootVm> Create(IReadOnlyList<AppearanceEntryVm> entries)
    {
        ArgumentNullException.ThrowIfNull(entries);

        // The tree refers back to entries by position, so the ancestor lists are built in the same
        // order as entries.
        var roots = SceneContextLabel.BuildTree(entries.Select(static entry => entry.AuthoredAncestors).ToList());
        return roots
            .Select(root => new AppearanceRootVm(root.IsUnfiledBucket, Flatten(root, 0, entries).ToList()))
            .ToList();
    }

    private static IEnumerable<AppearanceFolderLineVm> Flatten(
        SceneContextNode node,
        int depth,
        IReadOnlyList<AppearanceEntryVm> entries)
    {
        yield return new AppearanceFolderLineVm(
            node.Name,
            depth,
            node.EntryIndexes.Select(entryIndex => entries[entryIndex]).ToList());

        // Child folders follow their parent in pre-order, one level deeper, so their rows appear
        // directly below it.
        foreach (var child in node.Children.SelectMany(child => Flatten(child, depth + 1, entries)))
            yield return child;
    }
}
