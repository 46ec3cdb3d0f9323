/*
 * Represents a background note folder in the recycle view: it keeps the folder and its placement
 * receipt, builds the same children as the live folder node, and supplies a count summary.
 */
using Elvoro.AppDomain.Library.Background;
using Elvoro.AppDomain.Project;

namespace Elvoro.AvaloniaUI.Library.ViewModels.Nodes.Background;

public sealed class RecycledBackgroundNoteFolderNodeViewModel : RecycledFolderNodeViewModel
{
    public RecycledBackgroundNoteFolderNodeViewModel(BackgroundNoteFolder folder, RecycledPlacementReceipt receipt)
        : base(folder.Id.Value, folder.Name, SummaryFor(folder), "#9a8a70")
    {
        Folder = folder;
        Receipt = receipt;
        BackgroundNoteFolderNodeViewModel.PopulateChildren(Children, folder);
    }

    public BackgroundNoteFolder Folder { get; }
    public RecycledPlacementReceipt Receipt { get; }
    public override Elvoro.Core.Structures.Trees.IFolderIconSource? IconSource => Folder;

    public static string DisplayNameFor(BackgroundNoteFolder folder) => folder.Name;

    /// <summary>
    /// Singular or plural follows the count: 1 gives "1 note", while 0 and 3 give "0 notes" and "3
    /// notes". The nested folder count is then passed to WithNestedFolderCount.
    /// </summary>
    public static string SummaryFor(BackgroundNoteFolder folder)
    {
        var all = folder.GetAllOfType<BackgroundNote>().Count;
        return WithNestedFolderCount(
            $"{all} {(all == 1 ? "note" : "notes")}",
            folder.GetAllOfType<BackgroundNoteFolder>().Count);
    }
}
