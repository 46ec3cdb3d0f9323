/*
 * Live tree node for a tag folder. It is draggable, accepts drops, shows no color swatch and
 * supplies its folder as the icon source. Building the node fills Children recursively, because
 * each nested folder node populates its own children in its constructor.
 */
using Elvoro.AppDomain.Library.Tags;
using Elvoro.AppDomain.Library.Tags.TagManager;
using Elvoro.AvaloniaUI.Library.ViewModels.Tree;
using System.Collections.ObjectModel;

namespace Elvoro.AvaloniaUI.Library.ViewModels.Nodes.Tags;

public sealed class TagFolderNodeViewModel : LibraryNodeViewModel
{
    public TagFolderNodeViewModel(TagFolder folder)
        : base(folder.Id.Value, folder.Name, folder.Type.Color.BodyColor)
    {
        Folder = folder;
        PopulateChildren(Children, folder);
    }
    public TagFolder Folder { get; }
    public override bool IsDragSource => true;
    public override Core.Structures.Trees.IFolderIconSource IconSource => Folder;
    public override bool IsDropFolder => true;
    public override bool HasColorSwatch => false;

    /// <summary>
    /// Shared with the type node and the recycled folder node. Items that are neither a folder nor
    /// a tag map to null, which is passed to FolderNodePopulator.
    /// </summary>
    internal static void PopulateChildren(ObservableCollection<LibraryNodeViewModel> children, TagFolder folder)
    {
        FolderNodePopulator.Populate(children, folder.Items.Items, item => item switch
        {
            TagFolder nested => new TagFolderNodeViewModel(nested),
            BaseTag tag => new TagNodeViewModel(tag),
            _ => null,
        });
    }
}
