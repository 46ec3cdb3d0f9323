/*
 * Adds a named, frozen copy of a background note's draft to the draft's snapshot list as an
 * undoable command. The shadow command does the same on a deep clone of the note.
 */
using System;
using Elvoro.AppDomain.Library.Background;
using Elvoro.AppDomain.Workspace.Items.Scenes.Draft;
using Elvoro.Core.CommandCore;
using Elvoro.Core.CommandCore.Invalidation;

namespace Elvoro.Commands.AppDomain.Library.Background;

public class CreateBackgroundNoteSnapshotCommand : Command
{
    private readonly Func<BackgroundNote> _resolveNote;
    private readonly string _name;

    [CreationOwned]
    private DraftSnapshot? _snapshot;

    public CreateBackgroundNoteSnapshotCommand(Func<BackgroundNote> resolveNote, string name)
    {
        _resolveNote = resolveNote;
        _name = name;
    }

    public CreateBackgroundNoteSnapshotCommand(BackgroundNote note, string name)
        : this(() => note, name) { }

    public DraftSnapshot? Snapshot => _snapshot;

    public override ChangeSet DescribeChanges() =>
        ChangeSet.Create(EntityKinds.BackgroundNote, ChangeAspects.Content);

    /// <summary>
    /// Always reports work, whatever the note currently holds.
    /// </summary>
    protected override bool HasWork() => true;

    protected override Command CreateShadowCommand()
    {
        BackgroundNote original = _resolveNote();
        BackgroundNote clone = original.CloneDeep();
        return new CreateBackgroundNoteSnapshotCommand(() => clone, _name);
    }

    protected override void DoExecute()
    {
        // The snapshot is frozen only on first execution. A redo therefore re-adds the same
        // object, with its original name and UTC time, instead of capturing the draft as it is
        // then.
        if (_snapshot is null)
        {
            _snapshot = DraftSnapshot.Freeze(_name, DateTime.UtcNow, _resolveNote().Draft);
        }

        _resolveNote().Draft.Snapshots.Add(_snapshot);
    }

    protected override void DoUndo()
    {
        // Undo before any execution has no snapshot to remove, so it throws.
        DraftSnapshot snapshot = _snapshot
            ?? throw new InvalidOperationException("Snapshot was not captured.");
        _resolveNote().Draft.Snapshots.Remove(snapshot);
    }
}
