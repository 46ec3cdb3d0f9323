/*
 * Restores a built-in tag type from the default catalog into the library. The definition's type is
 * copied with each trait key swapped for the registry's key of the same id, then the group adds an
 * AddTagTypeCommand in catalog-restore mode followed by one whitelist step per distinct trait key
 * id. Admission refuses types absent from DefaultTagTypes.All, types already registered, and types
 * waiting in the recycle bin, which must be restored from there instead.
 */
using Elvoro.AppDomain.FileExplorer.FolderInterfaces.Instances;
using Elvoro.AppDomain.Library;
using Elvoro.AppDomain.Library.Tags;
using Elvoro.AppDomain.Library.Tags.Defaults;
using Elvoro.AppDomain.Library.Tags.TagItems;
using Elvoro.AppDomain.Library.Tags.TagManager;
using Elvoro.AppDomain.Project;
using Elvoro.Commands.AppDomain.Library.Tags.Registry;
using Elvoro.Core.CommandCore;
using Elvoro.Core.Ids;
using Elvoro.Core.Structures.Tracks;
using Elvoro.Core.Support.Exceptions;

namespace Elvoro.Commands.AppDomain.Library.Tags.LibraryManagerLevel;
using TagFolder = Elvoro.AppDomain.Library.Tags.TagManager.TagFolder;

internal sealed class RestoreDefaultTagTypeCommand : GroupCommand
{
    private readonly Func<LibraryManager> _resolveManager;
    private readonly Func<RecycleBin> _resolveRecycle;

    [CreationOwned]
    private readonly TagType _type;
    /// <summary>
    /// Distinct ids from the definition's whitelisted traits; whitelisted keys A, B, A give [A, B],
    /// so each key gets one whitelist step.
    /// </summary>
    private readonly IReadOnlyList<TraitKeyId> _whitelistKeyIds;

    public RestoreDefaultTagTypeCommand(LibraryManager manager, RecycleBin recycle, DefaultTagTypeDefinition definition)
        : this(
            () => manager,
            () => recycle,
            definition.Type.CloneShallowWithMappedTraitKeys(key => manager.Registry.TraitKeys.Get(key.Id!.Value)),
            [.. definition.WhitelistedTraits.Select(key => key.Id).Distinct()])
    {
    }

    private RestoreDefaultTagTypeCommand(
        Func<LibraryManager> resolveManager,
        Func<RecycleBin> resolveRecycle,
        [CreationOwned] TagType type,
        IReadOnlyList<TraitKeyId> whitelistKeyIds)
    {
        _resolveManager = resolveManager;
        _resolveRecycle = resolveRecycle;
        _type = type;
        _whitelistKeyIds = whitelistKeyIds;
    }

    protected override Command CreateShadowCommand()
    {
        var manager = _resolveManager();
        var recycle = _resolveRecycle();
        var managerClone = manager.CloneShallow();
        var recycleClone = recycle.CloneShallow();
        // The copy is remapped against the cloned registry so the shadow's type points at the
        // clone's trait keys, not the live ones.
        var type = _type.CloneShallowWithMappedTraitKeys(key => managerClone.Registry.TraitKeys.Get(key.Id!.Value));

        return new RestoreDefaultTagTypeCommand(
            () => managerClone,
            () => recycleClone,
            type,
            _whitelistKeyIds);
    }

    protected override void ValidateResolution()
    {
        base.ValidateResolution();

        var manager = _resolveManager();
        _resolveRecycle();

        // Every whitelisted key id is looked up in the registry during resolution; the returned
        // keys are discarded.
        manager.Registry.TraitKeys.Get([.. _whitelistKeyIds.Select(id => id.Value)]);
    }

    protected override void ValidateAdmission()
    {
        base.ValidateAdmission();

        if (!DefaultTagTypes.All.Any(defaultType => defaultType.Id == _type.Id))
        {
            throw new HighLevelValidateException("Only a built-in tag type can be restored from the default catalog.");
        }

        if (_resolveManager().Registry.Types.Exists(_type.Id!.Value))
        {
            throw new HighLevelValidateException("Tag type '" + _type.Name + "' already exists in the library.");
        }

        if (_resolveRecycle().Items.Items.OfType<TagType>().Any(type => type.Id == _type.Id))
        {
            throw new HighLevelValidateException(
                "Restore '" + _type.Name + "' from the recycle bin to preserve its project edits.");
        }
    }

    protected override void PopulateCommands()
    {
        // A new root folder with a fresh id is built each time the children are populated.
        var rootFolder = new TagFolder(TagFolderId.New(), _type.Name, TrackFactory.NewIdentityStack<ITagExplore>(), _type);

        AddCommand(new AddTagTypeCommand(_resolveManager, _type, rootFolder, null, true));
        foreach (var keyId in _whitelistKeyIds)
        {
            // Whitelist steps are added after the type step, each resolving the registry through
            // the manager delegate when it runs.
            AddCommand(new AddTypeToTraitWhitelistCommand(() => _resolveManager().Registry, keyId, _type.Id));
        }
    }
}
