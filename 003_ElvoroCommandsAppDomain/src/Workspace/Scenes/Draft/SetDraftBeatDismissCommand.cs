/*
 * Marks or unmarks one beat as dismissed in a scene's draft by editing the draft's
 * DismissedBeatIds list. Execute applies the requested state and undo applies its opposite. The
 * scene is resolved on every call, and the shadow copy works on a deep clone.
 */
using Elvoro.Core.CommandCore;
using Elvoro.Core.Ids;
using Elvoro.AppDomain.Workspace.Items.Scenes.Draft;
using Elvoro.AppDomain.Workspace.Items.Scenes.Data;

namespace Elvoro.Commands.AppDomain.Workspace.Scenes.Draft;
using SceneData = Elvoro.AppDomain.Workspace.Items.Scenes.Data.SceneData;

/// <summary>
/// Toggles whether a beat is dismissed in a scene draft.
/// </summary>
public class SetDraftBeatDismissCommand : Command
{
    private readonly Func<SceneData> _resolveScene;
    private readonly BeatId _beatId;
    private readonly bool _isDismissed;

    public SetDraftBeatDismissCommand(Func<SceneData> resolveScene, BeatId beatId, bool isDismissed)
    {
        _resolveScene = resolveScene;
        _beatId = beatId;
        _isDismissed = isDismissed;
    }

    public SetDraftBeatDismissCommand(SceneData scene, BeatId beatId, bool isDismissed)
        : this(() => scene, beatId, isDismissed) { }

    /// <summary>
    /// Work exists only when list membership differs from the target. For example, a listed beat
    /// with _isDismissed true gives true != true, which is false, so there is no work.
    /// </summary>
    protected override bool HasWork() => _resolveScene().Draft.DismissedBeatIds.Contains(_beatId) != _isDismissed;

    protected override Core.CommandCore.Command CreateShadowCommand()
    {
        SceneData draft = _resolveScene().CloneDeep();
        return new SetDraftBeatDismissCommand(() => draft, _beatId, _isDismissed);
    }

    protected override void DoExecute() => Apply(_isDismissed);
    protected override void DoUndo() => Apply(!_isDismissed);

    private void Apply(bool dismiss)
    {
        List<BeatId> dismissedBeatIds = _resolveScene().Draft.DismissedBeatIds;
        if (dismiss)
        {
            // The guard stops repeated dismissal from adding a duplicate id. List.Remove below
            // removes one occurrence and does nothing if the id is absent.
            if (!dismissedBeatIds.Contains(_beatId))
                dismissedBeatIds.Add(_beatId);
        }
        else
        {
            dismissedBeatIds.Remove(_beatId);
        }
    }
}
