/*
 * Provides stateless steps of a force-directed layout tick. The Accumulate methods only add into
 * caller-owned forcesX/forcesY arrays indexed like nodes, so the caller must clear those arrays
 * before each tick. ScaleForcesByAlpha then scales the summed forces, and IntegrateAndClamp turns
 * them into new velocities and positions written back into the nodes. AccumulateCollisionForces
 * also keeps a node ordering in the caller's scratch array between calls, so that array must start
 * out as a permutation of node indexes.
 */
namespace Elvoro.VisualCore.Graph;

/// <summary>
/// Pure stateless force contribution functions for the graph layout simulation.
/// </summary>
public static class GraphForces
{
    /// <summary>
    /// Floor and range map edge weight onto a rest-length factor of 0.5 + 0.5·weight.
    /// </summary>
    private const double RestLengthWeightFloor = 0.5;
    private const double RestLengthWeightRange = 0.5;
    /// <summary>
    /// Below this separation the unit direction would divide by nearly zero, so such pairs get no
    /// spring force.
    /// </summary>
    private const double MinSpringDistance = 0.001;

    /// <summary>
    /// Degree-scaled repulsion constant: <c>repulsionConstant / sqrt(nodeCount)</c>.
    /// </summary>
    /// <remarks>
    /// A count of one or less returns the raw constant unchanged.
    /// </remarks>
    public static double ScaledRepulsion(int nodeCount, double repulsionConstant)
    {
        // Example for the general case: a constant of 400 with 16 nodes gives 100.
        if (nodeCount <= 1)
        {
            return repulsionConstant;
        }

        return repulsionConstant / Math.Sqrt(nodeCount);
    }

    /// <summary>
    /// Adds spring pull forces for every edge.
    /// </summary>
    /// <remarks>
    /// Spring stiffness and rest length are constant; only the per-edge rest-length adjustment
    /// varies with the edge weight.
    /// </remarks>
    public static void AccumulateSpringForces(
        GraphNode[] nodes,
        GraphEdge[] edges,
        in GraphSimSettings settings,
        double[] forcesX,
        double[] forcesY)
    {
        var n = nodes.Length;

        foreach (var edge in edges)
        {
            var i = edge.SourceIndex;
            var j = edge.TargetIndex;
            // Edges with an out-of-range endpoint are skipped silently rather than throwing.
            if (i < 0 || i >= n || j < 0 || j >= n) continue;

            var dx = nodes[j].X - nodes[i].X;
            var dy = nodes[j].Y - nodes[i].Y;
            var dist = Math.Sqrt((dx * dx) + (dy * dy));
            if (dist < MinSpringDistance) continue;

            // Weight 0 halves the rest length, weight 1 keeps it, and weight 2 makes it 1.5 times
            // as long.
            var weightedRestLength = settings.SpringRestLength *
                                   (RestLengthWeightFloor +
                                    (edge.Weight * RestLengthWeightRange));
            var displacement = dist - weightedRestLength;

            // A stretched spring pulls the ends together and a compressed one pushes them apart.
            // Example: rest 100, weight 1, distance 150, stiffness 0.1 gives a force of 5 along
            // the source-to-target unit vector.
            var force = settings.SpringStiffness * displacement;
            var fx = force * dx / dist;
            var fy = force * dy / dist;

            // Equal and opposite contributions keep each edge's net force zero.
            forcesX[i] += fx;
            forcesY[i] += fy;
            forcesX[j] -= fx;
            forcesY[j] -= fy;
        }
    }

    /// <summary>
    /// Adds cluster attractor forces pulling each group's centroid toward its anchor.
    /// </summary>
    public static void AccumulateClusterForces(
        GraphNode[] nodes,
        in GraphSimSettings settings,
        double[] forcesX,
        double[] forcesY)
    {
        var centroidX = new Dictionary<int, double>();
        var centroidY = new Dictionary<int, double>();
        var groupCount = new Dictionary<int, int>();
        var anchorX = new Dictionary<int, double>();
        var anchorY = new Dictionary<int, double>();

        foreach (var node in nodes)
        {
            centroidX[node.Group] = centroidX.GetValueOrDefault(node.Group) + node.X;
            centroidY[node.Group] = centroidY.GetValueOrDefault(node.Group) + node.Y;
            groupCount[node.Group] = groupCount.GetValueOrDefault(node.Group) + 1;
            // The anchor is overwritten per node, so a group uses the anchor of its last node in
            // array order.
            anchorX[node.Group] = node.AnchorX;
            anchorY[node.Group] = node.AnchorY;
        }

        for (var i = 0; i < nodes.Length; i++)
        {
            var group = nodes[i].Group;
            var count = groupCount[group];
            var centroidPosX = centroidX[group] / count;
            var centroidPosY = centroidY[group] / count;

            // Every member of a group receives the same vector, which shifts the whole group
            // toward its anchor without pulling members together. Example: members at x 0 and 10,
            // anchor 20, cohesion 0.1 gives each +1.5.
            forcesX[i] += settings.ClusterCohesion * (anchorX[group] - centroidPosX);
            forcesY[i] += settings.ClusterCohesion * (anchorY[group] - centroidPosY);
        }
    }

