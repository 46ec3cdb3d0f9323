using System;
using System.Collections.Generic;
using System.Linq;
using Elvoro.AppDomain.Workspace.Items.Scenes.Data;
using Elvoro.Core.CommandCore;
using Elvoro.Core.CommandCore.Invalidation;
using Elvoro.Core.Ids;

namespace Elvoro.Commands.AppDomain.Beats;

/// <summary>
/// Removes a tag marker from one Scene's own row. Displaced references live on Scenes,
/// so markerboard deletion scrubs them sublevel-wide by building one of these per holder.
/// </summary>
public class RemoveSceneMarkerCommand : Command
{
    Func<SceneData> _resolveScene;
    MarkerId _markerId;
    readonly Guid _sceneId;
    /// <summary>The position the tag was removed from, so undo can splice it back in place.</summary>
    int _originalIndex;

    public RemoveSceneMarkerCommand(Func<SceneData> resolveScene, MarkerId markerId)
    {
        _resolveScene = resolveScene;
        _markerId = markerId;
        // The Guid is read once here, so the resolver must already return a scene when the command
        // is built.
        _sceneId = resolveScene().Id.Value;
        _originalIndex = -1;
    }

    public RemoveSceneMarkerCommand(SceneData scene, MarkerId markerId)
        : this(() => scene, markerId) { }

    /// <summary>Independent clone for shadow evaluation.</summary>
    protected override Command CreateShadowCommand()
    {
        // Works on a deep clone, so shadow evaluation never touches the live scene's row.
        var clone = _resolveScene().CloneDeep();
        return new RemoveSceneMarkerCommand(() => clone, _markerId);
    }

    public override ChangeSet DescribeChanges() =>
        ChangeSet.Create(EntityKinds.Scene, ChangeAspects.Metadata);

    protected override void ValidateAdmission()
    {
        base.ValidateAdmission();
        // Captured at admission rather than construction, so undo restores the position the tag
        // held just before execution.
        _originalIndex = _resolveScene().MarkerIds.IndexOf(_markerId);
    }

    protected override bool HasWork() => _resolveScene().MarkerIds.Contains(_markerId);

    protected override void DoExecute() => _resolveScene().MarkerIds.Remove(_markerId);

    protected override void DoUndo()
    {
        var markerIds = _resolveScene().MarkerIds;
        // Undo does nothing if the tag is already back in the row, so a repeated undo never leaves
        // a duplicate.
        if (markerIds.Contains(_markerId)) return;
        // A missing or stale index falls back to the end; the clamp keeps the insert inside the
        // current row when it has shrunk since execution.
        var insertAt = Math.Clamp(_originalIndex < 0 ? markerIds.Count : _originalIndex, 0, markerIds.Count);
        markerIds.Insert(insertAt, _markerId);
    }
}
