/*
 * Swaps a scene with one of its potential scenes. The potential takes over the owner's on-screen
 * flag, its workspace placements and its Library folder slot, while the owner's folder moves to
 * the old slot of the potential. The owner's list of potentials also moves to the promoted scene,
 * with the owner standing where the chosen potential stood. The first DoExecute records folder
 * ids, indices, link order and link objects into fields, so redo replays the same positions and
 * DoUndo can restore them; DoUndo needs that first execute to have run. CreateShadowCommand builds
 * the same swap against shallow clones of the Library, workspace and recycle bin.
 */
namespace Elvoro.Commands.AppDomain.Workspace.Scenes.Potentials;
using SceneData = Elvoro.AppDomain.Workspace.Items.Scenes.Data.SceneData;

using Elvoro.AppDomain.Library;
using Elvoro.AppDomain.Library.StoryPosition;
using Elvoro.AppDomain.Workspace;
using Elvoro.AppDomain.Workspace.Items.Scenes.Data;
using Elvoro.AppDomain.Workspace.Items.Scenes.Presentation;
using Elvoro.Commands.AppDomain.Library.StoryPosition;
using Elvoro.Core.CommandCore;
using Elvoro.Core.Ids;
using Elvoro.Core.Structures.Lists;
using Elvoro.Core.Support.Exceptions;

public sealed class SwapPotentialCommand : Command
{
    /// <summary>
    /// The managers are resolved on every use, so the shadow command can run this same code against
    /// clones by passing lambdas that return them.
    /// </summary>
    private readonly Func<LibraryManager> _resolveLibrary;
    private readonly Func<WorkspaceManager> _resolveWorkspace;
    private readonly SceneId _sourceSceneDataId;
    private readonly PotentialSceneId _potentialId;
    private readonly Func<Elvoro.AppDomain.Project.RecycleBin>? _resolveRecycle;

    /// <summary>
    /// Recorded by the first DoExecute and kept unchanged by ??= on later runs; DoUndo reads these
    /// to restore the pre-swap state.
    /// </summary>
    private IReadOnlyList<WorkspaceSceneId> _affectedPlacementIds = null!;
    private IReadOnlyList<PotentialSceneId> _relationshipOrder = null!;
    private SceneFolderId? _sourceFolderId;
    private SceneFolderId? _targetFolderId;
    /// <summary>
    /// A value of -1 means the index has not been recorded yet: DoExecute then reads it from the
    /// live folders, and ValidateResolution skips its bound check.
    /// </summary>
    private int _sourceIndex = -1;
    private int _targetIndex = -1;
    private int _selectedRelationshipIndex = -1;
    private SceneId? _targetSceneDataId;
    private bool? _targetOriginalOnScreen;
    /// <summary>
    /// Filled in ValidateAdmission with the owner's link ids and the ids of the scenes those links
    /// point to.
    /// </summary>
    private IReadOnlySet<Guid> _relationshipLinkIds = new HashSet<Guid>();
    private IReadOnlySet<Guid> _relationshipTargetIds = new HashSet<Guid>();
    /// <summary>
    /// _promotedRelationship is the original link to the target, which undo puts back.
    /// _displacedRelationship is the new link wrapping the owner, created once so that every redo
    /// inserts the same object.
    /// </summary>
    [CreationOwned] private PotentialScene? _promotedRelationship;
    [CreationOwned] private PotentialScene? _displacedRelationship;

    public SwapPotentialCommand(
        Func<LibraryManager> resolveLibrary,
        Func<WorkspaceManager> resolveWorkspace,
        SceneId sourceSceneDataId,
        PotentialSceneId potentialId,
        Func<Elvoro.AppDomain.Project.RecycleBin>? resolveRecycle = null)
    {
        _resolveLibrary = resolveLibrary;
        _resolveWorkspace = resolveWorkspace;
        _sourceSceneDataId = sourceSceneDataId;
        _potentialId = potentialId;
        _resolveRecycle = resolveRecycle;
    }

