/*
 * Restores recycled scenes from a recycle bin into library scene folders, as a group of
 * sub-commands. The library and bin are reached through resolver delegates, so a shadow copy can
 * run the same steps against shallow clones whose affected folders are isolated. Validation
 * requires each scene to still be in the bin, at most one placement receipt per scene, and a
 * destination within the same scene root as the original folder. Population adds the scenes to
 * folders first, then removes both the scenes and their receipts from the bin in one identity
 * removal.
 */
using Elvoro.AppDomain.FileExplorer.FolderInterfaces.Instances;
using Elvoro.AppDomain.Library;
using Elvoro.AppDomain.Library.StoryPosition;
using Elvoro.AppDomain.Project;
using Elvoro.AppDomain.Workspace.Items.Scenes.Data;
using Elvoro.Commands.AppDomain.Library.StoryPosition;
using Elvoro.Core.CommandCore;
using Elvoro.Core.CommandCore.Contiguous.Identity;
using Elvoro.Core.Ids;
using Elvoro.Core.Support.Exceptions;

namespace Elvoro.Commands.AppDomain.Recycle.Library;

/// <summary>
/// Removes scene identities from the RecycleBin and restores their scene graph entries.
/// </summary>
public sealed class UnRecycleSceneCommand : GroupCommand
{
    /// <summary>
    /// Resolvers are called at each step instead of holding instances, which lets the shadow
    /// command rebind every step to clones.
    /// </summary>
    private readonly Func<LibraryManager> libraryProvider;
    private readonly Func<RecycleBin> recycleProvider;
    private readonly SceneFolderId? targetFolderId;
    private readonly int? targetDropIndex;
    /// <summary>
    /// Receipts are matched by comparing each id's Value with a receipt's ItemId.
    /// </summary>
    private readonly IReadOnlyList<SceneId> restoredSceneIds;

    public UnRecycleSceneCommand(Func<LibraryManager> resolveLibrary, Func<RecycleBin> resolveRecycle, SceneFolderId? destinationFolderId, int? dropIndex, IReadOnlyList<SceneId> sceneIds) { libraryProvider = resolveLibrary; recycleProvider = resolveRecycle; targetFolderId = destinationFolderId; targetDropIndex = dropIndex; restoredSceneIds = sceneIds; }
    /// <summary>
    /// A folder is required here, so this form always restores to an explicit destination.
    /// </summary>
    public UnRecycleSceneCommand(LibraryManager library, RecycleBin recycle, SceneFolder folder, int? dropIndex, IReadOnlyList<SceneData> scenes) : this(() => library, () => recycle, folder.Id, dropIndex, scenes.Select(scene => scene.Id).ToList()) { }
    /// <summary>
    /// With no destination folder, the scene returns to the parent folder recorded in its receipt.
    /// </summary>
    public UnRecycleSceneCommand(LibraryManager library, RecycleBin recycle, SceneData scene, SceneFolder? destinationFolder = null, int? dropIndex = null) : this(() => library, () => recycle, destinationFolder?.Id, dropIndex, [scene.Id]) { }

    protected override Command CreateShadowCommand()
    {
        var libraryClone = libraryProvider().CloneShallow();
        var recycleClone = recycleProvider().CloneShallow();
        var folderIds = new HashSet<SceneFolderId>();
        // An explicit destination is the only folder touched; otherwise every matching receipt's
        // original parent is collected, and the set drops duplicates when several scenes share a
        // folder.
        if (targetFolderId is SceneFolderId destinationId) folderIds.Add(destinationId);
        else foreach (var receipt in recycleClone.Items.Items.OfType<RecycledPlacementReceipt>().Where(receipt => receipt.Kind == RecycledItemKind.SceneData && restoredSceneIds.Any(sceneId => sceneId.Value == receipt.ItemId))) folderIds.Add(new SceneFolderId(receipt.OriginalParentId));
        // Only the collected folders are isolated in the clone, so the shadow run can change them
        // without altering the live library's folders.
        foreach (var folderId in folderIds) RecycleShadowFolderIsolation.IsolateSceneFolder(libraryClone, folderId);
        // The shadow command keeps the same ids, destination and drop index but resolves to the
        // clones.
        return new UnRecycleSceneCommand(() => libraryClone, () => recycleClone, targetFolderId, targetDropIndex, restoredSceneIds);
    }

