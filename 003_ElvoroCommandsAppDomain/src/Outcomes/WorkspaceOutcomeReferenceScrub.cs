/*
 * Finds every consequence that points at a set of outcomes, in scenes and focus connectors, and
 * either builds removal commands for them or counts them. The search covers open workspaces and,
 * optionally, the recycle bin and undo history. Both public methods share two private scanners,
 * which walk their sources in a fixed order and yield each instance once by reference. Scenes are
 * also scanned in the recycle bin, but connectors only in workspaces and undo history.
 */
using System.Collections.Generic;
using System.Linq;
using Elvoro.AppDomain.Project;
using Elvoro.AppDomain.Project.Undo;
using Elvoro.AppDomain.Workspace;
using Elvoro.AppDomain.Workspace.Items.Focuses;
using Elvoro.AppDomain.Workspace.Items.Scenes.Data;
using Elvoro.AppDomain.Workspace.Managers;
using Elvoro.Commands.AppDomain.Recycle;
using Elvoro.Core.CommandCore;
using Elvoro.Core.CommandCore.Contiguous.Identity;
using Elvoro.Core.Ids;
using ConsequenceData = Elvoro.AppDomain.Workspace.Items.Consequences.ConsequenceData;

namespace Elvoro.Commands.AppDomain.Outcomes;

/// <summary>
/// Removes direct consequences on workspace scenes and connectors when deleting an outcome.
/// </summary>
public static class WorkspaceOutcomeReferenceScrub
{
    /// <summary>
    /// Builds scrub commands for each scene/connector that references any outcome in the set.
    /// </summary>
    public static IEnumerable<Command> BuildScrubCommands(
        IEnumerable<WorkspaceManager> workspaces,
        IReadOnlyCollection<OutcomeId> outcomeIds,
        RecycleBin? recycle = null,
        IUndoHistoryRegistry? undoHistoryRegistry = null)
    {
        // A caller's HashSet is reused as is, keeping its comparer. Any other collection is copied
        // so that lookups are constant time.
        HashSet<OutcomeId> targets = outcomeIds as HashSet<OutcomeId> ?? new HashSet<OutcomeId>(outcomeIds);
        // This method is an iterator, so nothing is scanned until the result is enumerated, and
        // the collected ids reflect state at that moment.
        foreach (SceneData scene in AllScenes(workspaces, recycle, undoHistoryRegistry))
        {
            // The collection is captured per iteration, so each command's resolver returns this
            // scene's collection even if the scene's property is reassigned later.
            var capturedConsequences = scene.Consequences;
            // The ids are materialized now. For targets {A} and consequences A, B, A, this gives
            // two ids and one command.
            List<Guid> ids = [.. scene.Consequences.Items
                .Where(consequence => targets.Contains(consequence.OutcomeId))
                .Select(consequence => consequence.Id.Value)];
            if (ids.Count > 0)
            {
                yield return new IdentityRemoveCommand<ConsequenceData>(() => capturedConsequences, ids);
            }
        }

        foreach (FocusConnect connector in AllConnectors(workspaces, undoHistoryRegistry))
        {
            var capturedConsequences = connector.Consequences;
            List<Guid> ids = [.. connector.Consequences.Items
                .Where(consequence => targets.Contains(consequence.OutcomeId))
                .Select(consequence => consequence.Id.Value)];
            if (ids.Count > 0)
            {
                yield return new IdentityRemoveCommand<ConsequenceData>(() => capturedConsequences, ids);
            }
        }
    }

    /// <summary>
    /// Counts direct references for co-edit dialog phrasing.
    /// </summary>
    public static int CountReferences(
        IEnumerable<WorkspaceManager> workspaces,
        IReadOnlyCollection<OutcomeId> outcomeIds,
        RecycleBin? recycle = null,
        IUndoHistoryRegistry? undoHistoryRegistry = null)
    {
        HashSet<OutcomeId> targets = outcomeIds as HashSet<OutcomeId> ?? new HashSet<OutcomeId>(outcomeIds);
        // The count matches the ids that BuildScrubCommands would collect, summed over scenes and
        // then over connectors.
        int scenes = AllScenes(workspaces, recycle, undoHistoryRegistry)
            .Sum(scene => scene.Consequences.Items.Count(consequence => targets.Contains(consequence.OutcomeId)));
        int connectors = AllConnectors(workspaces, undoHistoryRegistry)
            .Sum(connector => connector.Consequences.Items.Count(consequence => targets.Contains(consequence.OutcomeId)));
        return scenes + connectors;
    }

    private static IEnumerable<SceneData> AllScenes(
        IEnumerable<WorkspaceManager> workspaces,
        RecycleBin? recycle,
        IUndoHistoryRegistry? undoHistoryRegistry)
    {
        // Reference equality keeps distinct copies with equal ids as separate entries. The same
        // instance, reached through a workspace, the recycle bin or undo history, is yielded only
        // once.
        HashSet<SceneData> seen = new(ReferenceEqualityComparer.Instance);
        foreach (SceneData scene in workspaces.SelectMany(workspace => workspace.GetAllSceneData()))
        {
            if (seen.Add(scene))
            {
                yield return scene;
            }
        }

        if (recycle is not null)
        {
            foreach (SceneData scene in RecycledSceneDataScan.AllSceneData(recycle))
            {
                if (seen.Add(scene))
                {
                    yield return scene;
                }
            }
        }

        if (undoHistoryRegistry is not null)
        {
            foreach (SceneData scene in undoHistoryRegistry.EnumerateCapturedInstances<SceneData>())
            {
                if (seen.Add(scene))
                {
                    yield return scene;
                }
            }
        }
    }

    private static IEnumerable<FocusConnect> AllConnectors(
        IEnumerable<WorkspaceManager> workspaces,
        IUndoHistoryRegistry? undoHistoryRegistry)
    {
        // Focuses and connectors are deduplicated separately. A focus seen twice is skipped
        // entirely, and a connector reached from more than one focus is yielded only once.
        HashSet<Focus> seenFocuses = new(ReferenceEqualityComparer.Instance);
        HashSet<FocusConnect> seenConnectors = new(ReferenceEqualityComparer.Instance);
        foreach (Focus focus in workspaces.SelectMany(workspace => workspace.GetAllFocusesIncludingBackground()))
        {
            if (!seenFocuses.Add(focus))
            {
                continue;
            }

            foreach (FocusConnect connector in focus.Outgoing.Items)
            {
                if (seenConnectors.Add(connector))
                {
                    yield return connector;
                }
            }
        }

        if (undoHistoryRegistry is not null)
        {
            // Captured focuses not already seen contribute their outgoing connectors after the
            // workspace ones.
            foreach (Focus focus in undoHistoryRegistry.EnumerateCapturedInstances<Focus>())
            {
                if (!seenFocuses.Add(focus))
                {
                    continue;
                }

                foreach (FocusConnect connector in focus.Outgoing.Items)
                {
                    if (seenConnectors.Add(connector))
                    {
                        yield return connector;
                    }
                }
            }
        }
    }
}
