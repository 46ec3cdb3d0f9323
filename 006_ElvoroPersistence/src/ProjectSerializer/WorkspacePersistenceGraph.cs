/*
 * Flattens a project's workspaces into lists of focuses, scenes and focus connections. AllFocuses
 * walks each workspace's lanes and then its background lanes. The other two methods build on
 * AllFocuses, so each of their calls walks all workspaces again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Elvoro.AppDomain.Project;
using Elvoro.AppDomain.Workspace.Items.Focuses;
using Elvoro.AppDomain.Workspace.Items.Scenes.Presentation;
using Elvoro.AppDomain.Workspace.Managers;
using Elvoro.Core.Ids;

namespace Elvoro.Persistence.ProjectSerializer;

internal static class WorkspacePersistenceGraph
{
    internal static IReadOnlyList<Focus> AllFocuses(ProjectManager project)
    {
        ArgumentNullException.ThrowIfNull(project);
        // Each result passes through ReferenceIdentityTraversal.Distinct, keyed by the id value
        // and given a label that names the item kind.
        return [.. ReferenceIdentityTraversal.Distinct(project.Workspaces.SelectMany(entry => entry.Workspace.Lanes.Items.Concat(entry.Workspace.BackgroundLanes.Items)).SelectMany(lane => lane.Focuses.Items), focus => focus.Id.Value, "focus")];
    }

    internal static IReadOnlyList<WorkspaceScene> AllScenes(ProjectManager project)
    {
        ArgumentNullException.ThrowIfNull(project);
        return [.. ReferenceIdentityTraversal.Distinct(AllFocuses(project).SelectMany(focus => focus.Scenes.Items), scene => scene.Id.Value, "workspace scene")];
    }

    internal static IReadOnlyList<FocusConnect> AllConnections(ProjectManager project)
    {
        ArgumentNullException.ThrowIfNull(project);
        // Only Outgoing lists are read, so each connection is reached from the focus it leaves.
        return [.. ReferenceIdentityTraversal.Distinct(AllFocuses(project).SelectMany(focus => focus.Outgoing.Items), connection => connection.Id.Value, "focus connection")];
    }
}
