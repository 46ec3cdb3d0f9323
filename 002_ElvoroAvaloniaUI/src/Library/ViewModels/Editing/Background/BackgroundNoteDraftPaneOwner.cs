/*
 * Adapts a BackgroundNote to the IDraftPaneOwner contract so the generic draft pane can edit its
 * text and snapshots. Id, Title and Draft are read from the note on each access rather than
 * copied. Each Create method only builds a background-note command aimed at the note; running it
 * is left to the caller.
 */
using System;
using System.Collections.Generic;
using Elvoro.AppDomain.Library.Background;
using Elvoro.AppDomain.Text.Annotations;
using Elvoro.AppDomain.Text.Formatting;
using Elvoro.AppDomain.Workspace.Items.Scenes.Draft;
using Elvoro.Commands.AppDomain.Library.Background;
using Elvoro.Core.CommandCore;
using Elvoro.Core.Ids;

namespace Elvoro.AvaloniaUI.Library.ViewModels.Editing.Background
{
    internal sealed class BackgroundNoteDraftPaneOwner : IDraftPaneOwner
    {
        // ================================== Constructors ==================================
        public BackgroundNoteDraftPaneOwner(BackgroundNote note)
        {
            this.note = note;
        }

        // ================================== Properties ==================================
        public Guid Id => this.note.Id.Value;

        public string Title => this.note.Title;

        public IDraftDocument Draft => this.note.Draft;

        /// <summary>
        /// Background notes supply no scene facts, so this is always null.
        /// </summary>
        public IDraftSceneFacts? SceneFacts => null;

        // ================================== Methods ==================================
        public Command CreateSetTextCommand(string text, IReadOnlyList<TextAnnotationAnchor> anchors, IReadOnlyList<DraftCommentAnchor> commentAnchors, IReadOnlyList<FormatSpanAnchor> formatAnchors) =>
            new SetBackgroundNoteDraftTextCommand(this.note, text, anchors, commentAnchors, formatAnchors);

        public Command CreateSnapshotCommand(string name) =>
            new CreateBackgroundNoteSnapshotCommand(this.note, name);

        public Command CreateRenameSnapshotCommand(DraftSnapshotId snapshotId, string newName) =>
            new RenameBackgroundNoteSnapshotCommand(this.note, snapshotId, newName);

        public Command CreateDeleteSnapshotCommand(DraftSnapshotId snapshotId) =>
            new DeleteBackgroundNoteSnapshotCommand(this.note, snapshotId);

        public Command CreateRestoreSnapshotCommand(DraftSnapshotId snapshotId) =>
            new RestoreBackgroundNoteSnapshotCommand(this.note, snapshotId);

        // ================================== Fields ==================================
        private BackgroundNote note;
    }
}
