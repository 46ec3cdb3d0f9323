using System.Collections.ObjectModel;
using Elvoro.AvaloniaUI.Library.ViewModels.Nodes;

namespace Elvoro.AvaloniaUI.Library.ViewModels.Tree;

/// <summary>
/// Builds a Library Folder node's children when the node is expanded.
/// A folder's children live on itself, so the panel populates them
/// lazily from the folder's own membership collections.
/// </summary>
internal static class FolderNodePopulator
{
    /// <summary>
    /// Replaces <paramref name="children"/> with newly-built nodes for
    /// each item. <paramref name="makeNode"/> handles the per-type
    /// construction (e.g. <c>s => new SceneNodeViewModel(s, workspace)</c>).
    /// Items for which the factory returns null are silently skipped.
    /// </summary>
    public static void Populate<TItem>(
        ObservableCollection<LibraryNodeViewModel> children,
        IReadOnlyList<TItem> items,
        Func<TItem, LibraryNodeViewModel?> makeNode)
    {
        // Clearing first keeps repeated expansions from duplicating children.
        children.Clear();
        foreach (var item in items)
        {
            // Item order is kept; skipped items leave no gap.
            var node = makeNode(item);
            if (node is not null) children.Add(node);
        }
    }
}
