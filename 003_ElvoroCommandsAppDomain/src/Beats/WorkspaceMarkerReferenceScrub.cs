using System.Collections.Generic;
using System.Linq;
using Elvoro.AppDomain.Project;
using Elvoro.AppDomain.Project.Undo;
using Elvoro.AppDomain.Workspace;
using Elvoro.AppDomain.Workspace.Items.Scenes.Data;
using Elvoro.Commands.AppDomain.Recycle;
using Elvoro.Core.CommandCore;
using Elvoro.Core.Ids;

namespace Elvoro.Commands.AppDomain.Beats;

/// <summary>
/// Markers are local to one sublevel, but Scenes carry independent marker rows.
/// A true delete must scrub every live holder or a displaced reference could survive
/// under the deleted tag's Guid.
/// </summary>
public static class WorkspaceMarkerReferenceScrub
{
    /// <summary>
    /// Pure builder. Yields one removal command per Scene in the workspace whose marker row
    /// references the given tag.
    /// </summary>
    public static IEnumerable<Command> BuildScrubCommands(
        WorkspaceManager workspace, MarkerId markerId)
        => ScrubSceneReferences(workspace.GetAllSceneData(), markerId);

    static IEnumerable<Command> ScrubSceneReferences(
        IEnumerable<SceneData> scenes, MarkerId markerId)
    {
        foreach (var scene in scenes)
        {
            // Scenes without the tag get no command, so the result is empty when nothing
            // references the marker.
            if (!scene.MarkerIds.Contains(markerId)) continue;
            // Each command holds its own scene in its resolver instead of looking it up again
            // later.
            var capturedScene = scene; // closure safety
            yield return new RemoveSceneMarkerCommand(() => capturedScene, markerId);
        }
    }

    /// <summary>Number of Scenes in this workspace whose marker row references the given tag.</summary>
    public static int CountReferences(WorkspaceManager workspace, MarkerId markerId)
        => workspace.GetAllSceneData().Count(scene => scene.MarkerIds.Contains(markerId));

    /// <summary>
    /// Sublevel-wide equivalent. <paramref name="recycle"/> and <paramref name="registry"/> are
    /// non-workspace Scene holders that can still reference a sublevel marker; when supplied,
    /// their Scenes are scrubbed as well.
    /// </summary>
    public static IEnumerable<Command> BuildScrubCommands(
        IEnumerable<WorkspaceManager> workspaces,
        MarkerId markerId,
        RecycleBin? recycle = null,
        IUndoHistoryRegistry? registry = null)
    {
        // The sequence is lazy, so scenes are scanned only as commands are consumed; each holder
        // is scanned only once.
        foreach (var workspace in workspaces)
            foreach (var command in BuildScrubCommands(workspace, markerId))
                yield return command;

        // A null recycle bin or undo registry is skipped, leaving a workspace-only scrub.
        if (recycle != null)
            foreach (var command in ScrubSceneReferences(
                RecycledSceneDataScan.AllSceneData(recycle), markerId))
                yield return command;
        // Scenes held in undo history are scrubbed too, so an undo cannot bring back a reference
        // to the deleted tag.
        if (registry != null)
            foreach (var command in ScrubSceneReferences(
                registry.EnumerateCapturedInstances<SceneData>(), markerId))
                yield return command;
    }

    /// <summary>Sublevel-wide reference count, including the non-workspace Scene holders.</summary>
    public static int CountReferences(
        IEnumerable<WorkspaceManager> workspaces,
        MarkerId markerId,
        RecycleBin? recycle = null,
        IUndoHistoryRegistry? registry = null)
    {
        // Counts scenes, not occurrences, and checks the same holders in the same order as the
        // builder, so it matches the number of commands built.
        var count = workspaces.Sum(workspace => CountReferences(workspace, markerId));
        if (recycle != null)
            count += RecycledSceneDataScan.AllSceneData(recycle)
                .Count(scene => scene.MarkerIds.Contains(markerId));
        if (registry != null)
            count += registry.EnumerateCapturedInstances<SceneData>()
                .Count(scene => scene.MarkerIds.Contains(markerId));
        return count;
    }
}