    /// <summary>
    /// Adds deterministic finite-envelope collision impulses before alpha scaling and damping.
    /// </summary>
    /// <remarks>
    /// Nodes are ordered by the left edge of their collision envelope with a stable insertion
    /// sort, then each node is tested against the following nodes until their left edges pass
    /// its padded right edge. Overlapping pairs are pushed apart along the axis with the smaller
    /// overlap, scaled by <see cref="GraphSimSettings.CollisionStrength"/>.
    /// </remarks>
    public static void AccumulateCollisionForces(
        GraphNode[] nodes,
        int[] orderScratch,
        in GraphSimSettings settings,
        double[] forcesX,
        double[] forcesY)
    {
        if (settings.CollisionStrength <= 0 || nodes.Length < 2)
        {
            return;
        }

        if (orderScratch.Length < nodes.Length)
        {
            // A scratch array longer than the node count is allowed; only its first nodes.Length
            // entries are used.
            throw new ArgumentException(
                "Collision-order scratch must cover every graph node.",
                nameof(orderScratch));
        }

        // The sort starts from the scratch array's current contents, so the previous tick's nearly
        // sorted order keeps the insertion sort cheap.
        for (var i = 1; i < nodes.Length; i++)
        {
            var index = orderScratch[i];
            var distance = CollisionLeft(nodes[index]);
            var insertion = i - 1;

            while (insertion >= 0)
            {
                var ordered = orderScratch[insertion];
                var orderedLeft = CollisionLeft(nodes[ordered]);

                // Equal left edges are ordered by node index, which makes the sweep order, and so
                // the force sums, deterministic.
                if (orderedLeft < distance ||
                    (orderedLeft == distance && ordered < index))
                {
                    break;
                }

                orderScratch[insertion + 1] = ordered;
                insertion--;
            }

            orderScratch[insertion + 1] = index;
        }

        // Padding is added once per pair, not once per node, and a negative setting is treated as
        // zero.
        var padding = Math.Max(0.0, settings.CollisionPadding);

        for (var position = 0; position < nodes.Length; position++)
        {
            var firstIndex = orderScratch[position];
            var first = nodes[firstIndex];
            var firstHalfWidth = CollisionHalfWidth(first);
            var firstHalfHeight = CollisionHalfHeight(first);
            var firstCenterY = first.Y + first.CollisionCenterOffsetY;
            var firstMaximumRight = first.X + firstHalfWidth + padding;

            for (var candidatePosition = position + 1;
                 candidatePosition < nodes.Length;
                 candidatePosition++)
            {
                var secondIndex = orderScratch[candidatePosition];
                var second = nodes[secondIndex];
                var secondHalfWidth = CollisionHalfWidth(second);

                if (second.X - secondHalfWidth >= firstMaximumRight)
                {
                    break;
                }

                var secondHalfHeight = CollisionHalfHeight(second);
                var secondCenterY = second.Y + second.CollisionCenterOffsetY;
                var deltaX = second.X - first.X;
                var deltaY = secondCenterY - firstCenterY;
                // Each gap is the overlap depth of the padded boxes on that axis; horizontal
                // centres use X directly, while vertical centres include the envelope offset.
                var gapX = firstHalfWidth + secondHalfWidth + padding -
                           Math.Abs(deltaX);
                var gapY = firstHalfHeight + secondHalfHeight + padding -
                           Math.Abs(deltaY);

                if (gapX <= 0 || gapY <= 0)
                {
                    continue;
                }

                // Example: half-widths of 10 at x 0 and 15 with padding 5 give gapX 10. If gapY is
                // larger, the first node moves −10·strength in x and the second +10·strength.
                if (gapX <= gapY)
                {
                    // Exactly coincident centres break the tie by node index, so the pair still
                    // separates in a fixed direction.
                    var normalX = deltaX > 0 || (deltaX == 0 && firstIndex < secondIndex)
                        ? 1.0
                        : -1.0;
                    var impulse = gapX * settings.CollisionStrength;
                    forcesX[firstIndex] -= normalX * impulse;
                    forcesX[secondIndex] += normalX * impulse;
                }
                else
                {
                    var normalY = deltaY > 0 || (deltaY == 0 && firstIndex < secondIndex)
                        ? 1.0
                        : -1.0;
                    var impulse = gapY * settings.CollisionStrength;
                    forcesY[firstIndex] -= normalY * impulse;
                    forcesY[secondIndex] += normalY * impulse;
                }
            }
        }
    }

