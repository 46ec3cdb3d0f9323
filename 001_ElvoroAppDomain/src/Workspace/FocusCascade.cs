using Elvoro.VisualCore.Graph;

namespace Elvoro.AppDomain.Workspace;

/// <summary>
/// Which focuses go when focuses are removed: the removed ones, and every focus the story root
/// reached before that it no longer reaches afterwards. Focuses the root never reached (background
/// focuses) stay.
/// </summary>
public static class FocusCascade
{
    public static IReadOnlySet<Guid> ComputeCascadeSet(RootedFocusGraph graph, Guid targetFocusId) =>
        ComputeCascadeSet(graph, [targetFocusId]);

    public static IReadOnlySet<Guid> ComputeCascadeSet(RootedFocusGraph graph, IReadOnlyList<Guid> targetFocusIds)
    {
        ArgumentNullException.ThrowIfNull(graph);
        ArgumentNullException.ThrowIfNull(targetFocusIds);

        var doomed = new HashSet<Guid>(targetFocusIds);
        HashSet<Guid> before = ReachableFromRoot(graph, new HashSet<Guid>());
        HashSet<Guid> after = ReachableFromRoot(graph, doomed);
        foreach (Guid focusId in before)
        {
            if (!after.Contains(focusId))
                doomed.Add(focusId);
        }

        return doomed;
    }

    /// <summary>Breadth-first along the edges from the root, never entering an excluded focus.</summary>
    private static HashSet<Guid> ReachableFromRoot(RootedFocusGraph graph, IReadOnlySet<Guid> excluded)
    {
        var reached = new HashSet<Guid>();
        if (graph.RootFocusId is not { } root || excluded.Contains(root))
            return reached;

        ILookup<Guid, Guid> next = graph.Edges.ToLookup(edge => edge.FromId, edge => edge.ToId);
        var queue = new Queue<Guid>();
        reached.Add(root);
        queue.Enqueue(root);
        while (queue.Count > 0)
        {
            foreach (Guid target in next[queue.Dequeue()])
            {
                if (!excluded.Contains(target) && reached.Add(target))
                    queue.Enqueue(target);
            }
        }

        return reached;
    }
}
