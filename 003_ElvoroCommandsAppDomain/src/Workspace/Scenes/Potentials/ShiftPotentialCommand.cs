/*
 * Reorders links in an owner scene's Potentials by handing TrackItemShiftCommand two things: a
 * delegate that resolves the owner through PotentialSceneResolver (library first, then the
 * optional recycle bin), and a selector that picks out the owner's Potentials. The owner is looked
 * up again each time the delegate runs, and a missing owner throws HighLevelValidateException
 * instead of yielding null.
 */
using Elvoro.AppDomain.Library;
using Elvoro.AppDomain.Project;
using Elvoro.AppDomain.Workspace.Items.Scenes.Data;
using Elvoro.AppDomain.Workspace.Items.Scenes.Presentation;
using Elvoro.Commands.AppDomain.Shared;
using Elvoro.Core.Ids;
using Elvoro.Core.Support.Exceptions;

namespace Elvoro.Commands.AppDomain.Workspace.Scenes.Potentials
{
    using SceneData = Elvoro.AppDomain.Workspace.Items.Scenes.Data.SceneData;
    public sealed class ShiftPotentialCommand : TrackItemShiftCommand<SceneData, PotentialScene>
    {
        public ShiftPotentialCommand(
            Func<LibraryManager> resolveLibrary,
            SceneId ownerSceneDataId,
            PotentialSceneId fromItemId,
            PotentialSceneId toItemId,
            int dropIndex,
            Func<RecycleBin> resolveRecycle = null)
            : base(
                () => PotentialSceneResolver.Resolve(resolveLibrary(), resolveRecycle, ownerSceneDataId)
                      ?? throw new HighLevelValidateException("The potential owner is not filed in the Library."),
                sceneData => sceneData.Potentials,
                fromItemId.Value,
                toItemId.Value,
                dropIndex)
        {
        }

        /// <summary>
        /// Single-item form: passes itemId as both fromItemId and toItemId, with the same drop
        /// index and bin resolver.
        /// </summary>
        public ShiftPotentialCommand(
            Func<LibraryManager> resolveLibrary,
            SceneId ownerSceneDataId,
            PotentialSceneId itemId,
            int dropIndex,
            Func<RecycleBin> resolveRecycle = null)
            : this(resolveLibrary, ownerSceneDataId, itemId, itemId, dropIndex, resolveRecycle)
        {
        }
    }
}
