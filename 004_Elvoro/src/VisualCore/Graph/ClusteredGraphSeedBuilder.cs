using Elvoro.VisualCore.Geometry;

namespace Elvoro.VisualCore.Graph;

/// <summary>
/// One node's facts for the clustered seed: its id, its inferred tie community, and whether it
/// carries extra simulation mass.
/// </summary>
public readonly record struct ClusteredGraphSeedFact(
    Guid Id,
    Guid GroupId,
    bool HasExtraMass);

/// <summary>
/// Seeds a clustered starting layout for the graph simulation: each node is placed on a ring at a
/// slot derived from its community (so tied nodes start together), with a seeded per-node jitter
/// so coincident anchors spread. Pure and deterministic — nothing here derives, reads a document,
/// or carries simulation state, so the builder yields a plain <see cref="GraphNode"/> graph the
/// force model settles.
/// </summary>
public static class ClusteredGraphSeedBuilder
{
    /// <param name="facts">The node facts; order is preserved in the result.</param>
    /// <param name="clusterRadius">Radius of the ring the community anchors sit on.</param>
    /// <param name="nodeRadius">Graph radius (collision/drawing) on each built node.</param>
    /// <param name="extraMass">Mass added to nodes flagged <see cref="ClusteredGraphSeedFact.HasExtraMass"/> (a character dot).</param>
    /// <param name="randomSeed">Seed for the anchor jitter — equal seeds yield identical layouts.</param>
    public static GraphNode[] Build(
        IReadOnlyList<ClusteredGraphSeedFact> facts,
        double clusterRadius,
        double nodeRadius,
        double extraMass,
        int randomSeed)
    {
        ArgumentNullException.ThrowIfNull(facts);

        // Distinct groups index the communities in order of first appearance, so slot indices are a
        // pure function of the input and any identity atom can mark a node without the builder
        // knowing its value.
        var groupSlots = new Dictionary<Guid, int>();
        foreach (ClusteredGraphSeedFact fact in facts)
        {
            // TryAdd keeps the first slot a group receives, so repeated groups reuse the same slot
            // number, and slots are numbered densely in first-seen order.
            groupSlots.TryAdd(fact.GroupId, groupSlots.Count);
        }

        // Empty input gives zero groups. Flooring the count at 1 keeps the angle divisor from
        // being zero.
        int slotCount = Math.Max(groupSlots.Count, 1);
        double anchorJitter = nodeRadius * 4;
        var random = new Random(randomSeed);
        var nodes = new GraphNode[facts.Count];
        for (int index = 0; index < facts.Count; index++)
        {
            ClusteredGraphSeedFact fact = facts[index];
            int slot = groupSlots[fact.GroupId];
            // Slots are spread evenly round the ring. With 4 groups, slot 1 sits at 90°, which is
            // (0, clusterRadius).
            double angle = slot / (double)slotCount * 2 * Math.PI;
            double anchorX = Math.Cos(angle) * clusterRadius;
            double anchorY = Math.Sin(angle) * clusterRadius;

            nodes[index] = new GraphNode
            {
                Id = fact.Id,
                X = anchorX + ((random.NextDouble() - 0.5) * anchorJitter),
                Y = anchorY + ((random.NextDouble() - 0.5) * anchorJitter),
                Mass = 1.0 + (fact.HasExtraMass ? extraMass : 0.0),
                Radius = nodeRadius,
                Group = slot,
                AnchorX = anchorX,
                AnchorY = anchorY,
            };
        }

        return nodes;
    }
}
