/*
 * Adds a new tag to the library as an undoable group of three child commands. PopulateCommands
 * adds them in order: a recycle-bin custody command, a registry add, and placement into a folder
 * under the root folder of the tag's type. ValidateResolution calls every resolver and checks that
 * such a root folder exists. PrepareUndo records the tag's parent folder id and index, which
 * BuildCustodyRows reads later through a delegate. The shadow copy runs against shallow clones of
 * the manager, recycle bin and target folder.
 */
using Elvoro.AppDomain.FileExplorer.FolderInterfaces.Instances;
using Elvoro.AppDomain.GlobalSupport.Interfaces;
using Elvoro.AppDomain.Library;
using Elvoro.AppDomain.Library.Tags;
using Elvoro.AppDomain.Library.Tags.TagManager;
using Elvoro.AppDomain.Project;
using Elvoro.Commands;
using Elvoro.Commands.AppDomain.FileExplorer;
using Elvoro.Commands.AppDomain.Recycle;
using Elvoro.Commands.AppDomain.Library.Tags.Registry;
using Elvoro.Core.CommandCore;
using Elvoro.Core.CommandCore.Invalidation;
using Elvoro.Core.Ids;
using Elvoro.Core.Structures.Lists;
using Elvoro.Core.Structures.Trees;
using Elvoro.Core.Support.Exceptions;

namespace Elvoro.Commands.AppDomain.Library.Tags.LibraryManagerLevel
{
    using TagFolder = Elvoro.AppDomain.Library.Tags.TagManager.TagFolder;
    // Adds a tag to the library: registers it and places it into a folder under the
    // root folder of its type, with recycle-bin custody on undo.
    public class AddTagCommand : AddToRegistryCommand<BaseTag>
    {
        /// <summary>
        /// Insertion position handed unchanged to AddFolderCommand, both here and in the shadow
        /// copy; how null is treated is up to that command.
        /// </summary>
        private readonly int? _addIndex;

        // Whether the tag carries anything durable is answered by the caller.
        private readonly Func<TagId, bool> _hasPersistedReferences;

        /// <summary>
        /// Resolvers are invoked at each use rather than once, so the shadow copy can swap in
        /// cloned objects by passing closures over them.
        /// </summary>
        private readonly Func<ExploreFolder<ITagExplore>> _resolveFolder;
        private readonly Func<RecycleBin> _resolveRecycle;

        /// <summary>
        /// Kind label handed to the custody command together with the rows.
        /// </summary>
        private const string TagReceiptKind = "tag";

        /// <summary>
        /// Created in PopulateCommands; until then MovedToRecycleBin reports false.
        /// </summary>
        private CreationUndoCustodyCommand<BaseTag>? _custody;

        // Captured in PrepareUndo, consumed by BuildCustodyRows.
        private Guid _originalParentId;
        /// <summary>
        /// If PrepareUndo finds no folder containing the tag, both fields keep whatever they held,
        /// which on a fresh command are their defaults.
        /// </summary>
        private int _originalIndex;

        public AddTagCommand(
            Func<LibraryManager> resolveManager,
            Func<RecycleBin> resolveRecycle,
            Func<ExploreFolder<ITagExplore>> resolveFolder,
            [CreationOwned] BaseTag tag,
            Func<TagId, bool> hasPersistedReferences,
            int? addIndex = null)
            : base(resolveManager, tag)
        {
            _resolveRecycle = resolveRecycle;
            _resolveFolder = resolveFolder;
            // Checked here because the callback is only called later, inside the custody command's
            // predicate.
            _hasPersistedReferences = hasPersistedReferences ?? throw new ArgumentNullException(nameof(hasPersistedReferences));
            _addIndex = addIndex;
        }

        /// <summary>
        /// Wraps the live objects in constant closures and forwards to the resolver-based
        /// constructor.
        /// </summary>
        public AddTagCommand(
            LibraryManager manager,
            RecycleBin recycle,
            TagFolder root,
            TagFolder folder,
            [CreationOwned] BaseTag tag,
            Func<TagId, bool> hasPersistedReferences,
            int? addIndex = null)
            : this(() => manager, () => recycle, () => folder, tag, hasPersistedReferences, addIndex)
        { }

        public override string DisplayLabel => "Add tag";

        public bool MovedToRecycleBin => _custody?.MovedToRecycleBin ?? false;

        protected override void ValidateResolution()
        {
            base.ValidateResolution();
            // Both resolvers are called only so that a failing resolver surfaces during
            // validation; their results are discarded.
            _resolveRecycle();
            _resolveFolder();
            // The root folder is the first of the manager's top-level tag folders whose Type
            // equals the tag's type; PopulateCommands repeats the same lookup lazily.
            if (ResolveManager().Tags.Items.FirstOrDefault(folder => folder.Type.Equals(Entity.Type)) is null)
                throw new HighLevelValidateException("Tag has no root folder of correct type");
        }

        protected override void PrepareUndo()
        {
            base.PrepareUndo();

            // Capture the tag's tree position for the placement receipt.
            TagFolder? tagFolder = ResolveManager().FindContainingFolder(Entity.Id.Value);
            if (tagFolder is not null)
            {
                _originalParentId = tagFolder.Id.Value;
                // The position is the tag's index among the containing folder's items, matched by
                // id.
                _originalIndex = tagFolder.Items.Items.IndexOfById(Entity.Id.Value);
            }
        }

        protected override Command CreateShadowCommand()
        {
            // The manager, recycle bin and folder are shallow-cloned while the tag itself is
            // reused, so the shadow runs against copies of the containers.
            LibraryManager clonedManager = ResolveManager().CloneShallow();
            RecycleBin recycleClone = _resolveRecycle().CloneShallow();
            ExploreFolder<ITagExplore> folderClone = _resolveFolder().CloneShallow();
            return new AddTagCommand(() => clonedManager, () => recycleClone, () => folderClone,
                Entity, _hasPersistedReferences, _addIndex);
        }

        protected override void PopulateCommands()
        {
            // Custody layer first.
            _custody = new CreationUndoCustodyCommand<BaseTag>(_resolveRecycle, Entity,
                () => _hasPersistedReferences(Entity.Id),
                BuildCustodyRows, TagReceiptKind);
            // BuildCustodyRows is passed as a delegate, so the rows read the parent id and index
            // captured later in PrepareUndo rather than their current values.
            AddCommand(_custody);

            AddCommand(AddTagToRegistryCommand.ForNewTag(() => ResolveManager().Registry, Entity));

            // Place the tag into its folder under the root folder of its type,
            // resolved lazily.
            var explicitRootFolderPath = new List<ITagExplore> { Entity };
            // The root lookup runs when the child resolves, so a root folder removed after
            // validation still raises the same exception; the path holds only the tag.
            AddCommand(new AddFolderCommand<ITagExplore>(
                () => ResolveManager().Tags.Items.FirstOrDefault(folder => folder.Type.Equals(Entity.Type))
                    ?? throw new HighLevelValidateException("Tag has no root folder of correct type"),
                _resolveFolder,
                explicitRootFolderPath,
                _addIndex));
        }

        /// <summary>
        /// Two rows go to custody: the tag itself and a receipt recording its parent folder id and
        /// its index within that folder.
        /// </summary>
        private IReadOnlyList<IRecyclable> BuildCustodyRows() => new IRecyclable[]
        {
            Entity,
            new RecycledPlacementReceipt(Entity.Id.Value, RecycledItemKind.Tag,
                _originalParentId, _originalIndex)
        };
    }
}
