using Elvoro.AppDomain.Library;
using Elvoro.Commands.AppDomain.Recycle.Library;
using Elvoro.Core.Ids;

namespace Elvoro.Commands.AppDomain.Library.StoryPosition;

/// <summary>
/// Isolates the scene folders a multi-root scene action touches, so shadow
/// commands validate against isolated roots instead of the live ones.
/// </summary>
internal static class SceneRootShadowIsolation
{
    /// <summary>
    /// Isolates each root folder containing one of the requested scenes.
    /// Unrelated scene trees remain shared with the edited source library.
    /// </summary>
    public static void IsolateForShadow(
        LibraryManager libraryClone,
        IEnumerable<SceneId> sceneDataIds)
    {
        // Several scenes may share one root, in which case that root is isolated once per scene
        // that names it.
        foreach (var sceneDataId in sceneDataIds)
        {
            // Only roots inside the clone are searched, so the live library is never touched here.
            var root = libraryClone.FindContainingSceneFolder(sceneDataId.Value);
            // A scene with no containing folder is skipped without raising an error, leaving
            // validation to report it later.
            if (root is not null)
            {
                RecycleShadowFolderIsolation.IsolateSceneFolder(
                    libraryClone,
                    root.Id);
            }
        }
    }
}
