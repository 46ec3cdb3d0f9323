/*
 * Library View folder node for definitions. It holds a LibraryDefinitionFolder, is both draggable
 * and a drop target, and fills its children by mapping the folder's items to metric key, marker,
 * outcome or nested folder nodes. The recycled definition folder node calls the same
 * PopulateChildren, so any change to this mapping affects both trees.
 */
using System.Collections.ObjectModel;
using Elvoro.AppDomain.Beats;
using Elvoro.AppDomain.FileExplorer.FolderInterfaces.Instances;
using Elvoro.AppDomain.Library.Definitions;
using Elvoro.AppDomain.Metrics;
using Elvoro.AppDomain.Outcomes;
using Elvoro.AvaloniaUI.Library.ViewModels.Nodes.Traits;
using Elvoro.AvaloniaUI.Library.ViewModels.Tree;

namespace Elvoro.AvaloniaUI.Library.ViewModels.Nodes.Definitions;

public sealed class LibraryDefinitionFolderNodeViewModel : LibraryNodeViewModel
{
    public LibraryDefinitionFolderNodeViewModel(LibraryDefinitionFolder folder)
        : base(folder.Id.Value, folder.Name, "#9a8a70")
    {
        Folder = folder;
        PopulateChildren(Children, folder);
    }

    public LibraryDefinitionFolder Folder { get; }
    public override bool IsDropFolder => true;
    public override bool IsDragSource => true;
    public override Elvoro.Core.Structures.Trees.IFolderIconSource? IconSource => Folder;
    public override bool HasColorSwatch => false;

    /// <summary>
    /// Nested definition folders build their own folder node, which populates that folder in turn.
    /// Any item that is not one of the four listed types yields null instead of a node.
    /// </summary>
    internal static void PopulateChildren(ObservableCollection<LibraryNodeViewModel> children, LibraryDefinitionFolder folder)
        => FolderNodePopulator.Populate(children, folder.Items.Items, item => item switch
        {
            LibraryDefinitionFolder nested => new LibraryDefinitionFolderNodeViewModel(nested),
            MetricKey metric => new MetricKeyNodeViewModel(metric),
            Marker marker => new MarkerNodeViewModel(marker),
            Outcome outcome => new OutcomeNodeViewModel(outcome),
            _ => (LibraryNodeViewModel?)null
        });
}
