using Elvoro.AppDomain.Workspace.Items.Scenes.Data;

namespace Elvoro.Commands.AppDomain.Workspace.Scenes.SceneData;

public partial class AddBeatCommand
{
    /// <summary>
    /// The scene's beat track is resolved on every step, so the command follows the scene the
    /// resolver returns.
    /// </summary>
    public AddBeatCommand(
        Func<Items.Scenes.Data.SceneData> resolveScene,
        IReadOnlyList<BeatData> items,
        int? addIndex = null)
        : base(() => resolveScene().Beats, items, addIndex)
    {
        _resolveScene = resolveScene;
    }
}
