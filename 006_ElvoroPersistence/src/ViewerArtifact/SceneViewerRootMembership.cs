using Elvoro.AppDomain.Library.StoryPosition;
using Elvoro.AppDomain.Project;
using Elvoro.AppDomain.Workspace.Items.Scenes.Data;

namespace Elvoro.Persistence.ViewerArtifact;

/// <summary>
/// Enumerates scene data filed under the three rooted Viewer scene trees.
/// Population and selective lookup share this traversal's cataloguing rules,
/// while scene-open identity remains a separate application authority seam.
/// </summary>
internal static class SceneViewerRootMembership
{
    internal static IReadOnlyList<(SceneData Scene, bool OnScreen)> Enumerate(
        ProjectWorkspace workspace)
    {
        ArgumentNullException.ThrowIfNull(workspace);

        var result = new List<(SceneData Scene, bool OnScreen)>();
        // Ids are shared across all three roots, so a scene filed both on-screen and off-screen is
        // caught, not only repeats within one tree.
        var observedSceneIds = new HashSet<Core.Ids.SceneId>();
        // The on-screen root is walked first, so every on-screen entry precedes off-screen and
        // potential entries in the result.
        AddRoot(workspace.StoryScenePosition, true, result, observedSceneIds);
        AddRoot(workspace.OffScreenScenePosition, false, result, observedSceneIds);
        AddRoot(workspace.PotentialScenePosition, false, result, observedSceneIds);

        return result;
    }


    internal static IReadOnlySet<Guid> OnScreenSceneIds(
        ProjectWorkspace workspace)
    {
        ArgumentNullException.ThrowIfNull(workspace);
        // This reads only the on-screen tree and does not apply the duplicate check that Enumerate
        // enforces.
        return workspace.StoryScenePosition.GetAllOfType<SceneData>()
                        .Select(scene => scene.Id.Value)
                        .ToHashSet();
    }

    private static void AddRoot(
        SceneFolder root, bool onScreen,
        ICollection<(SceneData Scene, bool OnScreen)> result,
        ISet<Core.Ids.SceneId> observedSceneIds)
    {
        foreach (var visit in SceneTreeTraversal.Traverse(root))
        {
            // Folder visits carry no scene and are skipped; only scene visits are catalogued.
            if (visit.Scene is not { } scene) continue;
            // A single master catalog cannot truthfully encode one scene in
            // two folders, and its stream insertion would otherwise lose one.
            if (!observedSceneIds.Add(scene.Id))
                throw new InvalidOperationException(
                    $"Scene data '{scene.Id.Value:D}' is filed more than once across Viewer scene roots.");
            result.Add((scene, onScreen));
        }
    }
}
