/*
 * Moves one scene from its Library folder into the recycle bin as a group of two child commands.
 * The first removes the scene from the folder that holds it. The second adds the scene to the bin
 * together with a placement receipt that records its former parent and index. The validation
 * stages store the containing folder and index in fields that PopulateCommands reads back, so they
 * must run before it.
 */
using System;
using System.Linq;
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
using Elvoro.Core.Support.Exceptions;

namespace Elvoro.Commands.AppDomain.Recycle.Library;
public sealed class RecycleSceneCommand : GroupCommand
{
    private readonly Func<LibraryManager> _resolveLibrary;
    private readonly Func<RecycleBin> _resolveRecycle;
    private readonly SceneId _sceneId;
    private SceneFolderId? _parentId;
    private int _originalIndex;
    private SceneFolderId? _currentFolderId;

    public RecycleSceneCommand(
        Func<LibraryManager> resolveLibrary,
        Func<RecycleBin> resolveRecycle,
        SceneId sceneId)
    {
        _resolveLibrary = resolveLibrary;
        _resolveRecycle = resolveRecycle;
        _sceneId = sceneId;
    }

    /// <summary>
    /// Captures the given instances in resolvers and keeps only the scene's id, so later lookups go
    /// by id.
    /// </summary>
    public RecycleSceneCommand(LibraryManager library, RecycleBin recycle, SceneData scene)
        : this(() => library, () => recycle, scene.Id)
    {
    }

    protected override void ValidateResolution()
    {
        base.ValidateResolution();
        LibraryManager library = _resolveLibrary();
        if (library.FindSceneData(_sceneId) is null)
            throw new HighLevelValidateException("The scene no longer exists in the Library.");
        // Fails unless some folder contains the scene, and keeps that folder's id for the removal
        // child built in PopulateCommands.
        SceneFolder currentFolder = library.FindContainingSceneFolder(_sceneId.Value)
            ?? throw new HighLevelValidateException("The scene is not placed in a canonical Library folder.");
        _currentFolderId = currentFolder.Id;
    }

    protected override void ValidateAdmission()
    {
        base.ValidateAdmission();
        // The null-forgiving lookup relies on ValidateResolution having found a containing folder.
        // The index recorded here is the scene's position among that folder's items, and it goes
        // into the receipt.
        SceneFolder folder = _resolveLibrary().FindContainingSceneFolder(_sceneId.Value)!;
        _parentId = folder.Id;
        _originalIndex = folder.Items.Items.IndexOfById(_sceneId.Value);
    }

    protected override void PrepareUndo()
    {
        base.PrepareUndo();
        RecycleBin recycle = _resolveRecycle();
        if (!recycle.Items.Contains(_sceneId.Value))
            throw new HighLevelValidateException("The recycled scene is no longer in the recycle bin.");
        // All is true when no receipt's ItemId matches, including when the bin holds no receipts
        // at all, so undo is refused in that case.
        if (recycle.Items.Items.OfType<RecycledPlacementReceipt>().All(receipt => receipt.ItemId != _sceneId.Value))
            throw new HighLevelValidateException("The scene placement receipt no longer exists.");
    }

    protected override Command CreateShadowCommand()
    {
        // The returned twin resolves shallow clones of the library and the bin instead of the live
        // instances. The scene's folder in the clone is first passed through the folder-isolation
        // step.
        LibraryManager libraryClone = _resolveLibrary().CloneShallow();
        RecycleBin recycleClone = _resolveRecycle().CloneShallow();
        SceneFolder? cloneFolder = libraryClone.FindContainingSceneFolder(_sceneId.Value);
        if (cloneFolder is not null)
            RecycleShadowFolderIsolation.IsolateSceneFolder(libraryClone, cloneFolder.Id);
        return new RecycleSceneCommand(() => libraryClone, () => recycleClone, _sceneId);
    }

    protected override void PopulateCommands()
    {
        LibraryManager library = _resolveLibrary();
        SceneData scene = library.FindSceneData(_sceneId) ?? throw new HighLevelValidateException("The scene no longer exists in the Library.");
        SceneFolder parent = library.FindSceneFolder(_parentId!.Value) ?? throw new HighLevelValidateException("The scene's original folder no longer exists.");
        RecycledPlacementReceipt receipt = new(scene.Id.Value, RecycledItemKind.SceneData, parent.Id.Value, _originalIndex, 0, 0);

        // The folder is resolved when the child runs, not now, and the child throws if the folder
        // has vanished by then.
        AddCommand(new SceneDataRemoveFolderCommand(() => _resolveLibrary().FindSceneFolder(_currentFolderId!.Value) ?? throw new HighLevelValidateException("The scene's current folder no longer exists."), [scene.Id.Value]));
        AddCommand(new IdentityAddCommand<IRecyclable>(() => _resolveRecycle().Items, [scene, receipt]));
    }
}
