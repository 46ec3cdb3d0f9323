/*
 * Turns a drag of one workspace onto another into a reorder command on the current project.
 * CanReorder and Reorder both go through ResolveMove, so a drop is offered only when a command
 * would be built. Reorder passes that command to the injected executor and returns the executor's
 * result. The project is resolved again on each call.
 */
using System;
using System.Collections.Generic;
using Elvoro.AppDomain.Project;
using Elvoro.AvaloniaUI.Shared.Reordering;
using Elvoro.Commands.AppDomain.Project;
using Elvoro.Core.CommandCore;
using Elvoro.Core.DomainLogic.OrchestratorMutation.ContiguousOrchestrators;

namespace Elvoro.AvaloniaUI.Shell;

internal sealed class BooksWorkspaceReorderTarget : IReorderTarget
{
    private readonly Func<ProjectManager> _resolveProject;
    private readonly Func<Command, bool> _executeCommand;

    public BooksWorkspaceReorderTarget(Func<ProjectManager> resolveProject, Func<Command, bool> executeCommand)
    {
        _resolveProject = resolveProject ?? throw new ArgumentNullException(nameof(resolveProject));
        _executeCommand = executeCommand ?? throw new ArgumentNullException(nameof(executeCommand));
    }

    /// <summary>
    /// Allowed exactly when <see cref="Reorder"/> would build a command.
    /// </summary>
    public bool CanReorder(IReadOnlyList<Guid> draggedIds, Guid targetId, ReorderPlacement placement)
        => ResolveMove(draggedIds, targetId, placement) is not null;

    public bool Reorder(IReadOnlyList<Guid> draggedIds, Guid targetId, ReorderPlacement placement)
        => ResolveMove(draggedIds, targetId, placement) is var (dragged, newIndex)
            && _executeCommand(new ReorderProjectWorkspaceCommand(_resolveProject(), dragged, newIndex));

    private (Guid Dragged, int NewIndex)? ResolveMove(IReadOnlyList<Guid> draggedIds, Guid targetId, ReorderPlacement placement)
    {
        // Multi-item drags and drops into a workspace are not single moves, so they are refused
        // here.
        if (draggedIds.Count != 1 || placement == ReorderPlacement.Into)
            return null;

        var workspaces = _resolveProject().Workspaces;
        var fromIndex = IndexOf(workspaces, draggedIds[0]);
        var toIndex = IndexOf(workspaces, targetId);
        if (fromIndex < 0 || toIndex < 0)
            return null;

        // Before maps to the gap ahead of the target and After to the gap behind it; for example,
        // dropping after index 2 gives gap 3.
        var rawGap = toIndex + (placement == ReorderPlacement.After ? 1 : 0);
        var newIndex = DropIndexMath.GapToSlot(rawGap, fromIndex);
        // A drop that resolves to the dragged item's own slot yields null, so no no-op command
        // runs and CanReorder reports false.
        return newIndex == fromIndex ? null : (draggedIds[0], newIndex);
    }

    private static int IndexOf(IReadOnlyList<ProjectWorkspace> workspaces, Guid id)
    {
        for (var i = 0; i < workspaces.Count; i++)
        {
            if (workspaces[i].Id == id)
                return i;
        }

        // Returning -1 makes ResolveMove refuse ids that are not in the workspace list.
        return -1;
    }
}