    private static double CollisionLeft(in GraphNode node)
    {
        return node.X - CollisionHalfWidth(node);
    }

    private static double CollisionHalfWidth(in GraphNode node)
    {
        // A non-positive envelope falls back to the node radius, and a negative radius is floored
        // at zero.
        return node.CollisionHalfWidth > 0
            ? node.CollisionHalfWidth
            : Math.Max(0, node.Radius);
    }

    private static double CollisionHalfHeight(in GraphNode node)
    {
        return node.CollisionHalfHeight > 0
            ? node.CollisionHalfHeight
            : Math.Max(0, node.Radius);
    }

    /// <summary>
    /// Scales every accumulated force vector by the simulation alpha.
    /// </summary>
    public static void ScaleForcesByAlpha(double[] forcesX, double[] forcesY, double alpha)
    {
        // The loop length comes from forcesX, so forcesY must be at least as long.
        for (var i = 0; i < forcesX.Length; i++)
        {
            forcesX[i] *= alpha;
            forcesY[i] *= alpha;
        }
    }

    /// <summary>
    /// Applies the velocity-update and speed-damping integration step, clamping positions to the
    /// simulation bounds and returning whether the layout still needs another tick to finish
    /// settling.
    /// </summary>
    /// <returns>Whether the layout still has residual motion above the settle threshold.</returns>
    public static bool IntegrateAndClamp(
        GraphNode[] nodes,
        in GraphSimSettings settings,
        double[] forcesX,
        double[] forcesY,
        int pinnedIndex)
    {
        var hasResidualMotion = false;

        var halfBoundsWidth = settings.BoundsWidth * 0.5;
        var halfBoundsHeight = settings.BoundsHeight * 0.5;

        for (var i = 0; i < nodes.Length; i++)
        {
            // An index that matches no node, such as −1, pins nothing. A pinned node's force is
            // ignored and its position is left as is.
            if (i == pinnedIndex)
            {
                nodes[i].VelocityX = 0;
                nodes[i].VelocityY = 0;
                continue;
            }

            // A non-positive mass is treated as 1, which keeps the division finite.
            var mass = nodes[i].Mass <= 0 ? 1.0 : nodes[i].Mass;

            var velocityX = (nodes[i].VelocityX + (forcesX[i] / mass)) * settings.DampingFactor;
            var velocityY = (nodes[i].VelocityY + (forcesY[i] / mass)) * settings.DampingFactor;

            var speed = Math.Sqrt((velocityX * velocityX) + (velocityY * velocityY));
            // The speed cap scales both components together, keeping the direction. Example:
            // velocity (30,40) with a cap of 10 becomes (6,8).
            if (speed > settings.MaxNodeVelocity)
            {
                var speedScale = settings.MaxNodeVelocity / speed;
                velocityX *= speedScale;
                velocityY *= speedScale;
            }

            var desiredX = nodes[i].X + velocityX;
            var desiredY = nodes[i].Y + velocityY;

            // The bounds form a box centred on the origin, spanning BoundsWidth by BoundsHeight.
            var clampedX = Math.Clamp(desiredX, -halfBoundsWidth, halfBoundsWidth);
            var clampedY = Math.Clamp(desiredY, -halfBoundsHeight, halfBoundsHeight);

            // A clamped axis loses its velocity so the node does not keep pushing against the wall
            // on later ticks.
            if (clampedX != desiredX)
            {
                velocityX = 0;
            }

            if (clampedY != desiredY)
            {
                velocityY = 0;
            }

            nodes[i].VelocityX = velocityX;
            nodes[i].VelocityY = velocityY;
            nodes[i].X = clampedX;
            nodes[i].Y = clampedY;

            // Motion is measured after clamping, so a node held still by a wall does not keep the
            // layout running.
            var residualSpeed = Math.Sqrt((velocityX * velocityX) + (velocityY * velocityY));

            if (residualSpeed > settings.SettleVelocityThreshold)
            {
                hasResidualMotion = true;
            }
        }

        // Without nodes, or when only the pinned node exists, the result is false.
        return hasResidualMotion;
    }
}