    public override string DisplayLabel => "Swap potential";

    protected override void ValidateAdmission()
    {
        base.ValidateAdmission();
        // Admission fails only when the resolver finds no owner; the link and target ids are
        // captured at that moment.
        var sourceData = PotentialSceneResolver.Resolve(_resolveLibrary(), _resolveRecycle, _sourceSceneDataId)
            ?? throw new HighLevelValidateException("The relationship owner is not filed in the Library.");
        _relationshipLinkIds = sourceData.Potentials.Items.Select(link => link.Id.Value).ToHashSet();
        _relationshipTargetIds = sourceData.Potentials.Items.Select(link => link.Data.Id.Value).ToHashSet();
    }

    /// <summary>
    /// Returns false rather than throwing. A swap needs two distinct scenes, each filed in a
    /// folder, in different folders. The target must have no potentials of its own, so handing it
    /// the owner's list loses nothing, and it must sit in the potential root.
    /// </summary>
    protected override bool HasWork()
    {
        var library = _resolveLibrary();
        var sourceData = PotentialSceneResolver.Resolve(library, _resolveRecycle, _sourceSceneDataId);
        if (sourceData is null || !sourceData.Potentials.Contains(_potentialId.Value))
        {
            return false;
        }

        var targetData = sourceData.Potentials.GetById(_potentialId.Value).Data;
        var sourceFolder = library.FindContainingSceneFolder(sourceData.Id.Value);
        var targetFolder = library.FindContainingSceneFolder(targetData.Id.Value);
        return sourceData.Id != targetData.Id
            && sourceFolder is not null
            && targetFolder is not null
            && sourceFolder.Id != targetFolder.Id
            && targetData.Potentials.Items.Count == 0
            && PotentialSceneResolver.IsInPotentialRoot(library.PotentialScenePosition, targetData.Id);
    }

    protected override void ValidateResolution()
    {
        base.ValidateResolution();
        var library = _resolveLibrary();
        var sourceData = PotentialSceneResolver.Resolve(library, _resolveRecycle, _sourceSceneDataId)
            ?? throw new HighLevelValidateException("The relationship owner is no longer filed in the Library.");
        if (!sourceData.Potentials.Contains(_potentialId.Value))
        {
            throw new HighLevelValidateException("The relationship is no longer on its owner.");
        }

        var targetData = sourceData.Potentials.GetById(_potentialId.Value).Data;
        var sourceFolder = library.FindContainingSceneFolder(sourceData.Id.Value);
        var targetFolder = library.FindContainingSceneFolder(targetData.Id.Value);
        if (sourceFolder is null || targetFolder is null)
        {
            throw new HighLevelValidateException("One of the scenes being swapped is no longer filed in a canonical Library folder.");
        }

        // These checks apply only once an execute has recorded an index. The swap removes one item
        // before inserting at that index, so the index must be at most Count - 1; a folder of 3
        // accepts 0 to 2.
        if (_sourceIndex >= 0 && _sourceIndex > sourceFolder.Items.Count - 1)
        {
            throw new HighLevelValidateException("The swap's original position no longer fits its folder.");
        }

        if (_targetIndex >= 0 && _targetIndex > targetFolder.Items.Count - 1)
        {
            throw new HighLevelValidateException("The swap's original position no longer fits its folder.");
        }
    }

