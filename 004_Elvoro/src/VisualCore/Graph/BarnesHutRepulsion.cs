namespace Elvoro.VisualCore.Graph;

/// <summary>
/// O(n log n) approximate node repulsion (Barnes–Hut quadtree). Each node's net repulsion from
/// all other nodes is expressed as the repulsion from aggregate charges at quadtree cells, with
/// cells nested within a Barnes-Hut collapse when their size/distance ratio is below the
/// configured opening angle (<c>theta</c>) — a tunable approximation where typical values of
/// ~0.5–0.8 trade modest accuracy for meaningfully fewer pair evaluations. The design-canvas
/// alternative to pairwise O(n²) repulsion above an inflection point around a hundred nodes.
/// </summary>
public static class BarnesHutRepulsion
{
    /// <summary>
    /// Coincident points (identical position, e.g. fresh seeds) are classified by a descent
    /// that never splits identical points across quadrants; the depth cap ensures termination,
    /// giving such nodes the same summed repulsion as the pairwise path.
    /// </summary>
    private const int MaxDepth = 24;
    private const double MinDistanceSquared = 0.0001;

    private sealed class QuadNode
    {
        public double CentroidX;
        public double CentroidY;
        public int Count;
        public double Size;
        public int BodyIndex = -1;
        public int[]? Bucket;
        public QuadNode[]? Children;
    }

    /// <summary>
    /// Accumulates, for each node, the per-step quadtree repulsion force into
    /// <paramref name="forcesX"/>/<paramref name="forcesY"/> (same direction as the pairwise
    /// repulsion term: away from aggregate mass), scaled by
    /// <paramref name="scaledRepulsion"/>.
    /// </summary>
    public static void Accumulate(
        GraphNode[] nodes,
        double scaledRepulsion,
        double theta,
        double[] forcesX,
        double[] forcesY)
    {
        int count = nodes.Length;
        // With fewer than two nodes there is no pair to repel, and the bounding-box scan below
        // would leave the extremes at their sentinels.
        if (count < 2)
        {
            return;
        }

        int[] all = new int[count];
        for (int i = 0; i < count; i++)
        {
            all[i] = i;
        }

        // Bounding square covering all points, slightly inflated so a point on an edge buckets
        // cleanly and strict half-open quadrant splitting always makes progress.
        double minX = double.MaxValue, minY = double.MaxValue;
        double maxX = double.MinValue, maxY = double.MinValue;
        foreach (GraphNode node in nodes)
        {
            if (node.X < minX) minX = node.X;
            if (node.Y < minY) minY = node.Y;
            if (node.X > maxX) maxX = node.X;
            if (node.Y > maxY) maxY = node.Y;
        }

        // The region is square, using the larger extent, so every child cell is also square and
        // Size alone gives the opening test.
        double size = Math.Max(maxX - minX, maxY - minY);
        // If all points coincide or lie within one unit, a size of zero would make every split
        // degenerate, so a floor of 1 keeps cells non-empty.
        if (size < 1)
        {
            size = 1;
        }

        // Inflating the size keeps the max-coordinate points strictly inside the far half-open
        // boundary.
        size *= 1.001;
        QuadNode root = Build(all, nodes, minX, minY, size, 0);
        double thetaSquared = theta * theta;

        for (int i = 0; i < count; i++)
        {
            AccumulateForNode(root, nodes, i, scaledRepulsion, thetaSquared, forcesX, forcesY);
        }
    }

    private static QuadNode Build(
        int[] indices,
        GraphNode[] nodes,
        double minX,
        double minY,
        double size,
        int depth)
    {
        var quad = new QuadNode
        {
            Size = size,
            Count = indices.Length,
        };

        double sumX = 0, sumY = 0;
        foreach (int index in indices)
        {
            sumX += nodes[index].X;
            sumY += nodes[index].Y;
        }

        // Build is called only with a non-empty array: the root holds at least two indices and
        // children are built only for buckets with Count > 0. The division is therefore never by
        // zero.
        quad.CentroidX = sumX / indices.Length;
        quad.CentroidY = sumY / indices.Length;

        if (indices.Length == 1)
        {
            quad.BodyIndex = indices[0];
            return quad;
        }

        // Past the depth cap, the remaining points, which may be coincident, are kept as a bucket
        // and later handled pairwise.
        if (depth >= MaxDepth)
        {
            quad.Bucket = indices;
            return quad;
        }

        double centerX = minX + size / 2;
        double centerY = minY + size / 2;
        var buckets = new List<int>[4];
        foreach (int index in indices)
        {
            // The child index uses bit 0 for the right half and bit 1 for the lower half. The
            // childMin offsets below decode the same bits, so the two mappings must stay in step.
            int child = (nodes[index].X < centerX ? 0 : 1) + (nodes[index].Y < centerY ? 0 : 2);
            (buckets[child] ??= []).Add(index);
        }

        quad.Children = new QuadNode[4];
        double half = size / 2;
        for (int child = 0; child < 4; child++)
        {
            if (buckets[child] is { Count: > 0 } bucket)
            {
                double childMinX = minX + ((child & 1) * half);
                double childMinY = minY + (((child >> 1) & 1) * half);
                quad.Children[child] = Build(bucket.ToArray(), nodes, childMinX, childMinY, half, depth + 1);
            }
        }

        return quad;
    }

