using Elvoro.AppDomain.Workspace.Items.Scenes.Data;
using Elvoro.Core.Ids;

namespace Elvoro.Commands.AppDomain.Workspace.Scenes.SceneData;

public partial class ShiftBeatCommand
{
    /// <summary>
    /// Moves the contiguous range of beats from fromItemId to toItemId so that it lands at
    /// dropIndex; the scene's beat track is resolved on every step.
    /// </summary>
    public ShiftBeatCommand(Func<Items.Scenes.Data.SceneData> resolveScene, BeatId fromItemId, BeatId toItemId, int dropIndex)
        : base(() => resolveScene().Beats, fromItemId.Value, toItemId.Value, dropIndex)
    {
        _scene = resolveScene;
    }
}