    protected override void ValidateResolution()
    {
        base.ValidateResolution();
        var library = libraryProvider(); var recycle = recycleProvider();
        foreach (var sceneId in restoredSceneIds)
        {
            // A scene already taken out of the bin fails here, before any receipt lookup.
            if (!recycle.Items.Items.OfType<SceneData>().Any(scene => scene.Id == sceneId)) throw new HighLevelValidateException("The recycled scene no longer exists.");
            // Zero receipts yield null, but more than one receipt throws immediately.
            var receiptFolderId = TryReceiptFolderId(recycle, sceneId);
            // An explicit destination wins even when a receipt exists; with neither, resolution
            // fails.
            var destinationId = targetFolderId ?? receiptFolderId ?? throw new HighLevelValidateException("No recycle receipt was found for the scene.");
            if (library.FindSceneFolder(destinationId) is null) throw new HighLevelValidateException("The destination folder no longer exists; drag the recycled scene onto a destination instead.");
        }
    }

    protected override void ValidateAdmission()
    {
        base.ValidateAdmission();
        var library = libraryProvider(); var recycle = recycleProvider();
        foreach (var sceneId in restoredSceneIds)
        {
            var receiptFolderId = TryReceiptFolderId(recycle, sceneId);
            var destinationId = targetFolderId ?? receiptFolderId ?? throw new HighLevelValidateException("No recycle receipt was found for the scene.");
            // The check runs only when a receipt exists. For example, a scene first filed under
            // the off-screen root and dropped on a folder under the story root is rejected,
            // because the two roots' Ids differ.
            if (receiptFolderId is SceneFolderId original && ResolveDestinationRoot(library, original).Id != ResolveDestinationRoot(library, destinationId).Id) throw new HighLevelValidateException("A recycled scene can only be restored within its original scene section.");
        }
    }

    protected override void PrepareUndo()
    {
        base.PrepareUndo();
        var library = libraryProvider();
        // After the restore, every restored scene must be findable in the library for undo to be
        // prepared.
        foreach (var sceneId in restoredSceneIds) if (library.FindSceneData(sceneId) is null) throw new HighLevelValidateException("The restored scene no longer exists in the Library.");
    }

    protected override void PopulateCommands()
    {
        var recycle = recycleProvider();
        // Only scenes still present in the bin are collected, in the bin's order rather than the
        // order of the requested ids.
        var sceneData = recycle.Items.Items.OfType<SceneData>().Where(scene => restoredSceneIds.Contains(scene.Id)).ToList();
        // With an explicit destination, one add command places all scenes together at the drop
        // index.
        if (targetFolderId is SceneFolderId explicitDestinationId)
            AddCommand(new SceneDataAddFolderCommand(() => ResolveDestinationRoot(libraryProvider(), explicitDestinationId), () => ResolveDestination(libraryProvider(), explicitDestinationId), sceneData.Cast<ISceneExplore>().ToList(), targetDropIndex));
        else
            foreach (var (scene, receipt) in sceneData.Select(scene => (scene, receipt: ReceiptFor(recycle, scene.Id))).OrderBy(pair => pair.receipt.OriginalIndex).ToList())
            {
                // Each scene goes back to its own receipt's folder, so scenes from different
                // folders are handled one at a time, in ascending original index.
                var folderId = new SceneFolderId(receipt.OriginalParentId);
                // The index is clamped to the folder's current size. For example, original index 7
                // in a folder now holding 3 items gives 3, which appends. The size is read while
                // commands are being populated, before earlier add commands run.
                var preferredIndex = Math.Min(receipt.OriginalIndex, ResolveDestination(libraryProvider(), folderId).Items.Count);
                AddCommand(new SceneDataAddFolderCommand(() => ResolveDestinationRoot(libraryProvider(), folderId), () => ResolveDestination(libraryProvider(), folderId), [scene], preferredIndex));
            }
        var removedIds = restoredSceneIds.Select(id => id.Value).ToList();
        var placementIds = recycle.Items.Items.OfType<RecycledPlacementReceipt>().Where(receipt => receipt.Kind == RecycledItemKind.SceneData && removedIds.Contains(receipt.ItemId)).Select(receipt => receipt.Id);
        // Scene ids and their receipt ids are removed together, so no receipt is left behind for a
        // restored scene.
        AddCommand(new IdentityRemoveCommand<Elvoro.AppDomain.GlobalSupport.Interfaces.IRecyclable>(() => recycleProvider().Items, removedIds.Concat(placementIds).ToList()));
    }

