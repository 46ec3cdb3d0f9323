/*
 * Renames one draft snapshot of a background note, and undo restores the name captured at
 * admission. The snapshot is looked up by id on every step, so if it has disappeared, execute and
 * undo change nothing.
 */
namespace Elvoro.Commands.AppDomain.Library.Background;

using System;
using System.Linq;
using Elvoro.AppDomain.Library.Background;
using Elvoro.AppDomain.Workspace.Items.Scenes.Draft;
using Elvoro.Core.CommandCore;
using Elvoro.Core.CommandCore.Invalidation;
using Elvoro.Core.Ids;

public class RenameBackgroundNoteSnapshotCommand : Command
{
    private readonly Func<BackgroundNote> _resolveNote;
    private readonly DraftSnapshotId _snapshotId;
    private readonly string _newName;
    /// <summary>
    /// Filled during admission. It stays empty if the snapshot was not found then, and undo would
    /// then write an empty name only if the snapshot has reappeared.
    /// </summary>
    private string _oldName;

    public RenameBackgroundNoteSnapshotCommand(
        Func<BackgroundNote> resolveNote,
        DraftSnapshotId snapshotId,
        string newName)
    {
        _resolveNote = resolveNote;
        _snapshotId = snapshotId;
        _newName = newName;
        _oldName = string.Empty;
    }

    public RenameBackgroundNoteSnapshotCommand(
        BackgroundNote note,
        DraftSnapshotId snapshotId,
        string newName)
        : this(() => note, snapshotId, newName)
    {
    }

    public override ChangeSet DescribeChanges()
        => ChangeSet.Create(EntityKinds.BackgroundNote, ChangeAspects.Metadata);

    protected override void ValidateAdmission()
    {
        base.ValidateAdmission();

        var snapshot = Find();
        if (snapshot != null)
        {
            _oldName = snapshot.Name;
        }
    }

    protected override bool HasWork()
    {
        var snapshot = Find();
        // The comparison is ordinal, so a rename that only changes letter case still counts as
        // work. A missing snapshot means no work.
        return snapshot != null && !string.Equals(snapshot.Name, _newName, StringComparison.Ordinal);
    }

    protected override Command CreateShadowCommand()
    {
        // The shadow command runs against the note returned by CloneDeep, not the live note
        // reached through the delegate.
        var note = _resolveNote().CloneDeep();
        return new RenameBackgroundNoteSnapshotCommand(() => note, _snapshotId, _newName);
    }

    protected override void DoExecute()
    {
        var snapshot = Find();
        if (snapshot != null)
        {
            snapshot.Name = _newName;
        }
    }

    protected override void DoUndo()
    {
        var snapshot = Find();
        if (snapshot != null)
        {
            snapshot.Name = _oldName;
        }
    }

    /// <summary>
    /// A linear search by id over the snapshots. It returns null when no snapshot matches.
    /// </summary>
    private DraftSnapshot? Find()
        => _resolveNote().Draft.Snapshots.Items.FirstOrDefault(snapshot => snapshot.Id == _snapshotId);
}
