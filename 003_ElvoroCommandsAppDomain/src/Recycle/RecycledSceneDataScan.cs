using Elvoro.AppDomain.Project;
using Elvoro.AppDomain.Workspace.Items.Scenes.Data;

namespace Elvoro.Commands.AppDomain.Recycle;

/// <summary>Scene-only scan of a recycle bin's items.</summary>
public static class RecycledSceneDataScan
{
    /// <summary>Every scene data value currently held in the recycle bin.</summary>
    public static IEnumerable<SceneData> AllSceneData(RecycleBin recycleBin)
        => recycleBin.Items.Items.OfType<SceneData>();
}
