using Elvoro.AppDomain.FileExplorer.FolderInterfaces.Instances;
using Elvoro.AppDomain.Library.StoryPosition;
using Elvoro.Commands.AppDomain.FileExplorer;
using Elvoro.Core.Ids;
using Elvoro.Core.Structures.Trees;

namespace Elvoro.Commands.AppDomain.Library.StoryPosition;

/// <summary>
/// Moves a scene folder or scene data item within the project scene library.
/// </summary>
public class SceneDataMoveFolderCommand
    : MoveFolderCommand<ISceneExplore>
{
    /// <summary>
    /// Creates a command that resolves the library root, source, and destination folders.
    /// </summary>
    public SceneDataMoveFolderCommand(
        Func<SceneFolder> resolveRoot,
        Func<SceneFolder> resolveSource,
        Func<SceneFolder> resolveDestination,
        Guid fromItemId,
        Guid toItemId,
        int? dropIndex)
        : base(
            () => resolveRoot(),
            () => resolveSource(),
            () => resolveDestination(),
            fromItemId,
            toItemId,
            dropIndex)
    {
    }

    /// <summary>
    /// Creates a command that moves an item, or an entire folder, within the library.
    /// </summary>
    public SceneDataMoveFolderCommand(
        SceneFolder root,
        SceneFolder folder,
        ISceneExplore item,
        int? dropIndex)
        : base(root, folder, item, dropIndex)
    {
    }

    /// <summary>
    /// Creates a command that moves an item relative to another item in one folder.
    /// </summary>
    public SceneDataMoveFolderCommand(
        SceneFolder root,
        SceneFolder folder,
        ISceneExplore fromItem,
        ISceneExplore toItem,
        int dropIndex)
        : base(root, folder, fromItem, toItem, dropIndex)
    {
    }

    /// <summary>
    /// Creates a command that moves an item from a source folder to a destination folder.
    /// </summary>
    public SceneDataMoveFolderCommand(
        SceneFolder root,
        SceneFolder source,
        SceneFolder destination,
        ISceneExplore fromItem,
        ISceneExplore toItem,
        int? dropIndex)
        : base(root, source, destination, fromItem, toItem, dropIndex)
    {
    }
}
