/*
 * Specializes the generic folder-move command for background notes and folders and adds no
 * behavior of its own. Each constructor forwards its arguments to the matching base constructor,
 * either as resolver delegates or as direct folder and item references.
 */
using System;
using Elvoro.AppDomain.FileExplorer.FolderInterfaces.Instances;
using Elvoro.AppDomain.Library.Background;
using Elvoro.Commands.AppDomain.FileExplorer;

namespace Elvoro.Commands.AppDomain.Library.Background;

public class BackgroundNoteMoveFolderCommand : MoveFolderCommand<IBackgroundNoteExplore>
{
    /// <summary>
    /// The resolvers are wrapped in lambdas, so each call from the base invokes the caller's
    /// delegate afresh rather than using a folder fixed at construction.
    /// </summary>
    public BackgroundNoteMoveFolderCommand(Func<BackgroundNoteFolder> resolveRoot, Func<BackgroundNoteFolder> resolveSource, Func<BackgroundNoteFolder> resolveDestination, Guid fromItemId, Guid toItemId, int? dropIndex) : base(() => resolveRoot(), () => resolveSource(), () => resolveDestination(), fromItemId, toItemId, dropIndex)
    {
    }

    public BackgroundNoteMoveFolderCommand(BackgroundNoteFolder root, BackgroundNoteFolder folder, IBackgroundNoteExplore item, int? dropIndex) : base(root, folder, item, dropIndex)
    {
    }

    public BackgroundNoteMoveFolderCommand(BackgroundNoteFolder root, BackgroundNoteFolder folder, IBackgroundNoteExplore fromItem, IBackgroundNoteExplore toItem, int dropIndex) : base(root, folder, fromItem, toItem, dropIndex)
    {
    }

    public BackgroundNoteMoveFolderCommand(BackgroundNoteFolder root, BackgroundNoteFolder source, BackgroundNoteFolder destination, IBackgroundNoteExplore fromItem, IBackgroundNoteExplore toItem, int? dropIndex) : base(root, source, destination, fromItem, toItem, dropIndex)
    {
    }
}
