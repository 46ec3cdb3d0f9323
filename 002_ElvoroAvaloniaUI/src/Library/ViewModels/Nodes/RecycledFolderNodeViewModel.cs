using System.Collections.Specialized;

namespace Elvoro.AvaloniaUI.Library.ViewModels.Nodes;

/// <summary>
/// A recycled folder, displayed read-only, with a one-line summary of its contents.
/// </summary>
public abstract class RecycledFolderNodeViewModel : RecycledNodeViewModel
{
    protected RecycledFolderNodeViewModel(Guid id, string name, string summary, string colorHex) : base(id, name, colorHex)
    {
        Summary = summary;

        // Every node added beneath a recycled folder is display-only, and so
        // is everything beneath it.
        Children.CollectionChanged += MarkAddedChildrenAsInspectionOnly;
    }

    /// <summary>One-line description of the folder's contents, shown in the header.</summary>
    public string Summary { get; }

    /// <summary>
    /// Static handler, so the subscription keeps no reference to this folder. Resets and removals
    /// carry no NewItems and are skipped.
    /// </summary>
    private static void MarkAddedChildrenAsInspectionOnly(object? sender, NotifyCollectionChangedEventArgs args)
    {
        if (args.NewItems == null)
        {
            return;
        }

        foreach (object? added in args.NewItems)
        {
            // The cast assumes Children only ever holds LibraryNodeViewModel, which the
            // collection's element type guarantees.
            MarkInspectionSubtree((LibraryNodeViewModel)added!);
        }
    }

    /// <summary>
    /// Flags a node and its whole subtree as inspection-only.
    /// </summary>
    private static void MarkInspectionSubtree(LibraryNodeViewModel node)
    {
        // Marking is one-way: nothing here clears the flag, and nodes added to a child's Children
        // later are not marked by this handler.
        node.IsReadOnlyInspection = true;
        foreach (LibraryNodeViewModel child in node.Children)
        {
            MarkInspectionSubtree(child);
        }
    }

    /// <summary>A recycled folder is always a drop folder.</summary>
    public sealed override bool IsDropFolder => true;

    /// <summary>Appends the nested folder count to a leaf summary; left off entirely when there are no nested folders.</summary>
    protected static string WithNestedFolderCount(string leafSummary, int nestedFolderCount) =>
        nestedFolderCount == 0
            ? leafSummary
            : $"{leafSummary} · {nestedFolderCount} {(nestedFolderCount == 1 ? "folder" : "folders")}";

    /// <summary>Recycled folders show no colour swatch.</summary>
    public sealed override bool HasColorSwatch => false;
}
