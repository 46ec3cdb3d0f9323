using Elvoro.AppDomain.Library;
using Elvoro.AppDomain.Project;
using Elvoro.AppDomain.Project.Undo;
using Elvoro.AppDomain.Workspace;
using Elvoro.AppDomain.Workspace.Items.Scenes.Data;
using Elvoro.AppDomain.Workspace.Items.Scenes.Presentation;
using Elvoro.AppDomain.Workspace.Managers;
using Elvoro.Commands.AppDomain.Recycle;
using Elvoro.Core.Ids;

namespace Elvoro.Commands.AppDomain.Library.StoryPosition
{
    /// <summary>
    /// The post-execute, pre-undo check for rolled-back SCENE creation. Undo must not
    /// resurrect scene DATA, so a scene that only served a rolled-back step (e.g. a
    /// WorkspaceScene placed on a workspace before being dragged onto the corkboard)
    /// must not survive as an orphan in the project.
    ///
    /// A scene counts as referenced when a WorkspaceScene on a workspace or in an undo
    /// snapshot (directly or through a captured Focus) shows it, or when a potential of
    /// any scene held by the library positions, the recycle bin or undo snapshots points to it.
    /// </summary>
    public static class SceneDataCreationReferenceScrub
    {
        public static bool HasReferences(
            IEnumerable<WorkspaceManager> workspaces,
            LibraryManager library,
            IReadOnlyCollection<SceneId> sceneIds,
            RecycleBin? recycle,
            IUndoHistoryRegistry? undoHistory)
        {
            ArgumentNullException.ThrowIfNull(workspaces);
            ArgumentNullException.ThrowIfNull(library);
            ArgumentNullException.ThrowIfNull(sceneIds);

            // Duplicate ids collapse; an empty set means nothing can be referenced.
            var targets = sceneIds.ToHashSet();
            if (targets.Count == 0)
            {
                return false;
            }

            // Live workspace cards are checked first, as the cheapest direct evidence.
            if (workspaces.SelectMany(workspace => workspace.GetAllScenes())
                .Any(card => targets.Contains(card.Scene.Data.Id)))
            {
                return true;
            }

            // Without an undo history only live workspaces, library positions and the recycle bin
            // count.
            if (undoHistory is not null)
            {
                if (undoHistory.EnumerateCapturedInstances<WorkspaceScene>()
                    .Any(card => targets.Contains(card.Scene.Data.Id)))
                {
                    return true;
                }

                // Cards held only through a captured Focus count as references too.
                if (undoHistory.EnumerateCapturedInstances<Focus>()
                    .SelectMany(focus => focus.Scenes.Items)
                    .Any(card => targets.Contains(card.Scene.Data.Id)))
                {
                    return true;
                }
            }

            // A scene also counts as referenced when it is a potential of a scene held in the
            // library, the recycle bin or undo snapshots. Custodians are deduplicated by id, so
            // the same scene from several sources is scanned once.
            return EnumerateSceneCustodians(library, recycle, undoHistory)
                .DistinctBy(sceneData => sceneData.Id)
                .SelectMany(sceneData => sceneData.Potentials.Items)
                .Any(potential => targets.Contains(potential.Data.Id));
        }

        /// <summary>
        /// Sources are concatenated lazily, so later ones are read only if earlier ones find no
        /// match.
        /// </summary>
        private static IEnumerable<SceneData> EnumerateSceneCustodians(
            LibraryManager library,
            RecycleBin? recycle,
            IUndoHistoryRegistry? undoHistory)
        {
            // Library positions
            IEnumerable<SceneData> candidates = library.StoryScenePosition.GetAllOfType<SceneData>()
                .Concat(library.OffScreenScenePosition.GetAllOfType<SceneData>())
                .Concat(library.PotentialScenePosition.GetAllOfType<SceneData>());

            // Recycle
            if (recycle is not null)
            {
                candidates = candidates.Concat(RecycledSceneDataScan.AllSceneData(recycle));
            }

            // Undo Snapshots
            if (undoHistory is not null)
            {
                candidates = candidates.Concat(undoHistory.EnumerateCapturedInstances<SceneData>());
            }

            return candidates;
        }
    }
}
