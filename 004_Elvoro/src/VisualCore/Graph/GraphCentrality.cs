namespace Elvoro.VisualCore.Graph;

/// <summary>
/// Structural-importance measures the design canvas sizes nodes by.
/// </summary>
public static class GraphCentrality
{
    /// <summary>
    /// Weighted degree per node (the sum of incident edge weights), normalized by the maximum so
    /// the result is 0..1. Edges whose endpoint indices fall outside the node range are skipped.
    /// </summary>
    public static double[] WeightedDegree(GraphEdge[] edges, int nodeCount)
    {
        // A negative count yields an empty array rather than an exception.
        double[] degree = new double[Math.Max(nodeCount, 0)];
        if (nodeCount <= 0)
        {
            return degree;
        }

        foreach (GraphEdge edge in edges)
        {
            if (edge.SourceIndex >= 0 && edge.SourceIndex < nodeCount
                && edge.TargetIndex >= 0 && edge.TargetIndex < nodeCount)
            {
                degree[edge.SourceIndex] += edge.Weight;
                degree[edge.TargetIndex] += edge.Weight;
            }
        }

        NormalizeToMax(degree);
        return degree;
    }

    /// <summary>
    /// Brandes betweenness centrality — how many shortest paths pass through each node — computed
    /// over the unweighted tie structure and normalized by the maximum.
    /// </summary>
    public static double[] Betweenness(GraphEdge[] edges, int nodeCount)
    {
        double[] centrality = new double[Math.Max(nodeCount, 0)];
        // With two or fewer nodes no node can lie strictly inside a shortest path between two
        // others, so every score stays zero.
        if (nodeCount <= 2)
        {
            return centrality;
        }

        List<int>[] adjacency = BuildAdjacency(edges, nodeCount);
        for (int source = 0; source < nodeCount; source++)
        {
            AccumulateFromSource(source, adjacency, nodeCount, centrality);
        }

        for (int index = 0; index < nodeCount; index++)
        {
            centrality[index] *= 0.5; // each unordered pair reached from both ends
        }

        NormalizeToMax(centrality);
        return centrality;
    }

    // Undirected, unweighted adjacency: Brandes itself treats the structure as unweighted (BFS
    // over neighbours), so any per-pair weighting would make numerators and denominators
    // different currencies.
    private static List<int>[] BuildAdjacency(GraphEdge[] edges, int nodeCount)
    {
        List<int>[] adjacency = new List<int>[nodeCount];
        for (int index = 0; index < nodeCount; index++)
        {
            adjacency[index] = [];
        }

        foreach (GraphEdge edge in edges)
        {
            // Self-loops are dropped, because they would add a node to its own BFS neighbours.
            // Duplicate edges are kept and count as extra parallel shortest paths.
            if (edge.SourceIndex < 0 || edge.SourceIndex >= nodeCount
                || edge.TargetIndex < 0 || edge.TargetIndex >= nodeCount
                || edge.SourceIndex == edge.TargetIndex)
            {
                continue;
            }

            adjacency[edge.SourceIndex].Add(edge.TargetIndex);
            adjacency[edge.TargetIndex].Add(edge.SourceIndex);
        }

        return adjacency;
    }

    // One Brandes single-source pass: BFS for path counts, then back-propagation of the pair
    // dependencies onto interior nodes' running centrality.
    private static void AccumulateFromSource(
        int source,
        List<int>[] adjacency,
        int nodeCount,
        double[] centrality)
    {
        var predecessors = new List<int>[nodeCount];
        double[] pathCount = new double[nodeCount];
        int[] distance = new int[nodeCount];
        double[] dependency = new double[nodeCount];
        for (int index = 0; index < nodeCount; index++)
        {
            predecessors[index] = [];
            distance[index] = -1;
        }

        pathCount[source] = 1;
        distance[source] = 0;
        var order = new List<int>(nodeCount);
        var queue = new Queue<int>();
        queue.Enqueue(source);
        while (queue.Count > 0)
        {
            int node = queue.Dequeue();
            order.Add(node);
            foreach (int neighbour in adjacency[node])
            {
                if (distance[neighbour] < 0)
                {
                    distance[neighbour] = distance[node] + 1;
                    queue.Enqueue(neighbour);
                }

                // This runs for newly found and already-queued neighbours alike, so every
                // shortest-path predecessor adds its count.
                if (distance[neighbour] == distance[node] + 1)
                {
                    pathCount[neighbour] += pathCount[node];
                    predecessors[neighbour].Add(node);
                }
            }
        }

        // Nodes are processed in reverse BFS order so a node's dependency is complete before it
        // propagates to its predecessors.
        for (int index = order.Count - 1; index >= 0; index--)
        {
            int node = order[index];
            foreach (int predecessor in predecessors[node])
            {
                dependency[predecessor] +=
                    pathCount[predecessor] / pathCount[node] * (1 + dependency[node]);
            }

            if (node != source)
            {
                centrality[node] += dependency[node];
            }
        }
    }

    private static void NormalizeToMax(double[] values)
    {
        double maximum = 0;
        foreach (double value in values)
        {
            if (value > maximum)
            {
                maximum = value;
            }
        }

        // If every value is zero, as with no edges, the array is left as it is rather than divided
        // by zero.
        if (maximum <= 0)
        {
            return;
        }

        for (int index = 0; index < values.Length; index++)
        {
            values[index] /= maximum;
        }
    }
}
