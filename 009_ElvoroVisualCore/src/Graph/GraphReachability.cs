/*
 * Computes reachable node sets by iterative depth-first walks over adjacency lists built from
 * caller-supplied edge selectors. The edge-list overloads build a from-to map, then run one
 * closure, intersect one closure per start, or walk forward and then backward from a single start.
 * The dictionary overload is the shared walk that the first two rely on.
 */
namespace Elvoro.VisualCore.Graph;

/// <summary>
/// Generic forward/backward closure over an explicit or adjacency edge set. The set form
/// serves the timeline, whose edges are not follow edges (set-generic, not
/// one-algorithm-one-meaning).
/// </summary>
public static class GraphReachability
{
    /// <summary>
    /// Returns the closure of all starts over the edges, and the starts themselves are always in
    /// the result even when no edge touches them.
    /// </summary>
    public static HashSet<T> ReachableFrom<TEdge, T>(IReadOnlyList<TEdge> edges,
        IEnumerable<T> starts, Func<TEdge, T> from, Func<TEdge, T> to)
    {
        // Duplicate edges leave repeated neighbours in a list, which is harmless because the walk
        // skips nodes already in the set.
        Dictionary<T, List<T>> adjacency = [];
        for (int index = 0; index < edges.Count; index++)
        {
            TEdge edge = edges[index];
            T fromWidget = from(edge);
            T toWidget = to(edge);

            if (!adjacency.TryGetValue(fromWidget, out List<T>? list))
            {
                list = adjacency[fromWidget] = [];
            }

            list.Add(toWidget);
        }

        return ReachableFrom(starts, adjacency);
    }

    /// <summary>
    /// The set reachable from <em>every</em> start, intersected — the contract of a fan-in
    /// node (a merge). Empty with no starts.
    /// </summary>
    public static HashSet<T> ReachableFromAll<TEdge, T>(IReadOnlyList<TEdge> edges,
        IReadOnlyCollection<T> starts, Func<TEdge, T> from, Func<TEdge, T> to)
    {
        if (starts.Count == 0)
        {
            return [];
        }

        Dictionary<T, List<T>> adjacency = [];
        for (int index = 0; index < edges.Count; index++)
        {
            TEdge edge = edges[index];
            T fromWidget = from(edge);
            T toWidget = to(edge);

            if (!adjacency.TryGetValue(fromWidget, out List<T>? list))
            {
                list = adjacency[fromWidget] = [];
            }

            list.Add(toWidget);
        }

        HashSet<T>? common = null;
        foreach (T start in starts)
        {
            // Each closure contains its own start, so with edges A→C, B→C and C→D and starts A and
            // B, the sets {A,C,D} and {B,C,D} intersect to {C,D}.
            HashSet<T> reached = ReachableFrom([start], adjacency);
            if (common is null)
            {
                common = reached;
            }
            else
            {
                common.IntersectWith(reached);
            }

            // Once the intersection is empty, no later start can refill it, so the loop stops.
            if (common.Count == 0)
            {
                break;
            }
        }

        return common ?? [];
    }

    /// <summary>
    /// The set reachable from <paramref name="start"/> along edges in either direction — its
    /// descendants and its ancestors (a hop over a contracted run crosses the run either way).
    /// </summary>
    public static HashSet<T> ReachableThrough<TEdge, T>(IReadOnlyList<TEdge> edges,
        T start, Func<TEdge, T> from, Func<TEdge, T> to)
    {
        Dictionary<T, List<T>> forward = [];
        Dictionary<T, List<T>> backward = [];
        foreach (TEdge edge in edges)
        {
            T fromWidget = from(edge);
            T toWidget = to(edge);
            if (!forward.TryGetValue(fromWidget, out List<T>? list))
            {
                list = forward[fromWidget] = [];
            }

            list.Add(toWidget);

            if (!backward.TryGetValue(toWidget, out List<T>? reverse))
            {
                reverse = backward[toWidget] = [];
            }

            reverse.Add(fromWidget);
        }

        // Both walks add to this one set, so a node found going forward is not pushed again by the
        // backward walk.
        HashSet<T> reached = [start];
        Walk(forward);
        // Directions are not mixed within a walk: with P→S and P→Q, starting at S reaches P but
        // not its sibling Q.
        Walk(backward);
        return reached;

        void Walk(Dictionary<T, List<T>> adj)
        {
            Stack<T> stack = new();
            stack.Push(start);
            while (stack.Count > 0)
            {
                T node = stack.Pop();
                if (adj.TryGetValue(node, out List<T>? neighbours))
                {
                    foreach (T next in neighbours)
                    {
                        if (reached.Add(next))
                        {
                            stack.Push(next);
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Stack-based depth-first closure in which a node is pushed only the first time it is added,
    /// so cycles terminate and each node's neighbours are scanned at most once.
    /// </summary>
    public static HashSet<T> ReachableFrom<T>(
        IEnumerable<T> starts, IReadOnlyDictionary<T, List<T>> adjacency)
    {
        HashSet<T> reachable = [];
        Stack<T> stack = new();
        foreach (T start in starts)
        {
            // Duplicate starts are pushed only once.
            if (reachable.Add(start))
            {
                stack.Push(start);
            }
        }

        while (stack.Count > 0)
        {
            T node = stack.Pop();
            // A node with no entry has no outgoing edges and ends its branch.
            if (adjacency.TryGetValue(node, out List<T>? neighbours))
            {
                foreach (T next in neighbours)
                {
                    if (reachable.Add(next))
                    {
                        stack.Push(next);
                    }
                }
            }
        }

        return reachable;
    }
}
