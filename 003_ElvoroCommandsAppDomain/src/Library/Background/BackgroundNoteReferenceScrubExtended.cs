/*
 * Extends the scrub and the count to many workspaces and, when given, to the Recycle Bin's scenes
 * and the scene instances captured by an undo history registry. Sources are visited in that order:
 * each workspace, then recycled scenes, then captured scenes. The count walks the same sources as
 * the command builder.
 */
using System.Collections.Generic;
using System.Linq;
using Elvoro.AppDomain.Library;
using Elvoro.AppDomain.Project;
using Elvoro.AppDomain.Workspace;
using Elvoro.AppDomain.Workspace.Items.Scenes.Data;
using Elvoro.Commands.AppDomain.Recycle;
using Elvoro.Core.CommandCore;
using Elvoro.Core.Ids;
using Elvoro.AppDomain.Project.Undo;

namespace Elvoro.Commands.AppDomain.Library.Background;

public static partial class BackgroundNoteReferenceScrub
{
    /// <summary>
    /// Builds scrub commands across every workspace, the Recycle Bin, and every
    /// captured scene in <paramref name="registry"/>.
    /// </summary>
    public static IEnumerable<Command> BuildScrubCommands(
        IEnumerable<WorkspaceManager> workspaces,
        LibraryManager library,
        IReadOnlyCollection<BackgroundNoteId> noteIds,
        RecycleBin? recycle = null,
        IUndoHistoryRegistry? registry = null)
    {
        // This method is an iterator, so this conversion and every scan below run only when the
        // result is enumerated, and run again on each new enumeration.
        HashSet<BackgroundNoteId> targets = noteIds as HashSet<BackgroundNoteId> ?? [.. noteIds];

        foreach (WorkspaceManager workspace in workspaces)
        {
            foreach (Command command in ScrubSceneReferences(workspace.GetAllSceneData(), targets))
            {
                yield return command;
            }
        }

        // A null recycle bin or registry leaves that source out.
        if (recycle is not null)
        {
            foreach (Command command in ScrubSceneReferences(RecycledSceneDataScan.AllSceneData(recycle), targets))
            {
                yield return command;
            }
        }

        if (registry is not null)
        {
            foreach (Command command in ScrubSceneReferences(
                registry.EnumerateCapturedInstances<SceneData>(),
                targets))
            {
                yield return command;
            }
        }
    }

    public static int CountReferences(
        IEnumerable<WorkspaceManager> workspaces,
        LibraryManager library,
        IReadOnlyCollection<BackgroundNoteId> noteIds,
        RecycleBin? recycle = null,
        IUndoHistoryRegistry? registry = null)
    {
        HashSet<BackgroundNoteId> targets = noteIds as HashSet<BackgroundNoteId> ?? [.. noteIds];

        // Each source is summed on its own, so a scene reached through two sources is counted
        // twice, just as the builder yields commands for it from both.
        int count = workspaces.Sum(workspace => CountSceneReferences(workspace.GetAllSceneData(), targets));

        if (recycle is not null)
        {
            count += CountSceneReferences(RecycledSceneDataScan.AllSceneData(recycle), targets);
        }

        if (registry is not null)
        {
            count += CountSceneReferences(registry.EnumerateCapturedInstances<SceneData>(), targets);
        }

        return count;
    }
}
