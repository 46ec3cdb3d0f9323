/*
 * Recycles a scene folder with its whole subtree. The folder is removed from its parent, then the
 * folder, the scene folders and scene data found beneath it, and one placement receipt are added
 * to the recycle bin. ValidateResolution refuses the three canonical roots, records the parent and
 * index, and builds the list of recyclables. PopulateCommands queues the removal and a nested add
 * command that reads that list lazily and fixes its insertion point on first execution.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using Elvoro.AppDomain.GlobalSupport.Interfaces;
using Elvoro.AppDomain.Library;
using Elvoro.AppDomain.Library.StoryPosition;
using Elvoro.AppDomain.Project;
using Elvoro.AppDomain.Workspace.Items.Scenes.Data;
using Elvoro.Commands.AppDomain.Library.StoryPosition;
using Elvoro.Core.CommandCore;
using Elvoro.Core.CommandCore.Contiguous.Identity;
using Elvoro.Core.Ids;
using Elvoro.Core.Structures.Lists;
using Elvoro.Core.Structures.Tracks;
using Elvoro.Core.Support.Exceptions;

namespace Elvoro.Commands.AppDomain.Recycle.Library;
public sealed class RecycleSceneFolderCommand : GroupCommand
{
    private readonly Func<LibraryManager> _resolveLibrary;
    private readonly Func<RecycleBin> _resolveRecycle;
    private readonly SceneFolderId _folderId;
    private SceneFolderId? _parentId;
    private int _originalIndex;
    private IReadOnlyList<IRecyclable> _recyclables = [];
    /// <summary>
    /// The receipt id and deletion time are assigned only once and reused when validation runs
    /// again, so every rebuilt receipt carries the same values.
    /// </summary>
    private Guid? _receiptId;
    private DateTimeOffset? _deletedAtUtc;

    public RecycleSceneFolderCommand(
        Func<LibraryManager> resolveLibrary,
        Func<RecycleBin> resolveRecycle,
        SceneFolderId folderId)
    {
        _resolveLibrary = resolveLibrary;
        _resolveRecycle = resolveRecycle;
        _folderId = folderId;
    }

    public RecycleSceneFolderCommand(LibraryManager library, RecycleBin recycle, SceneFolder folder)
        : this(() => library, () => recycle, folder.Id)
    {
    }

    private SceneFolder ResolveFolder()
        => _resolveLibrary().FindSceneFolder(_folderId)
           ?? throw new HighLevelValidateException("The scene folder no longer exists.");

    private SceneFolder ResolveParent()
        => _resolveLibrary().FindSceneFolder(_parentId!.Value)
           ?? throw new HighLevelValidateException("The parent scene folder no longer exists.");

    protected override void ValidateResolution()
    {
        base.ValidateResolution();
        LibraryManager library = _resolveLibrary();
        _ = _resolveRecycle();
        if (library.StoryScenePosition.Id == _folderId ||
            library.OffScreenScenePosition.Id == _folderId ||
            library.PotentialScenePosition.Id == _folderId)
        {
            throw new HighLevelValidateException("Cannot recycle a canonical scene root.");
        }
        SceneFolder folder = ResolveFolder();
        SceneFolder parent = library.FindContainingSceneFolder(_folderId.Value)
            ?? throw new HighLevelValidateException($"Scene folder '{folder.Name}' is not placed in another folder.");
        _parentId = parent.Id;
        _originalIndex = parent.Items.Items.IndexOfById(_folderId.Value);
        // Worked example: a folder with two subfolders and three scenes gives three folders, then
        // three scenes, then the receipt, which is seven entries in that order. The capacity adds
        // one for the receipt.
        List<SceneFolder> descendantFolders = [folder];
        descendantFolders.AddRange(folder.GetAllOfType<SceneFolder>());
        List<SceneData> sceneData = folder.GetAllOfType<SceneData>();
        _receiptId ??= Guid.NewGuid();
        _deletedAtUtc ??= DateTimeOffset.UtcNow;
        List<IRecyclable> recyclables = new(descendantFolders.Count + sceneData.Count + 1);
        recyclables.AddRange(descendantFolders);
        recyclables.AddRange(sceneData);
        recyclables.Add(new RecycledPlacementReceipt(_receiptId.Value, _folderId.Value, RecycledItemKind.SceneFolder, parent.Id.Value, _originalIndex, _deletedAtUtc.Value, sceneData.Count, 0));
        _recyclables = recyclables;
    }

    protected override void PrepareUndo()
    {
        base.PrepareUndo();
        RecycleBin recycle = _resolveRecycle();
        // Undo is refused if any entry built at validation, the receipt included, is no longer in
        // the bin by id.
        foreach (IRecyclable recyclable in _recyclables)
            if (!recycle.Items.Contains(recyclable.Id))
                throw new HighLevelValidateException("A member of the recycled scene-folder subtree is no longer in the recycle bin.");
    }

    protected override Command CreateShadowCommand()
    {
        LibraryManager clonedLibrary = _resolveLibrary().CloneShallow();
        RecycleBin clonedRecycle = _resolveRecycle().CloneShallow();
        SceneFolder? clonedFolder = clonedLibrary.FindContainingSceneFolder(_folderId.Value);
        if (clonedFolder is not null) RecycleShadowFolderIsolation.IsolateSceneFolder(clonedLibrary, clonedFolder.Id);
        return new RecycleSceneFolderCommand(() => clonedLibrary, () => clonedRecycle, _folderId);
    }

    protected override void PopulateCommands()
    {
        // ResolveParent is passed as a resolver, so the parent recorded during validation is
        // looked up only when the removal runs.
        AddCommand(new SceneDataRemoveFolderCommand(ResolveParent, [_folderId.Value]));
        // The list is supplied as a resolver, so the add child receives whatever list
        // ValidateResolution last stored, at the moment its own validation reads it.
        AddCommand(new LiveRecyclableAddCommand(() => _resolveRecycle().Items, () => _recyclables));
    }

    private sealed class LiveRecyclableAddCommand(
        Func<IdentityTrack<IRecyclable>> resolveTrack,
        Func<IReadOnlyList<IRecyclable>> resolveItems) : Command
    {
        private IReadOnlyList<IRecyclable> _added = [];
        private int? _insertionIndex;

        protected override Command CreateShadowCommand()
        {
            IdentityTrack<IRecyclable> clonedTrack = resolveTrack().CloneShallow();
            // Only the track is cloned, and the item resolver is shared with the live command.
            return new LiveRecyclableAddCommand(() => clonedTrack, resolveItems);
        }
        protected override void ValidateResolution() => _added = resolveItems();
        protected override bool HasWork() => _added.Count > 0;
        protected override void DoExecute()
        {
            IdentityTrack<IRecyclable> track = resolveTrack();
            // The index is taken once, as the track's count at the first execution. On redo it is
            // clamped to the current count, so with index 5 and a track now holding 3 items, the
            // range goes in at 3.
            _insertionIndex ??= track.Items.Count;
            track.InsertRange(Math.Min(_insertionIndex.Value, track.Items.Count), _added);
        }
        protected override void DoUndo()
        {
            IdentityTrack<IRecyclable> track = resolveTrack();
            // Before removing, _added is replaced with the track's items for those ids, and the
            // next DoExecute reinserts these instances.
            _added = track.GetItems(_added.Select(item => item.Id).ToList());
            track.RemoveRange(_added);
        }
    }
}
