using Elvoro.AppDomain.Project;
using Elvoro.AppDomain.Project.Undo;
using Elvoro.AppDomain.Library;
using Elvoro.AppDomain.Workspace.Items.Scenes.Data;
using Elvoro.Core.Ids;

namespace Elvoro.Commands.AppDomain.Recycle;

/// <summary>Resolves a SceneId to its SceneData in any of three homes: the live library, the
/// owner-free recycle bin, or instances captured by the undo history. Commands that COMMIT work
/// on the scene use this so they never touch a phantom on redo.</summary>
public static class TriHomeSceneResolver
{
    public static SceneData? FindIncludingBins(
        SceneId sceneId, LibraryManager library, RecycleBin? libraryRecycle,
        IUndoHistoryRegistry? registry = null)
    {
        // The search order is live library, then recycle bin, then undo-captured instances. The
        // first home that matches wins.
        var live = library.FindSceneData(sceneId);
        if (live != null) return live;
        if (libraryRecycle != null)
        {
            var recycled = RecycledSceneDataScan.AllSceneData(libraryRecycle)
                .FirstOrDefault(scene => scene.Id == sceneId);
            if (recycled != null) return recycled;
        }
        // Without a registry, scenes held only by undo history are not found, and the method
        // returns null.
        if (registry != null)
        {
            var captured = registry.EnumerateCapturedInstances<SceneData>()
                .FirstOrDefault(scene => scene.Id == sceneId);
            if (captured != null) return captured;
        }
        return null;
    }
}
