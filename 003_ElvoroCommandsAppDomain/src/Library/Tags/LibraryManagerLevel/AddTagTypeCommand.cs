/*
 * Adds a tag type to the library as a group of two child steps, added in this order: register the
 * type in the manager's registry, then put a root tag folder for that type into the manager's Tags
 * track. Every constructor funnels into the internal one, and the manager is always reached
 * through a delegate, so the shadow command can run the same steps against a shallow clone of the
 * manager. Undo is blocked while any registered tag still has this type or any trait key still
 * allows it.
 */
using Elvoro.AppDomain.FileExplorer.FolderInterfaces.Instances;
using Elvoro.AppDomain.Library;
using Elvoro.AppDomain.Library.Tags;
using Elvoro.AppDomain.Library.Tags.Defaults;
using Elvoro.AppDomain.Library.Tags.TagManager;
using Elvoro.AppDomain.Project;
using Elvoro.Commands.AppDomain.Library.Tags.Registry;
using Elvoro.Core.CommandCore;
using Elvoro.Core.CommandCore.Invalidation;
using Elvoro.Core.Ids;
using Elvoro.Core.Structures.Tracks;
using Elvoro.Core.Support.Exceptions;

namespace Elvoro.Commands.AppDomain.Library.Tags.LibraryManagerLevel;
using TagFolder = Elvoro.AppDomain.Library.Tags.TagManager.TagFolder;

public class AddTagTypeCommand : AddToRegistryCommand<TagType>
{
    /// <summary>
    /// Null appends the root folder at the end of the Tags track; a value inserts it at that
    /// position.
    /// </summary>
    private readonly int? _addIndex;
    /// <summary>
    /// Forwarded to the registry step; only the internal constructor can set it, and
    /// RestoreDefaultTagTypeCommand passes true.
    /// </summary>
    private readonly bool _isValidatedCatalogRestore;

    /// <summary>
    /// The same folder instance is handed to shadow commands and to the folder step, so undo
    /// removes the folder that execute added.
    /// </summary>
    [CreationOwned]
    private readonly TagFolder _rootFolder;

    public AddTagTypeCommand(
        Func<LibraryManager> resolveManager,
        [CreationOwned] TagType type,
        [CreationOwned] TagFolder rootFolder,
        int? addIndex = null)
        : this(resolveManager, type, rootFolder, addIndex, false)
    {
    }

    internal AddTagTypeCommand(
        Func<LibraryManager> resolveManager,
        [CreationOwned] TagType type,
        [CreationOwned] TagFolder rootFolder,
        int? addIndex,
        bool isValidatedCatalogRestore)
        : base(resolveManager, type)
    {
        _rootFolder = rootFolder;
        _addIndex = addIndex;
        _isValidatedCatalogRestore = isValidatedCatalogRestore;
    }

    public AddTagTypeCommand(
        LibraryManager manager,
        TagType type,
        TagFolder rootFolder,
        int? addIndex = null)
        : this(() => manager, type, rootFolder, addIndex)
    {
    }

    public static Command RestoreDefault(LibraryManager manager, RecycleBin recycle, DefaultTagTypeDefinition definition)
    {
        return new RestoreDefaultTagTypeCommand(manager, recycle, definition);
    }

    public AddTagTypeCommand(
        LibraryManager manager,
        TagType type,
        int? addIndex = null)
        : this(manager, type, CreateRootFolder(type), addIndex)
    {
    }

    /// <summary>
    /// Each call makes a folder with a fresh id, named after the type, holding an empty child stack
    /// and pointing back at the type.
    /// </summary>
    private static TagFolder CreateRootFolder(TagType type)
    {
        return new TagFolder(TagFolderId.New(), type.Name, TrackFactory.NewIdentityStack<ITagExplore>(), type);
    }

    protected override void PrepareUndo()
    {
        base.PrepareUndo();

        var registry = ResolveManager().Registry;

        // Tags are matched by type equality with Entity; one matching tag is enough to refuse
        // undo.
        if (registry.Tags.Items.Any(tag => tag.Type.Equals(Entity)))
        {
            throw new CommandUndoBlockedException(
                "This tag type still has tags. Undo the tags of this type first, or recycle the type instead.");
        }

        if (registry.TraitKeys.Items.Any(key => registry.GetAllowedTypes(key).Contains(Entity)))
        {
            throw new CommandUndoBlockedException(
                "This tag type is still allowed on a trait key. Undo that first, or recycle the type instead.");
        }
    }

    protected override Command CreateShadowCommand()
    {
        // Entity and _rootFolder are shared with the shadow; only the manager is cloned.
        var clonedManager = ResolveManager().CloneShallow();

        return new AddTagTypeCommand(() => clonedManager, Entity, _rootFolder, _addIndex, _isValidatedCatalogRestore);
    }

    protected override void PopulateCommands()
    {
        AddCommand(new AddTagTypeToRegistryCommand(() => ResolveManager().Registry, Entity, false, _isValidatedCatalogRestore));
        AddCommand(new AddRootTagFolderCommand(() => ResolveManager().Tags, _rootFolder, _addIndex));
    }

    private sealed class AddRootTagFolderCommand : Command
    {
        private Func<IdentityTrack<TagFolder>> _resolveTrack;
        private TagFolder _folder;
        private int? _addIndex;

        public AddRootTagFolderCommand(
            Func<IdentityTrack<TagFolder>> resolveTrack,
            [CreationOwned] TagFolder folder,
            int? addIndex)
        {
            _resolveTrack = resolveTrack;
            _folder = folder;
            _addIndex = addIndex;
        }

        protected override bool HasWork()
        {
            return true;
        }

        protected override Command CreateShadowCommand()
        {
            var clonedTrack = _resolveTrack().CloneShallow();
            return new AddRootTagFolderCommand(() => clonedTrack, _folder, _addIndex);
        }

        protected override void ValidateResolution()
        {
            base.ValidateResolution();
            // The track is resolved so that a failing resolution shows up during this validation
            // phase.
            _resolveTrack();
        }

        protected override void ValidateAdmission()
        {
            base.ValidateAdmission();

            var track = _resolveTrack();
            // At most one root folder per type: a folder whose Type equals the new folder's type
            // rejects admission.
            if (track.Items.Any(existing => existing.Type.Equals(_folder.Type)))
            {
                throw new HighLevelValidateException("A tag folder for type '" + _folder.Type.Name + "' already exists.");
            }
        }

        protected override void DoExecute()
        {
            var track = _resolveTrack();
            if (_addIndex.HasValue)
            {
                track.Insert(_addIndex.Value, _folder);
            }
            else
            {
                track.Add(_folder);
            }
        }

        protected override void DoUndo()
        {
            // Undo removes the folder instance that DoExecute added, whichever index it went in
            // at.
            _resolveTrack().Remove(_folder);
        }
    }
}
