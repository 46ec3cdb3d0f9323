/*
 * Adds one background-note id to a scene's attached-note list, and undo removes it again. The
 * scene is reached through a resolver that is called on every use, so a shadow copy can run the
 * same steps against a deep clone. Resolution fails unless the note definition exists, and the
 * command has no work when the id is already attached.
 */
using Elvoro.AppDomain.Workspace.Items.Scenes.Data;
using Elvoro.Core.CommandCore;
using Elvoro.Core.CommandCore.Invalidation;
using Elvoro.Core.Ids;
using Elvoro.Core.Support.Exceptions;

namespace Elvoro.Commands.AppDomain.Library.Background;

/// <summary>
/// Adds one background note by id to a scene's attached-note collection.
/// Separate invocations with different ids in one group command are concurrent additions to the same set.
/// </summary>
public class AddSceneAttachedNoteCommand : Command
{
    /// <summary>
    /// Called on each use rather than cached, so the command always acts on whatever scene the
    /// resolver returns at that moment.
    /// </summary>
    private Func<SceneData> _resolveScene;
    private BackgroundNoteId _noteId;
    private readonly Func<BackgroundNoteId, bool> _definitionExists;
    private readonly Guid _sceneId;

    public AddSceneAttachedNoteCommand(Func<SceneData> resolveScene, BackgroundNoteId noteId, Func<BackgroundNoteId, bool> definitionExists)
    {
        _resolveScene = resolveScene;
        _noteId = noteId;
        _definitionExists = definitionExists ?? throw new ArgumentNullException(nameof(definitionExists));
        // The resolver is called here in the constructor, so it must already be able to return a
        // scene when the command is built.
        _sceneId = _resolveScene().Id.Value;
    }

    public AddSceneAttachedNoteCommand(
        SceneData scene,
        BackgroundNoteId noteId,
        Func<BackgroundNoteId, bool> definitionExists)
        : this(() => scene, noteId, definitionExists)
    {
    }

    public override ChangeSet DescribeChanges()
        => ChangeSet.Create(EntityKinds.Scene | EntityKinds.Library, ChangeAspects.Content | ChangeAspects.Structure);

    protected override Command CreateShadowCommand()
    {
        // The shadow copy acts on a deep clone of the current scene and reuses the same existence
        // check, so running it leaves the live scene unchanged.
        var clone = _resolveScene().CloneDeep();
        return new AddSceneAttachedNoteCommand(() => clone, _noteId, _definitionExists);
    }

    protected override void ValidateResolution()
    {
        base.ValidateResolution();
        if (!_definitionExists(_noteId))
        {
            throw new HighLevelValidateException("Cannot attach a background note until its definition has been restored.");
        }
    }

    protected override bool HasWork()
    {
        return !_resolveScene().AttachedNoteIds.Contains(_noteId);
    }

    protected override void DoExecute()
    {
        var scene = _resolveScene();
        // Checked again here so that the list never holds the same id twice, even if this runs
        // when the id is already attached.
        if (!scene.AttachedNoteIds.Contains(_noteId))
        {
            scene.AttachedNoteIds.Add(_noteId);
        }
    }

    protected override void DoUndo()
    {
        _resolveScene().AttachedNoteIds.Remove(_noteId);
    }
}
