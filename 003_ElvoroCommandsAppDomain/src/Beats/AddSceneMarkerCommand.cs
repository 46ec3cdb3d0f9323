/*
 * Pins a marker id onto a scene's marker list, refusing while the marker's definition does not
 * exist. The scene comes from a resolver that is read on every step. The shadow copy works on a
 * clone of the scene, and the definition check is shared with it.
 */
namespace Elvoro.Commands.AppDomain.Beats;

using System;
using Elvoro.AppDomain.Workspace.Items.Scenes.Data;
using Elvoro.Core.CommandCore;
using Elvoro.Core.CommandCore.Invalidation;
using Elvoro.Core.Ids;
using Elvoro.Core.Support.Exceptions;

public class AddSceneMarkerCommand : Command
{
    private readonly Func<SceneData> _resolveScene;
    private readonly MarkerId _markerId;
    private readonly Func<MarkerId, bool> _definitionExists;
    private readonly Guid _sceneId;

    public AddSceneMarkerCommand(
        Func<SceneData> resolveScene,
        MarkerId markerId,
        Func<MarkerId, bool> definitionExists)
    {
        _resolveScene = resolveScene;
        _markerId = markerId;
        // The definition check is required; a null predicate throws here instead of failing later
        // during validation.
        _definitionExists = definitionExists ?? throw new ArgumentNullException(nameof(definitionExists));
        // Resolves the scene eagerly, so the resolver must already return a scene when the command
        // is constructed.
        _sceneId = _resolveScene().Id.Value;
    }

    public AddSceneMarkerCommand(SceneData scene, MarkerId markerId, Func<MarkerId, bool> definitionExists)
        : this(() => scene, markerId, definitionExists)
    {
    }

    public override ChangeSet DescribeChanges() =>
        ChangeSet.Create(EntityKinds.Scene | EntityKinds.Marker, ChangeAspects.Structure | ChangeAspects.Metadata);

    protected override Command CreateShadowCommand()
    {
        // The clone is taken once and captured, so every step of the shadow touches that same copy
        // and not the live scene.
        var clone = _resolveScene().CloneDeep();
        return new AddSceneMarkerCommand(() => clone, _markerId, _definitionExists);
    }

    protected override void ValidateResolution()
    {
        base.ValidateResolution();
        // A marker whose definition is absent, for example one still in the recycle bin, is
        // rejected with a user-facing message.
        if (!_definitionExists(_markerId))
        {
            throw new HighLevelValidateException("Cannot pin a marker until its definition has been restored.");
        }
    }

    /// <summary>
    /// An id that is already pinned leaves nothing to do, so a duplicate pin is a no-op.
    /// </summary>
    protected override bool HasWork() => !_resolveScene().MarkerIds.Contains(_markerId);

    protected override void DoExecute()
    {
        var scene = _resolveScene();
        // Re-checks membership so the list never holds the same marker id twice.
        if (!scene.MarkerIds.Contains(_markerId))
        {
            scene.MarkerIds.Add(_markerId);
        }
    }

    /// <summary>
    /// Undo removes the id that execute added.
    /// </summary>
    protected override void DoUndo() => _resolveScene().MarkerIds.Remove(_markerId);
}
