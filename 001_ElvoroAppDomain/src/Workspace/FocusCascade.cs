using Elvoro.VisualCore.Graph;

namespace Elvoro.AppDomain.Workspace;

/// <summary>
/// Which focuses go when focuses are removed: the removed ones, and every focus reachable from them
/// along connectors.
/// </summary>
public static class FocusCascade
{
    public static IReadOnlySet<Guid> ComputeCascadeSet(RootedFocusGraph graph, Guid targetFocusId) =>
        ComputeCascadeSet(graph, [targetFocusId]);

    public static IReadOnlySet<Guid> ComputeCascadeSet(RootedFocusGraph graph, IReadOnlyList<Guid> targetFocusIds)
    {
        ArgumentNullException.ThrowIfNull(graph);
        ArgumentNullException.ThrowIfNull(targetFocusIds);

        return ReachableFromTargets(graph, targetFocusIds);
    }

    /// <summary>Breadth-first along the edges from the targets, the targets included.</summary>
    private static HashSet<Guid> ReachableFromTargets(RootedFocusGraph graph, IReadOnlyList<Guid> targetFocusIds)
    {
        var reached = new HashSet<Guid>(targetFocusIds);
        ILookup<Guid, Guid> next = graph.Edges.ToLookup(edge => edge.FromId, edge => edge.ToId);
        var queue = new Queue<Guid>(reached);
        while (queue.Count > 0)
        {
            foreach (Guid target in next[queue.Dequeue()])
            {
                if (reached.Add(target))
                    queue.Enqueue(target);
            }
        }

        return reached;
    }
}
