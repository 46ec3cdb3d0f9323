/*
 * Builds a cascade purge command for the recycle-bin entries marked for destruction. The project
 * overload wraps each project part in a lambda and forwards to the resolver overload. That
 * overload reads the marked ids once, at build time, and returns null when there are none, so
 * callers must check for null before running the result. Workspaces, library, map and corkboard
 * are resolved lazily through the lambdas.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Elvoro.AppDomain;
using Elvoro.AppDomain.Corkboard;
using Elvoro.AppDomain.Library;
using Elvoro.AppDomain.Map;
using Elvoro.AppDomain.Project;
using Elvoro.AppDomain.Project.Undo;
using Elvoro.AppDomain.Workspace;
using Elvoro.Core.Support.Exceptions;

namespace Elvoro.Commands.AppDomain.Recycle.Library;

public static class PendingRecycleDestruction
{
    public static CascadePurgeRecyclablesCommand Build(ProjectManager project)
    {
        ArgumentNullException.ThrowIfNull(project);

        return Build(
            () => from entry in project.Workspaces select entry.Workspace,
            () => project.LibraryManager,
            () => project.LibraryRecycleBin,
            () => project.Map,
            project.UndoHistory,
            () => project.Corkboard);
    }

    public static CascadePurgeRecyclablesCommand Build(
        Func<IEnumerable<WorkspaceManager>> resolveWorkspaces,
        Func<LibraryManager> resolveLibrary,
        Func<RecycleBin> resolveRecycle,
        Func<MapManager> resolveMap = null,
        IUndoHistoryRegistry undoHistoryRegistry = null,
        Func<CorkboardManager> resolveCorkboard = null)
    {
        ArgumentNullException.ThrowIfNull(resolveWorkspaces);
        ArgumentNullException.ThrowIfNull(resolveLibrary);
        ArgumentNullException.ThrowIfNull(resolveRecycle);

        // ToList copies the marked ids now, so later changes to the bin's marked set do not change
        // which ids the command purges.
        List<Guid> pendingIds = resolveRecycle().MarkedForDestructionIds.ToList();

        if (pendingIds.Count == 0) return null;

        // The metric registry is reached through the library resolver on each call rather than
        // captured, so it follows whatever library the resolver returns.
        return new CascadePurgeRecyclablesCommand(
            resolveWorkspaces,
            resolveLibrary,
            () => resolveLibrary().MetricRegistry,
            resolveRecycle,
            pendingIds,
            resolveMap,
            undoHistoryRegistry,
            resolveCorkboard);
    }
}
