/*
 * Finds scenes in one workspace whose attached background-note ids include any of the given ids,
 * and returns either removal commands or a count. Both entry points turn the ids into a hash set
 * and pass it to private helpers, which the other part of this partial class reuses for more scene
 * sources.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Elvoro.AppDomain.Library;
using Elvoro.AppDomain.Workspace;
using Elvoro.AppDomain.Workspace.Items.Scenes.Data;
using Elvoro.Core.CommandCore;
using Elvoro.Core.Ids;

namespace Elvoro.Commands.AppDomain.Library.Background;

public static partial class BackgroundNoteReferenceScrub
{
    public static IEnumerable<Command> BuildScrubCommands(
        WorkspaceManager workspace,
        LibraryManager library,
        IReadOnlyCollection<BackgroundNoteId> noteIds)
    {
        // Reuses the caller's set when it already is a hash set; otherwise copies the ids so each
        // lookup is constant-time.
        HashSet<BackgroundNoteId> targets = noteIds as HashSet<BackgroundNoteId> ?? [.. noteIds];

        return ScrubSceneReferences(workspace.GetAllSceneData(), targets);
    }

    private static IEnumerable<Command> ScrubSceneReferences(
        IEnumerable<SceneData> scenes,
        HashSet<BackgroundNoteId> targets)
    {
        foreach (SceneData scene in scenes)
        {
            SceneData capturedScene = scene;

            // ToList gathers the matches first, so the attached list can change while the sequence
            // is still being read. A scene holding [n1, n2, n3] with targets {n1, n3} yields two
            // commands.
            foreach (BackgroundNoteId noteId in scene.AttachedNoteIds.Where(targets.Contains).ToList())
            {
                yield return new RemoveSceneAttachedNoteCommand(() => capturedScene, noteId);
            }
        }
    }

    public static int CountReferences(
        WorkspaceManager workspace,
        LibraryManager library,
        IReadOnlyCollection<BackgroundNoteId> noteIds)
    {
        HashSet<BackgroundNoteId> targets = noteIds as HashSet<BackgroundNoteId> ?? [.. noteIds];

        return CountSceneReferences(workspace.GetAllSceneData(), targets);
    }

    private static int CountSceneReferences(
        IEnumerable<SceneData> scenes,
        HashSet<BackgroundNoteId> targets) =>
        scenes.Sum(scene => scene.AttachedNoteIds.Count(targets.Contains));
}