    private static IReadOnlyList<RecycledPlacementReceipt> ReceiptsFor(RecycleBin recycle, SceneId sceneId) =>
        recycle.Items.Items.OfType<RecycledPlacementReceipt>().Where(receipt => receipt.Kind == RecycledItemKind.SceneData && receipt.ItemId == sceneId.Value).ToList();
    /// <summary>
    /// Exactly one receipt is returned. Zero and several receipts throw different messages, and the
    /// receipt list may be built twice.
    /// </summary>
    private static RecycledPlacementReceipt ReceiptFor(RecycleBin recycle, SceneId sceneId) => ReceiptsFor(recycle, sceneId) is { Count: 1 } receipts ? receipts[0] : ReceiptsFor(recycle, sceneId) is { Count: 0 } ? throw new HighLevelValidateException("No recycle receipt was found for the scene.") : throw new HighLevelValidateException("Multiple recycle receipts were found for the scene.");
    private static SceneFolderId ReceiptFolderId(RecycleBin recycle, SceneId sceneId) => new(ReceiptFor(recycle, sceneId).OriginalParentId);
    /// <summary>
    /// Like ReceiptFor, but a missing receipt gives null instead of throwing.
    /// </summary>
    private static SceneFolderId? TryReceiptFolderId(RecycleBin recycle, SceneId sceneId) => ReceiptsFor(recycle, sceneId) is { Count: 1 } receipts ? new SceneFolderId(receipts[0].OriginalParentId) : ReceiptsFor(recycle, sceneId) is { Count: 0 } ? null : throw new HighLevelValidateException("Multiple recycle receipts were found for the scene.");
    private static SceneFolder ResolveDestination(LibraryManager library, SceneFolderId destinationId) =>
        library.FindSceneFolder(destinationId) ?? throw new HighLevelValidateException("The destination scene folder no longer exists.");

    /// <summary>
    /// Roots are checked in story, off-screen, potential order, and the first root containing the
    /// folder wins.
    /// </summary>
    private static SceneFolder ResolveDestinationRoot(LibraryManager library, SceneFolderId destinationId)
    {
        if (ContainsFolder(library.StoryScenePosition, destinationId)) return library.StoryScenePosition;
        if (ContainsFolder(library.OffScreenScenePosition, destinationId)) return library.OffScreenScenePosition;
        if (ContainsFolder(library.PotentialScenePosition, destinationId)) return library.PotentialScenePosition;
        throw new HighLevelValidateException("The scene restore destination is outside the canonical scene roots.");
    }

    /// <summary>
    /// The search is recursive and depth-first through nested SceneFolder children, and a root
    /// matches its own id.
    /// </summary>
    private static bool ContainsFolder(SceneFolder root, SceneFolderId folderId) =>
        root.Id == folderId || root.Items.Items.OfType<SceneFolder>().Any(child => ContainsFolder(child, folderId));
}