    protected override Command CreateShadowCommand()
    {
        var library = _resolveLibrary();
        var sourceData = PotentialSceneResolver.Resolve(library, _resolveRecycle, _sourceSceneDataId)
            ?? throw new InvalidOperationException("The potential owner is not filed in the Library.");
        // Read before cloning so that both the owner and the target can be isolated within the
        // cloned Library.
        var targetSceneDataId = sourceData.Potentials.GetById(_potentialId.Value).Data.Id;
        var libraryClone = library.CloneShallow();
        SceneRootShadowIsolation.IsolateForShadow(libraryClone, [_sourceSceneDataId, targetSceneDataId]);

        // Only focuses that show the owner are isolated in the workspace clone, because those are
        // the placements ReplacePlacements rewrites.
        var visibleFocusIds = _resolveWorkspace()
            .GetAllFocusesIncludingBackground()
            .Where(focus => focus.Scenes.Items.Any(scene => scene.Scene.Data.Id == _sourceSceneDataId))
            .Select(focus => focus.Id)
            .ToList();
        var workspaceClone = _resolveWorkspace().CloneShallowWithFocusesIsolated(visibleFocusIds);
        var recycleClone = _resolveRecycle is null
            ? null
            : PotentialSceneResolver.CloneRecycleForShadow(_resolveRecycle(), _sourceSceneDataId);
        // A new command is returned, so its recorded fields start empty and it derives everything
        // from the clones.
        return new SwapPotentialCommand(() => libraryClone, () => workspaceClone, _sourceSceneDataId, _potentialId, recycleClone is null ? null : () => recycleClone);
    }

    protected override void DoExecute()
    {
        var library = _resolveLibrary();
        var workspace = _resolveWorkspace();
        var sourceData = PotentialSceneResolver.Resolve(library, _resolveRecycle, _sourceSceneDataId)
            ?? throw new HighLevelValidateException("The relationship owner is no longer filed in the Library.");
        var relationship = sourceData.Potentials.GetById(_potentialId.Value);
        var targetData = relationship.Data;
        var sourceFolder = library.FindContainingSceneFolder(sourceData.Id.Value)
            ?? throw new HighLevelValidateException("The swap's owner is no longer filed in a canonical Library folder.");
        var targetFolder = library.FindContainingSceneFolder(targetData.Id.Value)
            ?? throw new HighLevelValidateException("The swap's target is no longer filed in a canonical Library folder.");
        var targetSceneDataId = targetData.Id;
        var targetOriginalOnScreen = targetData.OnScreen;
        var sourceFolderId = sourceFolder.Id;
        var targetFolderId = targetFolder.Id;
        // On redo the recorded values win; on the first run they come from the live state. For
        // example, an owner at slot 2 of its folder gives sourceIndex 2, which is then reused.
        var sourceIndex = _sourceIndex >= 0
            ? _sourceIndex
            : UniqueListSearch.IndexOfById(sourceFolder.Items.Items, sourceData.Id.Value);
        var targetIndex = _targetIndex >= 0
            ? _targetIndex
            : UniqueListSearch.IndexOfById(targetFolder.Items.Items, targetData.Id.Value);
        var selectedRelationshipIndex = _selectedRelationshipIndex >= 0
            ? _selectedRelationshipIndex
            : sourceData.Potentials.IndexOfId(_potentialId.Value);
        var relationshipOrder = _relationshipOrder
            ?? sourceData.Potentials.Items.Select(link => link.Id).ToList();
        // The new link wrapping the owner, which will stand in the target's list at the selected
        // link's position.
        var displacedRelationship = _displacedRelationship ?? new PotentialScene(sourceData);
        var affectedPlacementIds = _affectedPlacementIds
            ?? workspace.GetAllScenes()
                .Where(scene => scene.Scene.Data.Id == _sourceSceneDataId)
                .Select(scene => scene.Id)
                .ToList();
        // Repeats ValidateResolution's bound check on the final indices, including ones computed
        // just now.
        if (sourceIndex > sourceFolder.Items.Count - 1 || targetIndex > targetFolder.Items.Count - 1)
        {
            throw new HighLevelValidateException("The swap's original position no longer fits its destination folder.");
        }

        // Snapshots are taken before any change, because TransferRelationshipHead removes from the
        // very collection these items come from.
        var oldSourceLinks = sourceData.Potentials.Items.ToList();
        var oldTargetLinks = targetData.Potentials.Items.ToList();
        // For links [A, B, C] with B, pointing at the target, selected at index 1, the target
        // receives [A, displaced, C].
        var promotedSourceLinks = oldSourceLinks
            .Select((link, index) => index == selectedRelationshipIndex ? displacedRelationship : link)
            .ToList();

        // The ??= assignments keep the first-run values. The index fields are reassigned, but once
        // set they equal the recorded ones.
        _targetSceneDataId ??= targetSceneDataId;
        _targetOriginalOnScreen ??= targetOriginalOnScreen;
        _sourceFolderId ??= sourceFolderId;
        _targetFolderId ??= targetFolderId;
        _sourceIndex = sourceIndex;
        _targetIndex = targetIndex;
        _selectedRelationshipIndex = selectedRelationshipIndex;
        _relationshipOrder ??= relationshipOrder;
        _promotedRelationship ??= relationship;
        _displacedRelationship ??= displacedRelationship;
        _affectedPlacementIds ??= affectedPlacementIds;

        // The target inherits the owner's on-screen flag before it takes over the owner's
        // placements and folder slot.
        targetData.OnScreen = sourceData.OnScreen;
        ReplacePlacements(workspace, _affectedPlacementIds, targetData);
        ExchangeLibraryPositions(sourceFolder, sourceData, sourceIndex, targetFolder, targetData, targetIndex);
        TransferRelationshipHead(sourceData, targetData, oldSourceLinks, promotedSourceLinks);
    }

