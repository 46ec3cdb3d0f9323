using System;
using System.Collections.Generic;
using System.Linq;
using Elvoro.AppDomain.Workspace.Items.Scenes.Data;
using Elvoro.AppDomain.Workspace.Items.Scenes.Presentation;
using Elvoro.Core.CommandCore;
using Elvoro.Core.CommandCore.Segment;
using Elvoro.Core.Structures.Tracks;

namespace Elvoro.Commands.AppDomain.Workspace.Scenes.WorkspaceScenes.FocusLevel;

/// <summary>
/// Removes specified scenes from a scene track by their ids. Undo restores every removed
/// scene that is not already present with the same scene, start and length, keeping the
/// original ids through the round trip.
/// </summary>
internal sealed class WorkspaceSceneRemoveCommand(
    Func<SegmentTrack<WorkspaceScene>> resolveTrack,
    IReadOnlyList<Guid> sceneIds
) : SegmentRemoveCommand<WorkspaceScene>(resolveTrack, sceneIds)
{
    protected override Command CreateShadowCommand()
    {
        var trackClone = _resolveTrack().CloneShallow();
        return new WorkspaceSceneRemoveCommand(() => trackClone, _sceneIds);
    }

    protected override void DoUndo()
    {
        var track = _resolveTrack();
        // Only scenes not already back on the track are restored, so running undo twice or undoing
        // after a matching re-add does not add a duplicate.
        var cardsToRestore = RemovedItems
            .Where(card => !IsAlreadyRestored(track, card))
            .ToList();

        if (cardsToRestore.Count > 0)
        {
            // Skipped when nothing is left to restore, so an empty AddRange is never called.
            track.AddRange(cardsToRestore);
        }
    }

    /// <summary>
    /// A scene counts as restored only if the same id holds the same scene at the same start and
    /// length; an id reused for a different scene still gets restored.
    /// </summary>
    private static bool IsAlreadyRestored(SegmentTrack<WorkspaceScene> track, WorkspaceScene card)
    {
        if (!track.Contains(card.Id.Value))
        {
            return false;
        }

        // Contains has passed, so the single-id lookup returns exactly one item.
        var existing = (track.GetItems([card.Id.Value])[0]);
        return existing.Scene.Data.Id == card.Scene.Data.Id &&
               existing.Start == card.Start &&
               existing.Length == card.Length;
    }

    private readonly Func<SegmentTrack<WorkspaceScene>> _resolveTrack = resolveTrack;
    private readonly IReadOnlyList<Guid> _sceneIds = sceneIds;
}
