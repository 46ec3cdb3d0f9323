/*
 * Binds the generic folder-removal command to scene folders and scene explore items. Both
 * constructors pass their arguments straight to the base: one takes a folder resolver and item
 * ids, the other a folder and item instances.
 */
using Elvoro.AppDomain.FileExplorer.FolderInterfaces.Instances;
using Elvoro.AppDomain.Library;
using Elvoro.AppDomain.Library.Definitions;
using Elvoro.AppDomain.Library.StoryPosition;
using Elvoro.Commands.AppDomain.FileExplorer;
using Elvoro.Commands.AppDomain.Recycle.Library;
using Elvoro.Core.CommandCore;

namespace Elvoro.Commands.AppDomain.Library.StoryPosition;

/// <summary>
/// Removes scene data containers and scene items from a scene folder.
/// </summary>
internal sealed class SceneDataRemoveFolderCommand : RemoveFolderCommand<ISceneExplore>
{
    public SceneDataRemoveFolderCommand(
        Func<SceneFolder> resolveFolder,
        IEnumerable<Guid> itemIds)
        : base(resolveFolder, itemIds)
    {
    }

    public SceneDataRemoveFolderCommand(
        SceneFolder folder,
        IEnumerable<ISceneExplore> items)
        : base(folder, items)
    {
    }
}