    protected override void DoUndo()
    {
        var library = _resolveLibrary();
        var workspace = _resolveWorkspace();
        var source = PotentialSceneResolver.Resolve(library, _resolveRecycle, _sourceSceneDataId)
            ?? throw new HighLevelValidateException("The swap's owner no longer resolves.");
        // The ! is valid only because a prior DoExecute set these fields.
        var target = PotentialSceneResolver.Resolve(library, _resolveRecycle, _targetSceneDataId!.Value)
            ?? throw new HighLevelValidateException("The swap's promoted target no longer resolves.");
        var sourceFolder = library.FindSceneFolder(_sourceFolderId!.Value)
            ?? throw new HighLevelValidateException("The swap's original folder no longer exists.");
        var targetFolder = library.FindSceneFolder(_targetFolderId!.Value)
            ?? throw new HighLevelValidateException("The swap's target folder no longer exists.");

        // Reference checks confirm that each folder still holds the item the swap put there: the
        // source folder holds the target, and the target folder holds the owner.
        var sourceItemLeftWithSwap = sourceFolder.Items.Items.Any(item => ReferenceEquals(item, target));
        var targetItemLeftWithSwap = targetFolder.Items.Items.Any(item => ReferenceEquals(item, source));
        // An index may equal Count when nothing will be removed first, because the insert then
        // appends. Example: for a folder of 4 still holding the swapped item, the maximum is 3;
        // otherwise it is 4.
        var maximumSourceIndex = sourceFolder.Items.Count - (sourceItemLeftWithSwap ? 1 : 0);
        var maximumTargetIndex = targetFolder.Items.Count - (targetItemLeftWithSwap ? 1 : 0);
        if (_sourceIndex > maximumSourceIndex || _targetIndex > maximumTargetIndex)
        {
            throw new HighLevelValidateException("The swap's original position no longer fits its destination folder.");
        }

        var promotedTargetLinks = target.Potentials.Items.ToList();
        // Rebuilds the owner's original link order. The selected id maps back to the original link
        // object, and every other id must still be among the target's links. The displaced link
        // has a new id that is absent from the order, so it is dropped.
        var restoredSourceLinks = new List<PotentialScene>(_relationshipOrder.Count);
        foreach (var relationshipId in _relationshipOrder)
        {
            if (relationshipId == _potentialId)
            {
                restoredSourceLinks.Add(_promotedRelationship!);
                continue;
            }

            var preserved = promotedTargetLinks.FirstOrDefault(candidate => candidate.Id == relationshipId)
                ?? throw new HighLevelValidateException("One of the swap's relationships no longer exists to undo.");
            restoredSourceLinks.Add(preserved);
        }

        // Placements that showed the owner before the swap point at it again.
        ReplacePlacements(workspace, _affectedPlacementIds, source);
        if (sourceItemLeftWithSwap)
        {
            sourceFolder.Items.Remove(target);
        }

        if (targetItemLeftWithSwap)
        {
            targetFolder.Items.Remove(source);
        }

        // Each scene is reinserted only if it was found and removed where the swap left it. The
        // owner returns to its folder only after being taken from the target's folder, and the
        // target likewise.
        if (targetItemLeftWithSwap)
        {
            sourceFolder.Items.Insert(_sourceIndex, source);
        }

        if (sourceItemLeftWithSwap)
        {
            targetFolder.Items.Insert(_targetIndex, target);
        }

        // The target's links are cleared before the owner regains them, and the target's on-screen
        // flag is restored last.
        RestoreRelationshipHead(source, target, promotedTargetLinks, restoredSourceLinks);
        target.OnScreen = _targetOriginalOnScreen!.Value;
    }

