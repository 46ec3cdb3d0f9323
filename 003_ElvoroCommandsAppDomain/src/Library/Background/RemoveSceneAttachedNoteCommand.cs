/*
 * Removes one note id from a scene's attached-note list as an undoable command. The scene is
 * resolved through a delegate on every step. The id's position is recorded at admission so that
 * undo can put the id back in the same place.
 */
namespace Elvoro.Commands.AppDomain.Library.Background;

using System;
using System.Collections.Generic;
using Elvoro.AppDomain.Library.Background;
using Elvoro.AppDomain.Workspace.Items.Scenes.Data;
using Elvoro.Core.CommandCore;
using Elvoro.Core.CommandCore.Invalidation;
using Elvoro.Core.Ids;

public class RemoveSceneAttachedNoteCommand : Command
{
    private readonly Func<SceneData> _resolveScene;
    private readonly BackgroundNoteId _noteId;
    private readonly Guid _sceneId;
    /// <summary>
    /// Index of the note before removal. It stays -1 if admission never ran or the note was absent,
    /// and undo then appends the note at the end.
    /// </summary>
    private int _originalIndex;

    public RemoveSceneAttachedNoteCommand(Func<SceneData> resolveScene, BackgroundNoteId noteId)
    {
        _resolveScene = resolveScene;
        _noteId = noteId;
        // The delegate is invoked here, so the scene must already resolve when the command is
        // constructed.
        _sceneId = _resolveScene().Id.Value;
        _originalIndex = -1;
    }

    public RemoveSceneAttachedNoteCommand(SceneData scene, BackgroundNoteId noteId)
        : this(() => scene, noteId)
    {
    }

    public override ChangeSet DescribeChanges()
        => ChangeSet.Create(EntityKinds.Scene | EntityKinds.BackgroundNote, ChangeAspects.Association | ChangeAspects.Association);

    protected override Command CreateShadowCommand()
    {
        var scene = _resolveScene().CloneDeep();
        return new RemoveSceneAttachedNoteCommand(() => scene, _noteId);
    }

    protected override void ValidateAdmission()
    {
        base.ValidateAdmission();

        _originalIndex = _resolveScene().AttachedNoteIds.IndexOf(_noteId);
    }

    protected override bool HasWork() => _resolveScene().AttachedNoteIds.Contains(_noteId);

    protected override void DoExecute()
    {
        _resolveScene().AttachedNoteIds.Remove(_noteId);
    }

    protected override void DoUndo()
    {
        var notes = _resolveScene().AttachedNoteIds;
        // Undo does nothing if the id is already present, so it never adds a duplicate.
        if (notes.Contains(_noteId))
        {
            return;
        }

        // Example: removing c from [a,b,c,d] records index 2, and undo inserts c at 2. If the list
        // has shrunk to [a], the clamp turns 2 into 1 so the insert stays in range.
        var index = _originalIndex < 0 ? notes.Count : _originalIndex;
        notes.Insert(Math.Clamp(index, 0, notes.Count), _noteId);
    }
}
