/*
 * Moves one scene item, either a scene or a folder, from a folder under one root to a folder under
 * a different root, as a group of child commands. The constructor resolves both folders once to
 * record their ids, and later steps call the resolver delegates again. PopulateCommands can queue
 * on-screen flag updates for every scene inside the item, then queues removal from the source
 * folder and insertion into the destination. The shadow copy works on cloned folder trees, finds
 * its folders there by the recorded ids, and skips the flag updates.
 */
using Elvoro.AppDomain.FileExplorer.FolderInterfaces.Instances;
using Elvoro.AppDomain.Library.StoryPosition;
using Elvoro.AppDomain.Workspace.Items.Scenes.Data;
using Elvoro.Commands.AppDomain.Workspace.Scenes.SceneData;
using Elvoro.Core.CommandCore;
using Elvoro.Core.Ids;
using Elvoro.Core.Structures.Trees;
using Elvoro.Core.Support.Exceptions;

namespace Elvoro.Commands.AppDomain.Library.StoryPosition;

public sealed class MoveSceneExploreBetweenRootsCommand : GroupCommand
{
    private readonly Func<SceneFolder> _resolveSourceRoot;
    private readonly Func<SceneFolder> _resolveSourceFolder;
    private readonly Func<SceneFolder> _resolveDestinationRoot;
    private readonly Func<SceneFolder> _resolveDestinationFolder;
    private readonly Guid _movedItemId;
    private readonly SceneFolderId _sourceFolderId;
    private readonly SceneFolderId _destinationFolderId;
    private readonly int? _movedDropIndex;
    private readonly bool? _destinationOnScreen;
    /// <summary>
    /// True from the public constructor and false only for shadow copies, so a shadow never queues
    /// SetSceneOnScreenCommand.
    /// </summary>
    private readonly bool _updateClassification;

    public MoveSceneExploreBetweenRootsCommand(Func<SceneFolder> resolveSourceRoot, Func<SceneFolder> resolveSourceFolder, Func<SceneFolder> resolveDestinationRoot,
        Func<SceneFolder> resolveDestinationFolder, Guid itemId, int? dropIndex, bool? destinationOnScreen)
    {
        _resolveSourceRoot = resolveSourceRoot;
        _resolveSourceFolder = resolveSourceFolder;
        _resolveDestinationRoot = resolveDestinationRoot;
        _resolveDestinationFolder = resolveDestinationFolder;
        _movedItemId = itemId;
        _movedDropIndex = dropIndex;
        // The ids are kept so CreateShadowCommand can find the matching folders again inside its
        // cloned trees.
        _sourceFolderId = _resolveSourceFolder().Id;
        _destinationFolderId = _resolveDestinationFolder().Id;
        _destinationOnScreen = destinationOnScreen;
        _updateClassification = true;
    }

    private MoveSceneExploreBetweenRootsCommand(Func<SceneFolder> sourceRoot, Func<SceneFolder> sourceFolder, Func<SceneFolder> destinationRoot,
        Func<SceneFolder> destinationFolder, Guid movedItemId, int? movedDropIndex, bool? movedDestinationOnScreen, bool updateClassification)
        : this(sourceRoot, sourceFolder, destinationRoot, destinationFolder, movedItemId, movedDropIndex, movedDestinationOnScreen)
    {
        // The chained public constructor always sets the flag to true, so it is overwritten here
        // afterwards.
        _updateClassification = updateClassification;
    }

    public override string DisplayLabel => "Move scene";

    protected override Command CreateShadowCommand()
    {
        // Each clone is taken once, and the lambdas below capture it, so every later resolution in
        // the shadow returns the same cloned objects.
        var sourceRootClone = CloneTree(_resolveSourceRoot());
        var destinationRootClone = CloneTree(_resolveDestinationRoot());
        // In the shadow, folders are looked up by id inside the clones, so its child commands
        // change the clones rather than the live trees.
        return new MoveSceneExploreBetweenRootsCommand(() => sourceRootClone, () => FindFolder(sourceRootClone, _sourceFolderId), () => destinationRootClone, () => FindFolder(destinationRootClone, _destinationFolderId),
            _movedItemId, _movedDropIndex, _destinationOnScreen, false);
    }

