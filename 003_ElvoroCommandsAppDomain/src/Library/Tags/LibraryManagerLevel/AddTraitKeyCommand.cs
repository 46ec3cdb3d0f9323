/*
 * Adds a trait key to the library as a group of three children, added in this order: a custody
 * step over the recycle bin, registration in the manager's registry, and a folder step that places
 * the key in the resolved trait-key folder under the manager's TraitRoot. Manager, recycle bin and
 * folder are each reached through delegates, so the shadow command runs against shallow clones of
 * all three while sharing the key itself. The custody step is kept in a field so MovedToRecycleBin
 * can report its outcome, which reads false until PopulateCommands has run.
 */
using Elvoro.AppDomain.FileExplorer.FolderInterfaces.Instances;
using Elvoro.AppDomain.Library;
using Elvoro.AppDomain.Library.Tags;
using Elvoro.AppDomain.Library.Tags.TagItems;
using Elvoro.AppDomain.Project;
using Elvoro.Commands.AppDomain.Recycle;
using Elvoro.Commands.AppDomain.Library.Tags.Registry;
using Elvoro.Commands.AppDomain.FileExplorer;
using Elvoro.Core.CommandCore;
using Elvoro.Core.CommandCore.Invalidation;
using Elvoro.Core.Ids;
using Elvoro.Core.Structures.Trees;
using Elvoro.Core.Support.Exceptions;

namespace Elvoro.Commands.AppDomain.Library.Tags.LibraryManagerLevel;

public class AddTraitKeyCommand : AddToRegistryCommand<TraitKey>
{
    private readonly Func<RecycleBin> _resolveRecycle;
    private readonly Func<TraitKeyFolder> _resolveFolder;
    private readonly Func<TraitKeyId, bool> _hasRestorableReferences;
    private readonly int? _addIndex;
    private readonly Action<RecycleCustodyReceipt> _onDivertedToRecycleBin;
    /// <summary>
    /// Passed as the kind argument of the custody step.
    /// </summary>
    private const string TraitKeyReceiptKind = "trait key";
    private CreationUndoCustodyCommand<TraitKey>? _custody;

    /// <summary>True when the custody step of this command moved the key to the recycle bin.</summary>
    public bool MovedToRecycleBin => _custody?.MovedToRecycleBin ?? false;

    public AddTraitKeyCommand(
        Func<LibraryManager> resolveManager,
        Func<RecycleBin> resolveRecycle,
        Func<TraitKeyFolder> resolveFolder,
        [CreationOwned] TraitKey key,
        Func<TraitKeyId, bool> hasRestorableReferences,
        int? addIndex = null,
        Action<RecycleCustodyReceipt>? onDivertedToRecycleBin = null)
        : base(resolveManager, key)
    {
        _resolveRecycle = resolveRecycle;
        _resolveFolder = resolveFolder;
        // A null predicate is refused at construction rather than when the custody step first
        // calls it.
        _hasRestorableReferences = hasRestorableReferences
            ?? throw new ArgumentNullException(nameof(hasRestorableReferences));
        _addIndex = addIndex;
        _onDivertedToRecycleBin = onDivertedToRecycleBin;
    }

    public AddTraitKeyCommand(
        LibraryManager manager,
        RecycleBin recycle,
        TraitKeyFolder folder,
        TraitKey key,
        Func<TraitKeyId, bool> hasRestorableReferences,
        int? addIndex = null,
        Action<RecycleCustodyReceipt>? onDivertedToRecycleBin = null)
        : this(() => manager, () => recycle, () => folder, key, hasRestorableReferences, addIndex, onDivertedToRecycleBin)
    {
    }

    protected override void ValidateResolution()
    {
        base.ValidateResolution();
        // Recycle bin and folder are resolved here as well, so either one failing to resolve shows
        // up during resolution.
        _resolveRecycle();
        _resolveFolder();
    }

    protected override void PrepareUndo()
    {
        base.PrepareUndo();
    }

    protected override Command CreateShadowCommand()
    {
        var manager = ResolveManager();
        var managerClone = manager.CloneShallow();
        var recycleClone = _resolveRecycle().CloneShallow();
        var folderClone = _resolveFolder().CloneShallow();

        return new AddTraitKeyCommand(
            () => managerClone,
            () => recycleClone,
            () => folderClone,
            Entity,
            _hasRestorableReferences,
            _addIndex,
            _onDivertedToRecycleBin);
    }

    protected override void PopulateCommands()
    {
        // The predicate is wrapped so it is asked about Entity.Id each time the custody step calls
        // it, not once at population.
        _custody = new CreationUndoCustodyCommand<TraitKey>(
            _resolveRecycle,
            Entity,
            () => _hasRestorableReferences(Entity.Id),
            null,
            TraitKeyReceiptKind,
            _onDivertedToRecycleBin);
        AddCommand(_custody);

        AddCommand(new AddTraitKeyToRegistryCommand(() => ResolveManager().Registry, Entity, true));
        // The key goes in as a one-item list, and _addIndex is passed on unchanged.
        AddCommand(new AddFolderCommand<ITraitKeyItem>(
            () => ResolveManager().TraitRoot,
            _resolveFolder,
            [Entity],
            _addIndex));
    }
}
