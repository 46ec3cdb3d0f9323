using Elvoro.AppDomain.Workspace.Items.Scenes.Data;
using Elvoro.AppDomain.Workspace.Support.Enums;
using Elvoro.Core.CommandCore;
using Elvoro.Core.Ids;

namespace Elvoro.AvaloniaUI.Library.ViewModels.Editing;

/// <summary>
/// The shared fact source a scene's draft surfaces commit their undoable
/// beat-check and status edits through — implemented by <see cref="StoryWorkspaceViewModel"/>
/// per owning scene, and carried by each <see cref="Scene.BeatDataVm"/> through
/// its <see cref="Scene.BeatDataVm.Facts"/>. All planning state
/// lives on the scene (Save contract rule 3); the panes project it and call these
/// factories, never mutating the scene document directly.
/// <see cref="StoryWorkspaceViewModel"/> realizes this contract by delegation to
/// its inner <see cref="Library.StorySceneEventContract"/>: reads off the committed document,
/// factories returning undoable commands.
/// </summary>
public interface IDraftSceneFacts
{
    /// <summary>The scene's beats in outline order, the lookup for beat check state.</summary>
    IReadOnlyList<BeatData> Beats { get; }

    /// <summary>Every checked beat.</summary>
    IReadOnlyList<BeatId> CheckedBeatIds { get; }

    /// <summary>Every beat dismissed from draft discovery (Draft nudge subset).</summary>
    IReadOnlyList<BeatId> DismissedBeatIds { get; }

    /// <summary>
    /// Read off the committed scene; change it only through CreateSetStatusCommand.
    /// </summary>
    SceneStatus Status { get; }

    /// <summary>The scene's "Draft" status-nudge dismissal.</summary>
    bool DraftStatusNudgeDismissed { get; }

    /// <summary>
    /// Each factory returns an undoable command and mutates nothing until the host executes it.
    /// </summary>
    Command CreateSetBeatCheckCommand(BeatId beatId, bool isChecked);
    Command CreateSetBeatDismissCommand(BeatId beatId, bool isDismissed);
    Command CreateSetStatusCommand(SceneStatus status);
    Command CreateSetDraftStatusNudgeDismissedCommand(bool dismissed);
}
