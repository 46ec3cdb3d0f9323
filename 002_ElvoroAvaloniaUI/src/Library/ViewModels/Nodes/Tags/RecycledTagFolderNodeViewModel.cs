/*
 * Builds a recycle-bin tree node for a deleted tag folder. The base receives the folder's id, its
 * name, a count summary and its type's body color. Children are filled by the same routine the
 * live tag tree uses. SubtreeAndReceiptIds gathers the ids that make up this bin entry.
 */
using Elvoro.AppDomain.Library.Tags;
using Elvoro.AppDomain.Library.Tags.TagManager;
using Elvoro.AppDomain.Project;
using Elvoro.Core.Ids;
using Elvoro.Core.Structures.Trees;

namespace Elvoro.AvaloniaUI.Library.ViewModels.Nodes.Tags;

public sealed class RecycledTagFolderNodeViewModel : RecycledFolderNodeViewModel
{
    public RecycledTagFolderNodeViewModel(TagFolder folder, RecycledPlacementReceipt receipt)
        : base(folder.Id.Value,
               folder.Name,
               SummaryFor(folder),
               folder.Type.Color.BodyColor)
    {
        Folder = folder;
        Receipt = receipt;
        TagFolderNodeViewModel.PopulateChildren(Children, folder);
    }

    public TagFolder Folder { get; }
    public RecycledPlacementReceipt Receipt { get; }
    public override IFolderIconSource IconSource => Folder;

    public static string DisplayNameFor(TagFolder folder)
    {
        return folder.Name;
    }

    public static string SummaryFor(TagFolder folder)
    {
        int tagCount = folder.GetAllOfType<BaseTag>().Count;
        string tagNoun = tagCount == 1 ? "tag" : "tags";
        int folderCount = folder.GetAllOfType<TagFolder>().Count;
        // For example, 1 tag and 2 folders give "1 tag" before WithNestedFolderCount adds the
        // folder count, and 0 tags give "0 tags".
        return WithNestedFolderCount($"{tagCount} {tagNoun}", folderCount);
    }

    public IReadOnlyList<Guid> SubtreeAndReceiptIds()
    {
        // The folder and receipt ids lead the list, followed by nested folder ids and then tag
        // ids. Duplicates are not removed.
        List<Guid> ids = [Folder.Id.Value, Receipt.Id];
        ids.AddRange(Folder.GetAllOfType<TagFolder>().Select(nested => nested.Id.Value));
        ids.AddRange(Folder.GetAllOfType<BaseTag>().Select(tag => tag.Id.Value));
        return ids;
    }

}
