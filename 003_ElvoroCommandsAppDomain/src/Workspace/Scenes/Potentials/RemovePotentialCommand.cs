/*
 * An undoable command that removes one potential link, by id, from an owner scene found through
 * PotentialSceneResolver, so owners in the recycle bin are reachable when a bin resolver is
 * supplied. Execute records the link and its position, and undo reinserts the link there. Each
 * step resolves the owner again through the stored delegates. The shadow copy runs against a
 * cloned library and a cloned bin.
 */
using Elvoro.AppDomain.Library;
using Elvoro.AppDomain.Project;
using Elvoro.AppDomain.Workspace.Items.Scenes.Presentation;
using Elvoro.Commands.AppDomain.Library.StoryPosition;
using Elvoro.Core.CommandCore;
using Elvoro.Core.Ids;
using Elvoro.Core.Support.Exceptions;

namespace Elvoro.Commands.AppDomain.Workspace.Scenes.Potentials
{
    public sealed class RemovePotentialCommand : Command
    {
        private Func<LibraryManager> _resolveLibrary;
        private SceneId _ownerSceneDataId;
        private PotentialSceneId _potentialId;
        private Func<RecycleBin> _resolveRecycle;

        [CreationOwned]
        private PotentialScene _removed;
        /// <summary>
        /// Stays -1 until DoExecute runs, then holds the link's position before removal so that
        /// undo restores the original order.
        /// </summary>
        private int _removedIndex = -1;

        public RemovePotentialCommand(Func<LibraryManager> resolveLibrary, SceneId ownerSceneDataId, PotentialSceneId potentialId, Func<RecycleBin> resolveRecycle = null)
        {
            _resolveLibrary = resolveLibrary;
            _ownerSceneDataId = ownerSceneDataId;
            _potentialId = potentialId;
            _resolveRecycle = resolveRecycle;
        }

        public override string DisplayLabel => "Remove potential";

        /// <summary>
        /// False when the owner cannot be resolved or no longer holds the link. The
        /// null-conditional combined with == true turns a missing owner into false.
        /// </summary>
        protected override bool HasWork()
        {
            return PotentialSceneResolver.Resolve(_resolveLibrary(), _resolveRecycle, _ownerSceneDataId)?.Potentials.Contains(_potentialId.Value) == true;
        }

        protected override void ValidateResolution()
        {
            base.ValidateResolution();
            var owner = PotentialSceneResolver.Resolve(_resolveLibrary(), _resolveRecycle, _ownerSceneDataId)
                        ?? throw new HighLevelValidateException("The relationship owner is no longer filed in the Library.");
            if (!owner.Potentials.Contains(_potentialId.Value))
                throw new HighLevelValidateException("The relationship is no longer on its owner.");
        }

        /// <summary>
        /// Checks only that the owner can still be resolved, not that the link is present.
        /// </summary>
        protected override void PrepareUndo()
        {
            base.PrepareUndo();
            if (PotentialSceneResolver.Resolve(_resolveLibrary(), _resolveRecycle, _ownerSceneDataId) == null)
                throw new HighLevelValidateException("The relationship owner is no longer filed in the Library.");
        }

        /// <summary>
        /// The shadow works on a shallow library clone isolated around the owner and on a bin clone
        /// whose owner is a separate object, so the shadow's removal lands on cloned data.
        /// </summary>
        protected override Command CreateShadowCommand()
        {
            var libraryClone = _resolveLibrary().CloneShallow();
            SceneRootShadowIsolation.IsolateForShadow(libraryClone, [_ownerSceneDataId]);
            RecycleBin recycleClone = _resolveRecycle == null ? null : PotentialSceneResolver.CloneRecycleForShadow(_resolveRecycle(), _ownerSceneDataId);
            return new RemovePotentialCommand(() => libraryClone, _ownerSceneDataId, _potentialId, recycleClone == null ? null : () => recycleClone);
        }

        protected override void DoExecute()
        {
            var owner = PotentialSceneResolver.Resolve(_resolveLibrary(), _resolveRecycle, _ownerSceneDataId);
            // The index is taken before Remove, because once the link is removed its id no longer
            // gives a position. This assumes the owner resolves and holds the link, which are the
            // conditions ValidateResolution throws on.
            _removedIndex = owner.Potentials.IndexOfId(_potentialId.Value);
            _removed = owner.Potentials.GetById(_potentialId.Value);
            owner.Potentials.Remove(_removed);
        }

        protected override void DoUndo()
        {
            // An undo without a prior execute has nothing to restore, so it throws.
            var removed = _removed ?? throw new InvalidOperationException("Potential was not captured.");
            var owner = PotentialSceneResolver.Resolve(_resolveLibrary(), _resolveRecycle, _ownerSceneDataId)
                        ?? throw new HighLevelValidateException("The relationship owner is no longer filed in the Library.");
            owner.Potentials.Insert(_removedIndex, removed);
        }
    }
}
