/*
 * Builds the Library View node for a background note folder and fills its children from the
 * folder's items. Each nested folder node built along the way populates its own folder in turn.
 * The recycled folder node calls the same PopulateChildren, so both trees map items the same way.
 */
using System.Collections.ObjectModel;
using Elvoro.AppDomain.FileExplorer.FolderInterfaces.Instances;
using Elvoro.AppDomain.Library.Background;
using Elvoro.AvaloniaUI.Library.ViewModels.Tree;

namespace Elvoro.AvaloniaUI.Library.ViewModels.Nodes.Background;

public sealed class BackgroundNoteFolderNodeViewModel : LibraryNodeViewModel
{
    public BackgroundNoteFolderNodeViewModel(BackgroundNoteFolder folder)
        : base(folder.Id.Value, folder.Name, "#8a6d4f")
    {
        Folder = folder;
        PopulateChildren(Children, folder);
    }

    public BackgroundNoteFolder Folder { get; }
    public override bool IsDragSource => true;
    public override Elvoro.Core.Structures.Trees.IFolderIconSource? IconSource => Folder;
    public override bool IsDropFolder => true;
    public override bool HasColorSwatch => false;

    /// <summary>
    /// Maps each item to a node: nested folders get folder nodes, notes get note nodes, and any
    /// other item type yields null instead of a node.
    /// </summary>
    internal static void PopulateChildren(ObservableCollection<LibraryNodeViewModel> children, BackgroundNoteFolder folder)
        => FolderNodePopulator.Populate(children, folder.Items.Items, item => item switch
        {
            BackgroundNoteFolder nested => new BackgroundNoteFolderNodeViewModel(nested),
            BackgroundNote note => new BackgroundNoteNodeViewModel(note),
            _ => (LibraryNodeViewModel?)null
        });
}
