/*
 * Builds a folder-add command for scene folders by giving the shared base the root and destination
 * resolvers plus a one-item list holding the new folder.
 */
using Elvoro.AppDomain.FileExplorer.FolderInterfaces.Instances;
using Elvoro.AppDomain.Library.StoryPosition;
using Elvoro.Commands.AppDomain.FileExplorer;
using System;

namespace Elvoro.Commands.AppDomain.Library.StoryPosition;

/// <summary>
/// Adds one user scene-folder subtree to the Story-Position explorer tree.
/// </summary>
public sealed class AddSceneFolderCommand : AddFolderCommand<ISceneExplore>
{
    /// <summary>
    /// The new folder is resolved once, right here, while root and destination stay deferred.
    /// </summary>
    public AddSceneFolderCommand(
        Func<SceneFolder> resolveRoot,
        Func<SceneFolder> resolveDestination,
        Func<SceneFolder> resolveNewFolder,
        int? addIndex = null)
        : base(resolveRoot, resolveDestination, [resolveNewFolder()], addIndex)
    {
    }
}
