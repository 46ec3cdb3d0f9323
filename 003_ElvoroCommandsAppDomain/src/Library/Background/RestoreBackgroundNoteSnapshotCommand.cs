/*
 * Replaces a background note's draft content with a saved snapshot, built as a group of child
 * commands. If the snapshot exists, the group first removes every current annotation, format span
 * and comment. It then adds clones of the snapshot's items and finally sets the draft text to the
 * snapshot's text. Collections that are empty add no child command. If the snapshot id is not
 * found, the group stays empty.
 */
namespace Elvoro.Commands.AppDomain.Library.Background;

using System;
using System.Linq;
using Elvoro.AppDomain.Library.Background;
using Elvoro.AppDomain.Workspace.Items.Scenes.Draft;
using Elvoro.Commands.AppDomain.Shared;
using Elvoro.Core.CommandCore;
using Elvoro.Core.CommandCore.Invalidation;
using Elvoro.Core.Ids;

public class RestoreBackgroundNoteSnapshotCommand : GroupCommand
{
    private readonly Func<BackgroundNote> _resolveNote;
    private readonly DraftSnapshotId _snapshotId;

    public RestoreBackgroundNoteSnapshotCommand(
        Func<BackgroundNote> resolveNote,
        DraftSnapshotId snapshotId)
    {
        _resolveNote = resolveNote;
        _snapshotId = snapshotId;
    }

    public RestoreBackgroundNoteSnapshotCommand(BackgroundNote note, DraftSnapshotId snapshotId)
        : this(() => note, snapshotId)
    {
    }

    protected override void PopulateCommands()
    {
        var note = _resolveNote();
        var draft = note.Draft;
        // A missing snapshot returns before any child is added, so the group has no work.
        var snapshot = draft.Snapshots.Items.FirstOrDefault(candidate => candidate.Id.Equals(_snapshotId));
        if (snapshot == null)
        {
            return;
        }

        if (draft.Annotations.Items.Count > 0)
        {
            // The ids are copied into a list now. The removal therefore targets exactly the items
            // present when the group is populated.
            AddCommand(new ScopedIdentityRemoveCommand<Elvoro.AppDomain.Text.Annotations.TextAnnotation>(
                () => draft.Annotations,
                draft.Annotations.Items.Select(annotation => annotation.Id.Value).ToList()));
        }

        if (draft.Formats.Items.Count > 0)
        {
            AddCommand(new ScopedIdentityRemoveCommand<Elvoro.AppDomain.Text.Formatting.FormatSpan>(
                () => draft.Formats,
                draft.Formats.Items.Select(format => format.Id.Value).ToList()));
        }

        if (draft.Comments.Items.Count > 0)
        {
            AddCommand(new ScopedIdentityRemoveCommand<DraftComment>(
                () => draft.Comments,
                draft.Comments.Items.Select(comment => comment.Id.Value).ToList()));
        }

        // Each clone takes a fresh birth sequence from the draft, in order: annotations, then
        // formats, then comments. Example: with two annotations and one format in the snapshot,
        // the annotations take the next two numbers and the format takes the third. Calling ToList
        // draws each number once, here.
        var annotations = snapshot.Annotations
            .Select(annotation => annotation.CloneDeep().WithBirthSequence(draft.NextBirthSequence()))
            .ToList();
        if (annotations.Count > 0)
        {
            AddCommand(new ScopedIdentityAddCommand<Elvoro.AppDomain.Text.Annotations.TextAnnotation>(
                () => draft.Annotations,
                annotations));
        }
        var formats = snapshot.Formats
            .Select(format => format.CloneDeep().WithBirthSequence(draft.NextBirthSequence()))
            .ToList();
        if (formats.Count > 0)
        {
            AddCommand(new ScopedIdentityAddCommand<Elvoro.AppDomain.Text.Formatting.FormatSpan>(
                () => draft.Formats,
                formats));
        }

        var comments = snapshot.Comments
            .Select(comment => comment.CloneDeep().WithBirthSequence(draft.NextBirthSequence()))
            .ToList();
        if (comments.Count > 0)
        {
            AddCommand(new ScopedIdentityAddCommand<DraftComment>(
                () => draft.Comments,
                comments));
        }

        // The text command is added last, after the item collections are replaced. Only text is
        // passed; every anchor argument is left null.
        AddCommand(new SetBackgroundNoteDraftTextCommand(_resolveNote, snapshot.Text));
    }

    protected override Command CreateShadowCommand()
    {
        // The shadow is rebuilt around a deep clone of the note and the same snapshot id.
        var note = _resolveNote().CloneDeep();
        return new RestoreBackgroundNoteSnapshotCommand(() => note, _snapshotId);
    }
}
