namespace XamlMcp.Agent.Hosting;

/// <summary>
/// Toolkit-neutral walk behind a change digest: maps every node under the roots, by identity,
/// to the facts a toolkit takes from it, stopping at a node limit.
/// </summary>
public static class TreeFingerprint
{
    /// <summary>Default node limit of one capture.</summary>
    public const int DefaultMaxNodes = 10_000;

    /// <summary>
    /// Walks the roots depth-first in pre-order. Each node's path is its parent's path, a
    /// <c>/</c>, and its own segment <c>Type[#Name][index]</c>, the index being its place
    /// among its siblings (roots carry theirs too).
    /// </summary>
    /// <returns>The facts by node (reference identity) and whether the limit cut the walk.</returns>
    public static (IReadOnlyDictionary<TNode, TFacts> Nodes, bool Truncated) Capture<TNode, TFacts>(
        IReadOnlyList<TNode> roots,
        Func<TNode, string?> name,
        Func<TNode, IReadOnlyList<TNode>> children,
        Func<TNode, string, string, string?, TFacts> facts,
        int maxNodes = DefaultMaxNodes)
        where TNode : class
    {
        ArgumentNullException.ThrowIfNull(roots);
        ArgumentNullException.ThrowIfNull(name);
        ArgumentNullException.ThrowIfNull(children);
        ArgumentNullException.ThrowIfNull(facts);

        var nodes = new Dictionary<TNode, TFacts>(ReferenceEqualityComparer.Instance);
        var pending = new Stack<(TNode Node, string ParentPath, int Index)>();
        for (int i = roots.Count - 1; i >= 0; i--)
        {
            pending.Push((roots[i], "", i));
        }

        while (pending.Count > 0)
        {
            var (node, parentPath, index) = pending.Pop();
            // A node reached twice (a root that is also another root's descendant) is kept once.
            if (nodes.ContainsKey(node))
            {
                continue;
            }

            if (nodes.Count >= maxNodes)
            {
                return (nodes, true);
            }

            string type = node.GetType().Name;
            string? nodeName = name(node);
            string path = parentPath + "/" + type + (nodeName is null ? "" : "#" + nodeName) + "[" + index + "]";
            nodes.Add(node, facts(node, path, type, nodeName));

            IReadOnlyList<TNode> nodeChildren = children(node);
            for (int i = nodeChildren.Count - 1; i >= 0; i--)
            {
                pending.Push((nodeChildren[i], path, i));
            }
        }

        return (nodes, false);
    }
}
