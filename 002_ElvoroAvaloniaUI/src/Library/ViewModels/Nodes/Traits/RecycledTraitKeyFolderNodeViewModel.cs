/*
 * Recycle-bin node for a deleted trait key folder. It mirrors the recycled tag folder node but
 * uses a fixed color string and counts trait keys. Children come from
 * TraitKeyFolderNodeViewModel.PopulateChildren. SubtreeAndReceiptIds lists the folder, receipt,
 * nested folder and trait key ids.
 */
using Elvoro.AppDomain.Library.Tags.TagItems;
using Elvoro.AppDomain.Project;
using Elvoro.Core.Ids;
using Elvoro.Core.Structures.Trees;

namespace Elvoro.AvaloniaUI.Library.ViewModels.Nodes.Traits;

public sealed class RecycledTraitKeyFolderNodeViewModel : RecycledFolderNodeViewModel
{
    public RecycledTraitKeyFolderNodeViewModel(TraitKeyFolder folder, RecycledPlacementReceipt receipt)
        : base(folder.Id.Value,
               folder.Name,
               SummaryFor(folder),
               "#9a8a70")
    {
        Folder = folder;
        Receipt = receipt;
        TraitKeyFolderNodeViewModel.PopulateChildren(Children, folder);
    }

    public TraitKeyFolder Folder { get; }
    public RecycledPlacementReceipt Receipt { get; }
    public override IFolderIconSource IconSource => Folder;

    public static string DisplayNameFor(TraitKeyFolder folder)
    {
        return folder.Name;
    }

    public static string SummaryFor(TraitKeyFolder folder)
    {
        int traitKeyCount = folder.GetAllTraitKeys().Count;
        string traitKeyNoun = traitKeyCount == 1 ? "trait" : "traits";
        // For example, 3 trait keys and 1 nested folder give "3 traits" before
        // WithNestedFolderCount adds the folder count. A single key reads "1 trait".
        return WithNestedFolderCount($"{traitKeyCount} {traitKeyNoun}", folder.GetAllFolders().Count);
    }

    public IReadOnlyList<Guid> SubtreeAndReceiptIds()
    {
        List<Guid> ids = [Folder.Id.Value, Receipt.Id];
        ids.AddRange(Folder.GetAllFolders().Select(nested => nested.Id.Value));
        ids.AddRange(Folder.GetAllTraitKeys().Select(key => key.Id.Value));
        return ids;
    }

}
