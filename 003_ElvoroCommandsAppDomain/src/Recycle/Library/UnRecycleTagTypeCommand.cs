/*
 * Restores tag types from the recycle bin together with the folder and tag subtree under each
 * type's root folder. ValidateAdmission checks every requested id against the bin and the library,
 * and records one RestoreGroup per type in _groups. PopulateCommands turns each group into child
 * commands that re-register the type, extend trait whitelists, re-register tags, reinsert the root
 * folder and remove the restored entries from the bin. The library and bin are reached through
 * resolver delegates, so a shadow command can replay the same ids against shallow clones.
 * ValidateAdmission must run before PopulateCommands, because PopulateCommands builds its children
 * only from the groups that ValidateAdmission fills.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Elvoro.AppDomain.FileExplorer.FolderInterfaces.Instances;
using Elvoro.AppDomain.GlobalSupport.Interfaces;
using Elvoro.AppDomain.Library;
using Elvoro.AppDomain.Library.Tags;
using Elvoro.AppDomain.Library.Tags.TagManager;
using Elvoro.AppDomain.Project;
using Elvoro.Commands.AppDomain.Library.Tags.Registry;
using Elvoro.Core.CommandCore;
using Elvoro.Core.CommandCore.Contiguous.Identity;
using Elvoro.Core.Ids;
using Elvoro.Core.Structures.Tracks;
using Elvoro.Core.Support.Exceptions;

namespace Elvoro.Commands.AppDomain.Recycle.Library;

/// <summary>
/// Restores recycled tag-type subtrees.
/// </summary>
public class UnRecycleTagTypeCommand : GroupCommand
{
    private readonly Func<LibraryManager> _resolveLibrary;
    private readonly Func<RecycleBin> _resolveRecycle;
    private readonly IReadOnlyList<TagTypeId> _typeIds;
    /// <summary>
    /// Filled by ValidateAdmission with one entry per id, in _typeIds order, and read by
    /// PopulateCommands. Every new instance, including a shadow, starts with an empty list.
    /// </summary>
    private readonly List<RestoreGroup> _groups = new();

    public UnRecycleTagTypeCommand(
        Func<LibraryManager> resolveLibrary,
        Func<RecycleBin> resolveRecycle,
        IReadOnlyList<TagTypeId> typeIds)
    {
        _resolveLibrary = resolveLibrary;
        _resolveRecycle = resolveRecycle;
        _typeIds = typeIds;
    }

    /// <summary>
    /// Captures the given instances in fixed delegates and keeps only the type ids. The type
    /// objects are looked up again by id in the bin during validation.
    /// </summary>
    public UnRecycleTagTypeCommand(
        LibraryManager library,
        RecycleBin recycle,
        IReadOnlyList<TagType> types)
        : this(() => library, () => recycle, types.Select(static type => type.Id).ToList())
    {
    }

    /// <summary>
    /// Each clone is taken once, so every resolver call in the shadow returns the same clone. The
    /// shadow shares the id list but builds its own groups.
    /// </summary>
    protected override Command? CreateShadowCommand()
    {
        var libraryClone = _resolveLibrary().CloneShallow();
        var recycleClone = _resolveRecycle().CloneShallow();
        return new UnRecycleTagTypeCommand(() => libraryClone, () => recycleClone, _typeIds);
    }

    /// <summary>
    /// An early check that each id still names a TagType in the bin. Admission repeats this check
    /// more strictly and also rejects duplicate entries.
    /// </summary>
    protected override void ValidateResolution()
    {
        base.ValidateResolution();
        var recycleItems = _resolveRecycle().Items.Items;
        foreach (var typeId in _typeIds)
        {
            var recycledType = recycleItems
                .OfType<TagType>()
                .FirstOrDefault(type => type.Id == typeId);
            if (recycledType == null)
                throw new HighLevelValidateException("The recycled tag type no longer exists.");
        }
    }

    /// <summary>
    /// Undo needs every restored type to still be in the registry, because undoing the membership
    /// child removes it from there.
    /// </summary>
    protected override void PrepareUndo()
    {
        base.PrepareUndo();
        var registry = _resolveLibrary().Registry;
        foreach (var typeId in _typeIds)
        {
            if (!registry.Types.Exists(typeId.Value))
                throw new HighLevelValidateException("A restored tag type is no longer registered.");
        }
    }

    protected override void ValidateAdmission()
    {
        base.ValidateAdmission();

        var library = _resolveLibrary();
        var recycleItems = _resolveRecycle().Items.Items;
        foreach (var typeId in _typeIds)
        {
            // A type that is already registered cannot be restored a second time.
            if (library.Registry.Types.Exists(typeId.Value))
                throw new HighLevelValidateException("Cannot restore a tag type that is already registered.");

            var recycledType = recycleItems
                .OfType<TagType>()
                .Where(candidate => candidate.Id == typeId)
                .ToList();
            // Exactly one recycled TagType must carry the id. If two entries share it, the restore
            // is rejected rather than picking one of them.
            var type = recycledType.Count switch
            {
                1 => recycledType[0],
                0 => throw new HighLevelValidateException("The recycled tag type no longer exists."),
                _ => throw new HighLevelValidateException("Multiple recycled tag types share the same id.")
            };

            // The type's receipt supplies the OriginalIndex used later to place the type back in
            // the registry.
            var typeReceipt = SingleReceipt(
                recycleItems,
                RecycledItemKind.TagType,
                type.Id.Value,
                type.Name);

            // The root receipt is a TagFolder receipt that passes the parent-id filter and whose
            // ItemId names a recycled folder of this type id.
            var rootReceipts = recycleItems
                .OfType<RecycledPlacementReceipt>()
                .Where(receipt => receipt.Kind == RecycledItemKind.TagFolder
                                  && receipt.OriginalParentId == Guid.Empty
                                  && recycleItems.OfType<TagFolder>().Any(folder =>
                                      folder.Id.Value == receipt.ItemId
                                      && folder.Type.Id == type.Id))
                .ToList();
            var rootReceipt = rootReceipts.Count switch
            {
                1 => rootReceipts[0],
                0 => throw new HighLevelValidateException(
                    $"No root-folder recycle receipt exists for tag type '{type.Name}'."),
                _ => throw new HighLevelValidateException(
                    $"Multiple root-folder recycle receipts exist for tag type '{type.Name}'.")
            };

            // Recycling preserves the same managed objects. Locate the root
            // by the managed receipt target; type identity is validated below.
            var rootMatches = recycleItems
                .OfType<TagFolder>()
                .Where(folder => folder.Id.Value == rootReceipt.ItemId)
                .ToList();
            // Exactly one recycled folder must have the receipt's item id.
            var root = rootMatches.Count switch
            {
                1 => rootMatches[0],
                0 => throw new HighLevelValidateException(
                    $"Recycled root folder for tag type '{type.Name}' was not found."),
                _ => throw new HighLevelValidateException(
                    $"Multiple recycled root folders match tag type '{type.Name}'.")
            };
            // Matching ids is not enough here. The registry gets `type` itself, so the root folder
            // must reference that same object.
            if (!ReferenceEquals(root.Type, type))
            {
                throw new HighLevelValidateException(
                    $"Recycled root folder for tag type '{type.Name}' does not reference the same type instance.");
            }

            // The root comes first, followed by its nested folders. Tags under the root are
            // collected into a separate list.
            var folders = new List<TagFolder> { root };
            folders.AddRange(root.GetAllOfType<TagFolder>());
            var tags = root.GetAllOfType<BaseTag>();

            // Every folder and tag in the subtree must itself be an item in the bin, so that a
            // partial subtree is never restored.
            if (folders.Any(folder => !recycleItems.Contains(folder))
                || tags.Any(tag => !recycleItems.Contains(tag)))
            {
                throw new HighLevelValidateException(
                    $"Tag-type subtree '{type.Name}' is incomplete in the recycle bin.");
            }

            // Any folder of this type id already present in the library's Tags collection blocks
            // the restore.
            if (library.Tags.Items.Any(folder => folder.Type.Id == type.Id))
            {
                throw new HighLevelValidateException(
                    $"A live root folder already exists for tag type '{type.Name}'.");
            }

            _groups.Add(new RestoreGroup(type, root, folders, tags, typeReceipt, rootReceipt));
        }
    }

    protected override void PopulateCommands()
    {
        foreach (var group in _groups)
        {
            // The original position is clamped to the current count. For example, an original
            // index of 5 with only 3 registered types inserts the type at 3, the end.
            AddCommand(new RestoreTagTypeMembershipCommand(
                () => _resolveLibrary().Registry,
                group.Type,
                Math.Min(group.TypeReceipt.OriginalIndex, _resolveLibrary().Registry.Types.Items.Count)));

            // Gathers the distinct trait key ids from the type's default folder and from every
            // restored tag's trait folder.
            foreach (var keyId in group.Type.DefaultFolder.GetAllTraitKeys()
                         .Concat(group.Tags.SelectMany(tag => tag.TraitFolder.GetAllTraitKeys()))
                         .Select(key => key.Id)
                         .Distinct()
                         .ToList())
            {
                var registry = _resolveLibrary().Registry;
                var key = registry.TraitKeys.Get(keyId.Value);
                // Only a key that has a whitelist entry lacking the type gets an add command, and
                // keys with no entry are left alone. This is decided against the registry as it
                // stands when the commands are populated.
                if (registry.AllowedTypes.ContainsKey(key)
                    && !registry.AllowedTypes[key].Contains(group.Type))
                {
                    AddCommand(new AddTypeToTraitWhitelistCommand(
                        () => _resolveLibrary().Registry,
                        keyId,
                        group.Type.Id));
                }
            }

            // Issues one registry command for each tag in the subtree.
            foreach (var tag in group.Tags)
            {
                AddCommand(AddTagToRegistryCommand.ForRestoredTag(
                    () => _resolveLibrary().Registry,
                    tag));
            }

            // Only the root is inserted. Its descendants are reached through it rather than added
            // one by one. The position is clamped the same way as the type's index.
            AddCommand(new IdentityAddCommand<TagFolder>(
                () => _resolveLibrary().Tags,
                new[] { group.Root },
                Math.Min(
                    group.RootReceipt.OriginalIndex,
                    _resolveLibrary().Tags.Count)));

            // The bin entries are removed by id: the type, both receipts, and every folder and
            // tag. Distinct collapses any id that appears more than once, such as the root, which
            // is also the first entry of Folders.
            var receiptIds = new List<Guid>
            {
                group.Type.Id.Value,
                group.TypeReceipt.Id,
                group.RootReceipt.Id
            };
            receiptIds.AddRange(group.Folders.Select(folder => folder.Id.Value));
            receiptIds.AddRange(group.Tags.Select(tag => tag.Id.Value));

            AddCommand(new IdentityRemoveCommand<IRecyclable>(
                () => _resolveRecycle().Items,
                receiptIds.Distinct().ToList()));
        }
    }

    /// <summary>
    /// Returns the single receipt of the given kind for the item. It throws when there is none or
    /// more than one, naming the item in the message.
    /// </summary>
    private static RecycledPlacementReceipt SingleReceipt(
        IReadOnlyList<IRecyclable> recycleItems,
        RecycledItemKind kind,
        Guid itemId,
        string itemName)
    {
        var matches = recycleItems
            .OfType<RecycledPlacementReceipt>()
            .Where(receipt => receipt.Kind == kind && receipt.ItemId == itemId)
            .ToList();
        return matches.Count switch
        {
            1 => matches[0],
            0 => throw new HighLevelValidateException(
                $"No {kind} recycle receipt exists for '{itemName}'."),
            _ => throw new HighLevelValidateException(
                $"Multiple {kind} recycle receipts exist for '{itemName}'.")
        };
    }

    /// <summary>
    /// A snapshot of one type's restore, taken at admission and consumed by PopulateCommands.
    /// </summary>
    private sealed record RestoreGroup(
        TagType Type,
        TagFolder Root,
        IReadOnlyList<TagFolder> Folders,
        IReadOnlyList<BaseTag> Tags,
        RecycledPlacementReceipt TypeReceipt,
        RecycledPlacementReceipt RootReceipt);

    /// <summary>
    /// Inserts one specific TagType instance at a fixed index, and removes that same instance on
    /// undo.
    /// </summary>
    private sealed class RestoreTagTypeMembershipCommand : Command
    {
        private readonly Func<TagRegistry> _resolveRegistry;
        private readonly TagType _type;
        private readonly int _index;

        public RestoreTagTypeMembershipCommand(
            Func<TagRegistry> resolveRegistry,
            [CreationOwned] TagType type,
            int index)
        {
            _resolveRegistry = resolveRegistry;
            _type = type;
            _index = index;
        }

        /// <summary>
        /// Always reports work, so this command is never skipped as a no-op.
        /// </summary>
        protected override bool HasWork() => true;

        protected override Command CreateShadowCommand()
        {
            var registryClone = _resolveRegistry().CloneShallow();
            return new RestoreTagTypeMembershipCommand(() => registryClone, _type, _index);
        }

        protected override void ValidateResolution()
        {
            base.ValidateResolution();
            // Checks by instance, which lets DoExecute permit a name that another registered type
            // already uses.
            if (_resolveRegistry().Types.Exists(_type))
                throw new HighLevelValidateException($"Tag type '{_type.Name}' is already registered.");
        }

        /// <summary>
        /// Duplicate names are allowed because ValidateResolution has already rejected a type that is
        /// registered.
        /// </summary>
        protected override void DoExecute() =>
            _resolveRegistry().Types.Insert(_index, _type, allowDuplicateName: true);

        /// <summary>
        /// Removes by instance, so the stored index is not needed for undo.
        /// </summary>
        protected override void DoUndo() => _resolveRegistry().Types.Remove(_type);
    }
}
