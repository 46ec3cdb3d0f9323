/*
 * Removes background-note items from a folder through the shared folder-removal command and adds
 * one admission rule: no listed child folder may still hold items. The resolver and id list are
 * kept here only for that check.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Elvoro.AppDomain.FileExplorer.FolderInterfaces.Instances;
using Elvoro.AppDomain.Library.Background;
using Elvoro.Commands.AppDomain.FileExplorer;
using Elvoro.Core.Support.Exceptions;

namespace Elvoro.Commands.AppDomain.Library.Background;

public sealed class BackgroundNoteRemoveFolderCommand : RemoveFolderCommand<IBackgroundNoteExplore>
{
    private readonly Func<BackgroundNoteFolder> _resolveFolder;
    private readonly List<Guid> _itemIds;

    public BackgroundNoteRemoveFolderCommand(
        Func<BackgroundNoteFolder> resolveFolder,
        IEnumerable<Guid> itemIds)
        : base(resolveFolder, itemIds)
    {
        _resolveFolder = resolveFolder;
        // Copies the ids so later changes to the caller's sequence cannot alter the check.
        _itemIds = [.. itemIds];
    }

    public BackgroundNoteRemoveFolderCommand(
        BackgroundNoteFolder folder,
        IEnumerable<IBackgroundNoteExplore> items)
        : this(() => folder, items.Select(item => item.Id)) { }

    protected override void ValidateAdmission()
    {
        base.ValidateAdmission();
        BackgroundNoteFolder folder = _resolveFolder();

        foreach (Guid id in _itemIds)
        {
            // Ids that match a note, an empty folder or nothing pass this check. An id naming a
            // folder that holds one note is rejected.
            if (folder.Items.Items.FirstOrDefault(item => item.Id == id) is BackgroundNoteFolder childFolder
                && childFolder.Items.Items.Count > 0)
            {
                throw new HighLevelValidateException(
                    $"Cannot move “{childFolder.Name}” to the Recycle Bin because it still contains notes or folders. Move those items first.");
            }
        }
    }
}