    protected override void ValidateResolution()
    {
        base.ValidateResolution();
        // These calls are made only so that a resolver that cannot find its folder throws here,
        // for example FindFolder's InvalidOperationException in a shadow.
        _resolveSourceFolder();
        _resolveDestinationFolder();
    }

    protected override void ValidateAdmission()
    {
        base.ValidateAdmission();
        // Two roots with the same id count as the same root, and the move is rejected.
        if (_resolveSourceRoot().Id == _resolveDestinationRoot().Id)
        {
            throw new HighLevelValidateException("Cross-root moves require distinct roots.");
        }
    }

    protected override void PrepareUndo()
    {
        base.PrepareUndo();
        _resolveSourceFolder();
        _resolveDestinationFolder();
    }

    protected override void PopulateCommands()
    {
        // The item is looked up again on each populate, so it fails if the item has left the
        // source folder since construction.
        var item = _resolveSourceFolder().Items.Items.FirstOrDefault(candidate => candidate.Id == _movedItemId)
            ?? throw new HighLevelValidateException("The selected scene item is no longer in its source folder.");
        if (_updateClassification)
        {
            // A null flag leaves every scene's on-screen state as it is.
            if (_destinationOnScreen.HasValue)
            {
                foreach (var sceneData in SceneDataWithin(item))
                {
                    // The foreach variable is scoped to each iteration, so each lambda captures
                    // its own scene.
                    AddCommand(new SetSceneOnScreenCommand(() => sceneData, _destinationOnScreen.Value));
                }
            }
        }
        AddCommand(new SceneDataRemoveFolderCommand(_resolveSourceFolder, [_movedItemId]));
        // The same item object removed above is passed in, together with the drop index, which may
        // be null.
        AddCommand(new SceneDataAddFolderCommand(_resolveDestinationRoot, _resolveDestinationFolder, [item], _movedDropIndex));
    }

    /// <summary>
    /// A scene yields only itself, a folder yields all scenes returned by GetAllOfType, and any
    /// other item yields nothing.
    /// </summary>
    private static IEnumerable<SceneData> SceneDataWithin(ISceneExplore item)
    {
        if (item is SceneData sceneData)
        {
            yield return sceneData;
            yield break;
        }
        if (item is not SceneFolder folder)
        {
            yield break;
        }
        foreach (var descendant in folder.GetAllOfType<SceneData>())
        {
            yield return descendant;
        }
    }

    /// <summary>
    /// After the shallow clone, each child folder is replaced by its own recursive clone, so
    /// folders at every depth become new objects.
    /// </summary>
    private static SceneFolder CloneTree(SceneFolder folder)
    {
        var clone = folder.CloneShallow();
        foreach (var child in folder.Items.Items.OfType<SceneFolder>())
        {
            clone.Items.Replace(child, CloneTree(child));
        }
        return clone;
    }

    /// <summary>
    /// Searches depth first, for example root R with children A and B, where B holds C: for C it
    /// checks R, then A, then B, and returns C.
    /// </summary>
    private static SceneFolder FindFolder(SceneFolder root, SceneFolderId folderId)
    {
        if (root.Id == folderId)
        {
            return root;
        }
        foreach (var child in root.Items.Items.OfType<SceneFolder>())
        {
            var found = FindFolderOrNull(child, folderId);
            if (found is not null)
            {
                return found;
            }
        }
        throw new InvalidOperationException("The selected scene folder no longer exists.");
    }

    /// <summary>
    /// Returns null instead of throwing, so a miss in one branch lets FindFolder go on to the next
    /// sibling.
    /// </summary>
    private static SceneFolder? FindFolderOrNull(SceneFolder root, SceneFolderId folderId)
    {
        if (root.Id == folderId)
        {
            return root;
        }
        foreach (var child in root.Items.Items.OfType<SceneFolder>())
        {
            var found = FindFolderOrNull(child, folderId);
            if (found is not null)
            {
                return found;
            }
        }
        return null;
    }
}
