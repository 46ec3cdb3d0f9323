using Elvoro.AppDomain.Text.Annotations;
using Elvoro.AppDomain.Text.Formatting;
using Elvoro.AppDomain.Workspace.Items.Scenes.Draft;
using Elvoro.Core.CommandCore;
using Elvoro.Core.Ids;

namespace Elvoro.AvaloniaUI.Library.ViewModels.Editing;

/// <summary>
/// A draft editing surface's identity and draft-time mutations: everything a
/// multi-surface host (the scene's ordered pane list — the embedded plan, zero
/// or more process layers, and the manuscript) needs from whichever pane it
/// holds. Identity and naming are deliberately separate members: identity is
/// the draft's <see cref="Id"/> while naming is its <see cref="Title"/>.
/// </summary>
public interface IDraftPaneOwner
{
    /// <summary>
    /// Identity used by the host, stable across renames, unlike Title.
    /// </summary>
    Guid Id { get; }
    string Title { get; }
    /// <summary>
    /// The draft document whose text and snapshots the command factories target.
    /// </summary>
    IDraftDocument Draft { get; }

    /// <summary>
    /// The scene's planning facts — its beats' check state and the scene's status,
    /// carrying the draft editor's undoable write vocabulary. Each beat
    /// carries this same fact source, so the inline authoring controls mutate the
    /// one scene document the panes project.
    /// </summary>
    IDraftSceneFacts SceneFacts { get; }

    // Commands a host runs against this owner. Factories only — no mutation
    // happens here; the host executes the returned command through the workspace
    // undo stack.
    Command CreateSetTextCommand(
        string text,
        IReadOnlyList<TextAnnotationAnchor> anchors,
        IReadOnlyList<DraftCommentAnchor> commentAnchors,
        IReadOnlyList<FormatSpanAnchor> formatAnchors);
    /// <summary>
    /// Takes a named snapshot of the current draft text.
    /// </summary>
    Command CreateSnapshotCommand(string name);
    Command CreateRenameSnapshotCommand(DraftSnapshotId snapshotId, string newName);
    Command CreateDeleteSnapshotCommand(DraftSnapshotId snapshotId);
    /// <summary>
    /// Replaces the draft text with the snapshot's, as an undoable command.
    /// </summary>
    Command CreateRestoreSnapshotCommand(DraftSnapshotId snapshotId);
}
