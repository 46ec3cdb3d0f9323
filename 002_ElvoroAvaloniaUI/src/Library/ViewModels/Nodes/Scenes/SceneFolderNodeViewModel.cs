using System.Collections.ObjectModel;
using Elvoro.AppDomain.FileExplorer.FolderInterfaces.Instances;
using Elvoro.AppDomain.Library.StoryPosition;
using Elvoro.AppDomain.Workspace.Items.Scenes.Data;
using Elvoro.AvaloniaUI.Library.ViewModels.Tree;

namespace Elvoro.AvaloniaUI.Library.ViewModels.Nodes.Scenes;

/// <summary>
/// View over one <see cref="SceneFolder"/>. Scenes belong to the folder
/// structure and may hold other scene folders. The project's automatic "On
/// Screen" / "Potential Story Scenes" grouping folders are not drag sources,
/// while user folders remain organisable and drag sources.
/// </summary>
public sealed class SceneFolderNodeViewModel : LibraryNodeViewModel
{
    /// <summary>
    /// Passing a rootDisplayName marks the node as one of the automatic grouping roots; without it
    /// the root flags are ignored even when set.
    /// </summary>
    public SceneFolderNodeViewModel(
        SceneFolder folder,
        string? rootDisplayName = null,
        bool isOnScreenRoot = false,
        bool isPotentialRoot = false)
        : base(folder.Id.Value, rootDisplayName ?? folder.Name, "#6f6450")
    {
        Folder = folder;
        IsSceneRoot = rootDisplayName is not null;
        // Both root flags require IsSceneRoot, so a plain user folder can never claim to be a
        // grouping root.
        IsOnScreenRoot = IsSceneRoot && isOnScreenRoot;
        IsPotentialRoot = IsSceneRoot && isPotentialRoot;
        PopulateChildren(Children, folder);
    }

    public SceneFolder Folder { get; }
    public bool IsSceneRoot { get; }
    public bool IsOnScreenRoot { get; }
    public bool IsPotentialRoot { get; }
    /// <summary>
    /// Grouping roots are never drag sources, and read-only inspection disables dragging for every
    /// scene folder.
    /// </summary>
    public override bool IsDragSource => !IsSceneRoot && !IsReadOnlyInspection;
    public override Elvoro.Core.Structures.Trees.IFolderIconSource? IconSource => Folder;
    public override bool IsDropFolder => true;
    public override bool HasColorSwatch => false;

    /// <summary>
    /// Items that are neither scene folders nor scenes map to null, and the populator receives no
    /// node for them.
    /// </summary>
    internal static void PopulateChildren(ObservableCollection<LibraryNodeViewModel> children, SceneFolder folder)
        => FolderNodePopulator.Populate(children, folder.Items.Items, item => item switch
        {
            SceneFolder nested => new SceneFolderNodeViewModel(nested),
            SceneData scene => new SceneNodeViewModel(scene),
            _ => (LibraryNodeViewModel?)null
        });
}
