/*
 * Saves a scene as a potential in two steps. This group command deep-clones the source scene,
 * files the clone under the library's potential root through SceneDataAddFolderCommand, then links
 * it to the source with AddPotentialCommand at the optional index. The source is resolved through
 * PotentialSceneResolver, so a recycled source is found when a bin resolver is given. The created
 * snapshot and link are exposed once population has run.
 */
using Elvoro.AppDomain.Library;
using Elvoro.AppDomain.Library.StoryPosition;
using Elvoro.AppDomain.Project;
using Elvoro.AppDomain.Workspace.Items.Scenes.Data;
using Elvoro.AppDomain.Workspace.Items.Scenes.Presentation;
using Elvoro.Commands.AppDomain.Library.StoryPosition;
using Elvoro.Core.CommandCore;
using Elvoro.Core.Ids;
using Elvoro.Core.Support.Exceptions;

namespace Elvoro.Commands.AppDomain.Workspace.Scenes.Potentials
{
    using SceneData = Elvoro.AppDomain.Workspace.Items.Scenes.Data.SceneData;
    public sealed class SnapshotPotentialCommand : GroupCommand
    {
        private Func<LibraryManager> _resolveLibrary;
        private SceneId _sourceSceneDataId;
        private int? _addIndex;
        private Func<RecycleBin> _resolveRecycle;

        [CreationOwned]
        private SceneData _snapshot;
        [CreationOwned]
        private PotentialScene _potential;

        public SnapshotPotentialCommand(Func<LibraryManager> resolveLibrary, SceneId sourceSceneDataId, int? addIndex = null, Func<RecycleBin> resolveRecycle = null)
        {
            _resolveLibrary = resolveLibrary;
            _sourceSceneDataId = sourceSceneDataId;
            _addIndex = addIndex;
            _resolveRecycle = resolveRecycle;
        }

        /// <summary>
        /// Both properties are null until PopulateCommands has run.
        /// </summary>
        public SceneData Snapshot => _snapshot;
        public PotentialScene Potential => _potential;

        public override string DisplayLabel => "Save potential";

        /// <summary>
        /// The shadow gets a library and a bin cloned and isolated around the source, but not this
        /// command's snapshot or link, so it deep-clones its own.
        /// </summary>
        protected override Command CreateShadowCommand()
        {
            var libraryClone = _resolveLibrary().CloneShallow();
            SceneRootShadowIsolation.IsolateForShadow(libraryClone, [_sourceSceneDataId]);
            RecycleBin recycleClone = _resolveRecycle == null ? null : PotentialSceneResolver.CloneRecycleForShadow(_resolveRecycle(), _sourceSceneDataId);
            return new SnapshotPotentialCommand(() => libraryClone, _sourceSceneDataId, _addIndex, recycleClone == null ? null : () => recycleClone);
        }

        protected override void PopulateCommands()
        {
            var source = PotentialSceneResolver.Resolve(_resolveLibrary(), _resolveRecycle, _sourceSceneDataId)
                         ?? throw new HighLevelValidateException("The scene to snapshot is not filed in the Library.");

            // The clone and the link are each created only once. If PopulateCommands runs again,
            // the same objects and ids are reused instead of fresh copies.
            if (_snapshot == null)
                _snapshot = source.CloneDeep();
            if (_potential == null)
                _potential = new PotentialScene(_snapshot);
            // Both delegates return the potential root, read from the current library whenever
            // they are invoked. The snapshot is filed before the link that points at its id is
            // added.
            AddCommand(new SceneDataAddFolderCommand(
                () => _resolveLibrary().PotentialScenePosition,
                () => _resolveLibrary().PotentialScenePosition,
                new[] { _snapshot }));
            AddCommand(new AddPotentialCommand(_resolveLibrary, _sourceSceneDataId, _snapshot.Id, _potential, _addIndex, _resolveRecycle));
        }
    }
}
