using System;
using Elvoro.AppDomain.Workspace.Items.Scenes.Presentation;
using Elvoro.AppDomain.Workspace.Managers;
using Elvoro.Core.CommandCore;
using Elvoro.Core.CommandCore.Invalidation;
using Elvoro.Core.Support.Exceptions;
using Elvoro.Core.Support.Interfaces.Collections.Contiguous;

namespace Elvoro.Commands.AppDomain.Workspace.Scenes.WorkspaceScenes.FocusLevel;

/// <summary>
/// Resizes a workspace scene in focus by replacing it on the scene track with a copy
/// carrying the new start and length. Undo restores the previous start and length.
/// </summary>
public class ResizeSceneCommand(
    Func<Focus> resolveFocus,
    Core.Ids.WorkspaceSceneId sceneId,
    int newStart,
    int newLength,
    ISpaceHolder timestamps
) : Command
{
    public override string DisplayLabel => "Resize scene";

    protected override void ValidateResolution()
    {
        // The scene being resized must be present in the focus at resolution time.
        _ = resolveFocus().Scenes.GetById(sceneId.Value);
    }

    /// <summary>
    /// Captures the old start and length here, so undo and HasWork depend on admission having run
    /// first.
    /// </summary>
    protected override void ValidateAdmission()
    {
        var focus = resolveFocus();
        // A track without a resize policy rejects every resize, even one that leaves the size
        // unchanged.
        if (focus.Scenes.ItemResizePolicy == null)
        {
            throw new HighLevelValidateException("Scene track does not support resizing.");
        }

        var scene = focus.Scenes.GetById(sceneId.Value);

        // Re-check the scene's allowed length against the policy before applying.
        if (!scene.AllowSize(newLength))
        {
            throw new HighLevelValidateException("Scene length is outside the allowed range.");
        }

        _oldStart = scene.Start;
        _oldLength = scene.Length;
    }

    /// <summary>
    /// Skips the command when neither start nor length changes, so a no-op resize adds no undo
    /// step.
    /// </summary>
    protected override bool HasWork() => _oldStart != newStart || _oldLength != newLength;

    protected override void DoExecute()
    {
        var track = resolveFocus().Scenes;
        var existing = track.GetById(sceneId.Value);
        // The scene is replaced rather than changed in place, so the track gets the new copy
        // through Replace with the timestamps.
        track.Replace(existing, existing.WithStart(newStart).WithLength(newLength), timestamps);
    }

    protected override void DoUndo()
    {
        var track = resolveFocus().Scenes;
        var existing = track.GetById(sceneId.Value);
        // Undo looks the scene up again by id, because the instance found at execute time was
        // replaced.
        track.Replace(existing, existing.WithStart(_oldStart).WithLength(_oldLength), timestamps);
    }

    protected override Command CreateShadowCommand()
    {
        // Re-state around the cloned focus; since DoExecute resolves fresh each time,
        // shadow execution writes its new values onto the clone rather than the live focus.
        var focusClone = resolveFocus().CloneShallow();
        return new ResizeSceneCommand(
            () => focusClone,
            sceneId,
            newStart,
            newLength,
            timestamps
        );
    }

    private int _oldLength;
    private int _oldStart;
}