    private static void ReplacePlacements(WorkspaceManager workspace, IReadOnlyList<WorkspaceSceneId> placementIds, SceneData data)
    {
        var placementIdSet = placementIds.ToHashSet();
        foreach (var focus in workspace.GetAllFocusesIncludingBackground())
        {
            // The matches are copied to a list first, because Replace changes focus.Scenes during
            // the loop.
            foreach (var scene in focus.Scenes.Items.Where(scene => placementIdSet.Contains(scene.Id)).ToList())
            {
                // Each placement keeps its id but gets a copy of its scene that points at the
                // given data, recorded on that focus's timestamp track.
                focus.Scenes.Replace(scene, scene.WithScene(scene.Scene.WithData(data)), workspace.TimestampTrackForFocus(focus));
            }
        }
    }

    private static void ExchangeLibraryPositions(
        SceneFolder firstFolder,
        SceneData firstItem,
        int firstIndex,
        SceneFolder secondFolder,
        SceneData secondItem,
        int secondIndex)
    {
        // Both items are removed before either insert, so each index refers to a slot in its
        // folder with one item missing. For example, an owner at index 2 and a target at index 0
        // leave the target at index 2 of the first folder and the owner at index 0 of the second.
        firstFolder.Items.Remove(firstItem);
        secondFolder.Items.Remove(secondItem);
        firstFolder.Items.Insert(firstIndex, secondItem);
        secondFolder.Items.Insert(secondIndex, firstItem);
    }

    private static void TransferRelationshipHead(
        SceneData source,
        SceneData target,
        IReadOnlyList<PotentialScene> sourceLinks,
        IReadOnlyList<PotentialScene> promotedTargetLinks)
    {
        // Every old link leaves the owner before the promoted list is added to the target. The
        // target starts with no links, because HasWork requires that.
        foreach (var relationship in sourceLinks)
        {
            source.Potentials.Remove(relationship);
        }

        foreach (var relationship in promotedTargetLinks)
        {
            target.Potentials.Add(relationship);
        }
    }

    private static void RestoreRelationshipHead(
        SceneData source,
        SceneData target,
        IReadOnlyList<PotentialScene> targetLinks,
        IReadOnlyList<PotentialScene> restoredSourceLinks)
    {
        // The mirror of TransferRelationshipHead: it empties the target's list, then refills the
        // owner's list in its recorded order.
        foreach (var relationship in targetLinks)
        {
            target.Potentials.Remove(relationship);
        }

        foreach (var relationship in restoredSourceLinks)
        {
            source.Potentials.Add(relationship);
        }
    }
}
