/*
 * Adapts one SceneData to the draft pane's interfaces. Read-only properties forward straight to
 * the scene or its draft on every call. Each Create method returns a new command bound to that
 * scene without running it, so execution and undo stay with the caller. One instance serves as
 * both the pane owner and its scene facts.
 */
using System.Collections.Generic;
using Elvoro.AppDomain.Workspace.Items.Scenes.Data;
using Elvoro.AppDomain.Workspace.Items.Scenes.Draft;
using Elvoro.AppDomain.Workspace.Support.Enums;
using Elvoro.Commands.AppDomain.Workspace.Scenes.Draft;
using Elvoro.Commands.AppDomain.Workspace.Scenes.SceneData;
using Elvoro.Core.CommandCore;
using Elvoro.Core.Ids;

using Elvoro.AppDomain.Text.Formatting;
namespace Elvoro.AvaloniaUI.Library.ViewModels.Editing.Scene;

/// <summary>
/// The scene's Draft pane adapter: maps the shared draft helper's <see cref="IDraftPaneOwner"/> shapes
/// onto SceneData + the draft commands. Beats are the scene's track; the checked-beat list is the
/// draft's own CheckedBeatIds.
/// </summary>
internal sealed class SceneDraftPaneOwner : IDraftPaneOwner, IDraftSceneFacts
{
    /// <summary>
    /// The adapter's only state; nothing is cached, so every read reflects the scene's current
    /// values.
    /// </summary>
    private readonly SceneData scene;

    public SceneDraftPaneOwner(SceneData scene) => this.scene = scene;

    /// <summary>
    /// Unwraps the scene's typed id to its raw Guid.
    /// </summary>
    public Guid Id => scene.Id.Value;
    public string Title => scene.Title;
    public IDraftDocument Draft => scene.Draft;

    /// <summary>The scene facts the inline review pass sees (this adapter also supplies them).</summary>
    public IDraftSceneFacts SceneFacts => this;

    /// <summary>
    /// Text, annotation anchors, comment anchors and format anchors pass to the command together,
    /// unlike the notes editor, which keeps only text.
    /// </summary>
    public Command CreateSetTextCommand(string text,
        IReadOnlyList<Elvoro.AppDomain.Text.Annotations.TextAnnotationAnchor> anchors,
        IReadOnlyList<DraftCommentAnchor> commentAnchors,
        IReadOnlyList<Elvoro.AppDomain.Text.Formatting.FormatSpanAnchor> formatAnchors)
        => new SetDraftTextCommand(scene, text, anchors, commentAnchors, formatAnchors);

    /// <summary>
    /// The snapshot commands all target this scene, and the snapshot id selects which stored
    /// snapshot to rename, delete or restore.
    /// </summary>
    public Command CreateSnapshotCommand(string name) => new CreateSnapshotCommand(scene, name);

    public Command CreateRenameSnapshotCommand(DraftSnapshotId snapshotId, string newName)
        => new RenameSnapshotCommand(scene, snapshotId, newName);

    public Command CreateDeleteSnapshotCommand(DraftSnapshotId snapshotId)
        => new DeleteSnapshotCommand(scene, snapshotId);

    public Command CreateRestoreSnapshotCommand(DraftSnapshotId snapshotId)
        => new RestoreSnapshotCommand(scene, snapshotId);

    // --- IDraftPaneOwner beats ---
    public IReadOnlyList<BeatData> Beats => scene.Beats.Items;
    /// <summary>
    /// The checked and dismissed ids belong to the draft, while Beats comes from the scene's track,
    /// so the two are separate lists linked only by BeatId.
    /// </summary>
    public IReadOnlyList<BeatId> CheckedBeatIds => scene.Draft.CheckedBeatIds;
    public IReadOnlyList<BeatId> DismissedBeatIds => scene.Draft.DismissedBeatIds;
    /// <summary>
    /// Status and the nudge flag are read from the scene itself, not from the draft.
    /// </summary>
    public SceneStatus Status => scene.Status;
    public bool DraftStatusNudgeDismissed => scene.DraftStatusNudgeDismissed;

    /// <summary>
    /// The flag passes through as the wanted state, so one method both sets and clears a check;
    /// dismissal below works the same way.
    /// </summary>
    public Command CreateSetBeatCheckCommand(BeatId beatId, bool isChecked)
        => new SetDraftBeatCheckCommand(scene, beatId, isChecked);

    public Command CreateSetBeatDismissCommand(BeatId beatId, bool isDismissed)
        => new SetDraftBeatDismissCommand(scene, beatId, isDismissed);

    public Command CreateSetStatusCommand(SceneStatus status) => new SetSceneStatusCommand(scene, status);

    /// <summary>
    /// The flag is the wanted new value of the DraftStatusNudgeDismissed property exposed above.
    /// </summary>
    public Command CreateSetDraftStatusNudgeDismissedCommand(bool dismissed)
        => new SetDraftStatusNudgeDismissedCommand(scene, dismissed);
}
