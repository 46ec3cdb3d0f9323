/*
 * Deletes one snapshot, chosen by id, from a background note's draft as an undoable command. It
 * remembers the snapshot and its position so that undo puts it back in the same slot. The shadow
 * command does the same on a deep clone of the note.
 */
using System;
using System.Linq;
using Elvoro.AppDomain.Library.Background;
using Elvoro.AppDomain.Workspace.Items.Scenes.Draft;
using Elvoro.Core.CommandCore;
using Elvoro.Core.CommandCore.Invalidation;
using Elvoro.Core.Ids;

namespace Elvoro.Commands.AppDomain.Library.Background;

public class DeleteBackgroundNoteSnapshotCommand : Command
{
    private readonly Func<BackgroundNote> _resolveNote;
    private readonly DraftSnapshotId _snapshotId;

    [CreationOwned]
    private DraftSnapshot? _removed;

    /// <summary>
    /// Position of the removed snapshot in the list, or -1 until a deletion finds it.
    /// </summary>
    private int _index;

    public DeleteBackgroundNoteSnapshotCommand(Func<BackgroundNote> resolveNote, DraftSnapshotId snapshotId)
    {
        _resolveNote = resolveNote;
        _snapshotId = snapshotId;
        _index = -1;
    }

    public DeleteBackgroundNoteSnapshotCommand(BackgroundNote note, DraftSnapshotId snapshotId)
        : this(() => note, snapshotId) { }

    public override ChangeSet DescribeChanges() =>
        ChangeSet.Create(EntityKinds.BackgroundNote, ChangeAspects.Content);

    protected override bool HasWork() =>
        _resolveNote().Draft.Snapshots.Items.Any(snapshot => snapshot.Id == _snapshotId);

    protected override Command CreateShadowCommand()
    {
        BackgroundNote original = _resolveNote();
        BackgroundNote clone = original.CloneDeep();
        return new DeleteBackgroundNoteSnapshotCommand(() => clone, _snapshotId);
    }

    protected override void DoExecute()
    {
        var tracks = _resolveNote().Draft.Snapshots;
        var snapshots = tracks.Items;
        // Reset before each search so that a redo records the position the snapshot has at that
        // time.
        _index = -1;
        for (int i = 0; i < snapshots.Count; i++)
        {
            if (snapshots[i].Id == _snapshotId)
            {
                _index = i;
                _removed = snapshots[i];
                break;
            }
        }

        // If no id matches and nothing was captured earlier, execution throws. HasWork reports
        // false in that case.
        DraftSnapshot removed = _removed
            ?? throw new InvalidOperationException("Snapshot to delete was not found.");
        tracks.Remove(removed);
    }

    protected override void DoUndo()
    {
        DraftSnapshot removed = _removed
            ?? throw new InvalidOperationException("Snapshot was not captured.");
        // With snapshots [a, b, c], deleting b records index 1, and undo inserts b at 1 to restore
        // [a, b, c].
        _resolveNote().Draft.Snapshots.Insert(_index, removed);
    }
}
