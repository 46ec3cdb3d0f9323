/*
 * Live tree node for a trait key folder. It is draggable, accepts drops, uses a fixed color string
 * and supplies the folder as its icon source.
 */
using Elvoro.AppDomain.Library.Tags.TagItems;
using Elvoro.AvaloniaUI.Library.ViewModels.Tree;
using System.Collections.ObjectModel;

namespace Elvoro.AvaloniaUI.Library.ViewModels.Nodes.Traits;

public sealed class TraitKeyFolderNodeViewModel : LibraryNodeViewModel
{
    public TraitKeyFolderNodeViewModel(TraitKeyFolder folder)
        : base(folder.Id.Value, folder.Name, "#9a8a70")
    {
        Folder = folder;
        PopulateChildren(Children, folder);
    }
    public TraitKeyFolder Folder { get; }
    public override bool IsDragSource => true;
    public override Core.Structures.Trees.IFolderIconSource IconSource => Folder;
    public override bool IsDropFolder => true;
    public override bool HasColorSwatch => false;

    /// <summary>
    /// Nested folders become folder nodes, which recurse in their constructors. Trait keys become
    /// TraitKeyNodeViewModel, and any other item maps to null for FolderNodePopulator.
    /// </summary>
    internal static void PopulateChildren(ObservableCollection<LibraryNodeViewModel> children, TraitKeyFolder folder)
    {
        FolderNodePopulator.Populate(children, folder.Items.Items, item => item switch
        {
            TraitKeyFolder nested => new TraitKeyFolderNodeViewModel(nested),
            TraitKey key => new TraitKeyNodeViewModel(key),
            _ => null,
        });
    }
}
