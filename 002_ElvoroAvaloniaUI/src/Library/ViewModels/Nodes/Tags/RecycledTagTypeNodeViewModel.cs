/*
 * Recycle-bin node for a deleted tag type, held together with its root tag folder and two
 * receipts, one for the registry and one for the root. The label includes the tag count taken from
 * the root folder. GroupedBinIds collects the type, root folder and receipt ids, plus the ids of
 * the folders and tags under the root.
 */
using Elvoro.AppDomain.Library.Tags;
using Elvoro.AppDomain.Library.Tags.TagManager;
using Elvoro.AppDomain.Project;
using Elvoro.Core.Ids;
using Elvoro.AvaloniaUI.Shared.Media;

namespace Elvoro.AvaloniaUI.Library.ViewModels.Nodes.Tags;

public sealed class RecycledTagTypeNodeViewModel : RecycledNodeViewModel
{
    public RecycledTagTypeNodeViewModel(
        TagType type,
        TagFolder rootFolder,
        RecycledPlacementReceipt registryReceipt,
        RecycledPlacementReceipt rootReceipt)
        : base(type.Id.Value, DisplayNameFor(type, rootFolder), type.Color.BodyColor)
    {
        TagType = type;
        RootFolder = rootFolder;
        RegistryReceipt = registryReceipt;
        RootReceipt = rootReceipt;
    }

    public TagType TagType { get; }
    public TagFolder RootFolder { get; }
    public RecycledPlacementReceipt RegistryReceipt { get; }
    public RecycledPlacementReceipt RootReceipt { get; }

    /// <summary>
    /// Counts the tags that GetAllOfType returns for the root folder. A type named Place with 3
    /// tags reads "Place (3 tags)", and with 1 tag it reads "Place (1 tag)".
    /// </summary>
    public static string DisplayNameFor(TagType type, TagFolder rootFolder)
    {
        int count = rootFolder.GetAllOfType<BaseTag>().Count;
        string noun = count == 1 ? "tag" : "tags";
        return $"{type.Name} ({count} {noun})";
    }

    public IReadOnlyList<Guid> GroupedBinIds()
    {
        // The four fixed ids come first, then folder ids, then tag ids. The list is not
        // deduplicated.
        List<Guid> ids =
        [
            TagType.Id.Value,
            RootFolder.Id.Value,
            RegistryReceipt.Id,
            RootReceipt.Id,
        ];
        ids.AddRange(RootFolder.GetAllOfType<TagFolder>().Select(folder => folder.Id.Value));
        ids.AddRange(RootFolder.GetAllOfType<BaseTag>().Select(tag => tag.Id.Value));
        return ids;
    }

    public override bool HasAuthoredIcon => TagIconLadder.HasAuthoredGlyph(TagType);
    public override string? Icon => TagIconLadder.Glyph(TagType);
    public override Rendering.Media.Phosphor.PhosphorWeight IconWeight => TagIconLadder.Weight(TagType);
}