    private static void AccumulateForNode(
        QuadNode node,
        GraphNode[] nodes,
        int i,
        double scaledRepulsion,
        double thetaSquared,
        double[] forcesX,
        double[] forcesY)
    {
        if (node.Children is null)
        {
            if (node.Bucket is { } bucket)
            {
                foreach (int other in bucket)
                {
                    if (other != i)
                    {
                        ApplyPair(nodes, i, other, scaledRepulsion, forcesX, forcesY);
                    }
                }

                return;
            }

            // A leaf holding the query node itself contributes nothing. A self-pair at the clamped
            // distance would otherwise push it.
            if (node.BodyIndex != i)
            {
                ApplyPair(nodes, i, node.BodyIndex, scaledRepulsion, forcesX, forcesY);
            }

            return;
        }

        double dx = node.CentroidX - nodes[i].X;
        double dy = node.CentroidY - nodes[i].Y;
        double distanceSquared = (dx * dx) + (dy * dy);
        // Clamping the squared distance keeps a node that sits on a centroid from dividing by
        // zero.
        if (distanceSquared < MinDistanceSquared)
        {
            distanceSquared = MinDistanceSquared;
        }

        // This is the opening test Size/distance < theta, compared squared to avoid a square root.
        // A cell containing node i can still pass it when it is small and far from i's own
        // position. That skews only its own, very small, self-contribution.
        if (node.Size * node.Size < thetaSquared * distanceSquared)
        {
            ApplyAggregate(
                nodes, i, node.CentroidX, node.CentroidY, node.Count,
                distanceSquared, scaledRepulsion, forcesX, forcesY);
        }
        else
        {
            foreach (QuadNode? child in node.Children)
            {
                if (child is not null)
                {
                    AccumulateForNode(child, nodes, i, scaledRepulsion, thetaSquared, forcesX, forcesY);
                }
            }
        }
    }

    private static void ApplyPair(
        GraphNode[] nodes,
        int i,
        int j,
        double scaledRepulsion,
        double[] forcesX,
        double[] forcesY)
    {
        double deltaX = nodes[j].X - nodes[i].X;
        double deltaY = nodes[j].Y - nodes[i].Y;
        double distanceSquared = (deltaX * deltaX) + (deltaY * deltaY);
        if (distanceSquared < MinDistanceSquared)
        {
            distanceSquared = MinDistanceSquared;
        }

        ApplyForce(i, deltaX, deltaY, distanceSquared, scaledRepulsion, forcesX, forcesY);
    }

    private static void ApplyAggregate(
        GraphNode[] nodes,
        int i,
        double centroidX,
        double centroidY,
        int charge,
        double distanceSquared,
        double scaledRepulsion,
        double[] forcesX,
        double[] forcesY)
    {
        double deltaX = centroidX - nodes[i].X;
        double deltaY = centroidY - nodes[i].Y;
        // A cell acts as a single charge equal to its node count, placed at the centroid of its
        // positions. Node mass does not enter.
        ApplyForce(i, deltaX, deltaY, distanceSquared, charge * scaledRepulsion, forcesX, forcesY);
    }

    private static void ApplyForce(
        int i,
        double deltaX,
        double deltaY,
        double distanceSquared,
        double scaledRepulsion,
        double[] forcesX,
        double[] forcesY)
    {
        double distance = Math.Sqrt(distanceSquared);
        // The magnitude is k/d², so despite the name the direction uses delta/d. The net effect is
        // k·delta/d³. The subtraction points the force away from the other mass.
        double invDistanceCubed = scaledRepulsion / distanceSquared;
        forcesX[i] -= invDistanceCubed * deltaX / distance;
        forcesY[i] -= invDistanceCubed * deltaY / distance;
    }
}
