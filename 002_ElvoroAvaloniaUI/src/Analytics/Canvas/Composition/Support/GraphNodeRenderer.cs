/*
 * Builds force-graph topology messages from node and edge inputs, and decides how a refresh reuses
 * a previous layout. The builder sizes each node from its weight, adds an optional halo, maps edge
 * weight to rest distance and strength, and bounds the content by seed positions padded with
 * radii. The refresh policy carries positions over by node id when at least 90% of the new nodes
 * existed before. It reports the simulation as already settled only when the previous one was
 * settled and the force-relevant fields match index for index.
 */
using System;
using System.Collections.Generic;
using Elvoro.AvaloniaUI.Analytics.Canvas.Composition.Messages;
using Elvoro.VisualCore.Color;
using Elvoro.VisualCore.Geometry;
using Elvoro.VisualCore.Graph;

namespace Elvoro.AvaloniaUI.Analytics.Canvas.Composition.Support;

internal sealed record ForceGraphBatchBuild(
    GraphTopologyMsg Topology,
    RectD ContentBounds);

internal static class ForceGraphBatchBuilder
{
    internal static ForceGraphBatchBuild Build(
        IReadOnlyList<ForceGraphNodeInput> nodes,
        IReadOnlyList<GraphEdge> edges,
        ForceGraphBatchOptions options)
    {
        ArgumentNullException.ThrowIfNull(nodes);
        ArgumentNullException.ThrowIfNull(edges);
        ArgumentNullException.ThrowIfNull(options);

        var positions = new PointD[nodes.Count];
        var nodeSpecs = new GraphNodeSpec[nodes.Count];
        for (var index = 0; index < nodes.Count; index++)
        {
            var input = nodes[index];
            var node = input.Node;
            // Weight 0 gives radius 18 and weight 1 gives 18 × 1.8 = 32.4; weight is not clamped
            // here.
            var radius = 18.0 * (1.0 + node.Weight * 0.8);
            var halo = Math.Clamp(input.HaloIntensity, 0.0, 1.0);
            // With halo 0.5 on radius 18 the halo radius is 18 × 1.8 = 32.4 and its alpha is
            // (byte)(0.45 × 0.5 × 255) = 57; a full halo reaches 2.6 × radius and alpha 114.
            var haloRadius = halo > 0.0 ? radius * (1.0 + halo * 1.6) : 0.0;
            var haloColor = halo > 0.0
                ? (RgbaColor?)WithAlpha(input.Fill, (byte)(0.45 * halo * 255.0))
                : null;

            positions[index] = new PointD(node.X, node.Y);
            nodeSpecs[index] = new GraphNodeSpec(
                node.Id,
                input.Label,
                input.Fill,
                options.Palette.Label,
                radius,
                haloRadius,
                haloColor,
                node.Mass,
                node.Group,
                node.AnchorX,
                node.AnchorY);
        }

        var edgeSpecs = new GraphEdgeSpec[edges.Count];
        for (var index = 0; index < edges.Count; index++)
            edgeSpecs[index] = BuildEdge(edges[index], nodeSpecs, options);

        var topology = new GraphTopologyMsg(
            positions,
            nodeSpecs,
            edgeSpecs,
            options.SignedEdges,
            false,
            false,
            0L);
        // Bounds are derived from the finished topology so they use exactly the seed positions and
        // radii sent out.
        return new ForceGraphBatchBuild(topology, ComputeContentBounds(topology));
    }

    private static GraphEdgeSpec BuildEdge(
        GraphEdge edge,
        IReadOnlyList<GraphNodeSpec> nodes,
        ForceGraphBatchOptions options)
    {
        var normalizedWeight = Math.Clamp(edge.Weight, 0.0, 1.0);
        // Signed edges map weight linearly; unsigned ones bend it by the gamma, so weight 0.25
        // with gamma 2 gives stretch 0.0625.
        var stretch = options.SignedEdges
            ? normalizedWeight
            : Math.Pow(normalizedWeight, options.EdgeWeightGamma);

        const double minDistance = 1.25;
        const double maxDistance = 4.0;
        var baseStrength = options.ProminentLinks ? 0.38 : 0.48;
        var maxStrength = options.ProminentLinks ? 0.85 : 1.0;

        RgbaColor color;
        RgbaColor? gradientToColor = null;
        // Signed edges are colored by valence, 0.5 and above positive; unsigned edges run a
        // gradient from the source node's fill to the target node's fill.
        if (options.SignedEdges)
            color = edge.ValenceWeight >= 0.5 ? options.Palette.Positive : options.Palette.Negative;
        else
        {
            color = NodeColorOrFallback(edge.SourceIndex, nodes, options.Palette.GraphEdge);
            gradientToColor = NodeColorOrFallback(edge.TargetIndex, nodes, options.Palette.GraphEdge);
        }

        // Stretch 0.5 gives distance 1.25 + 0.5 × 2.75 = 2.625 and strength 0.48 + 0.5 × 0.52 =
        // 0.74, or 0.38 + 0.5 × 0.47 = 0.615 with prominent links.
        return new GraphEdgeSpec(
            edge.SourceIndex,
            edge.TargetIndex,
            normalizedWeight,
            color,
            minDistance + stretch * (maxDistance - minDistance),
            baseStrength + stretch * (maxStrength - baseStrength),
            gradientToColor);
    }

    private static RectD ComputeContentBounds(GraphTopologyMsg topology)
    {
        // An empty graph yields the default rectangle rather than one built from the MaxValue and
        // MinValue seeds.
        if (topology.Nodes.Count == 0)
            return default;

        var minX = double.MaxValue;
        var minY = double.MaxValue;
        var maxX = double.MinValue;
        var maxY = double.MinValue;
        for (var index = 0; index < topology.Nodes.Count; index++)
        {
            // Indexing seed positions by node index relies on both lists having the same length,
            // as Build produces.
            var position = topology.SeedPositions[index];
            var radius = topology.Nodes[index].Radius;
            minX = Math.Min(minX, position.X - radius);
            minY = Math.Min(minY, position.Y - radius);
            maxX = Math.Max(maxX, position.X + radius);
            maxY = Math.Max(maxY, position.Y + radius);
        }

        return new RectD(minX, minY, maxX - minX, maxY - minY);
    }

    private static RgbaColor NodeColorOrFallback(int index, IReadOnlyList<GraphNodeSpec> nodes, RgbaColor fallback)
        => (uint)index < nodes.Count ? nodes[index].Fill : fallback;

    private static RgbaColor WithAlpha(RgbaColor color, byte alpha)
        => RgbaColor.FromArgb(alpha, color.R, color.G, color.B);
}

internal sealed record ForceGraphRefreshDecision(
    IReadOnlyList<PointD> SeedPositions,
    bool WarmStart,
    bool AlreadySettled,
    bool SameForceInput);

internal static class ForceGraphRefreshPolicy
{
    internal static ForceGraphRefreshDecision Resolve(
        GraphTopologyMsg? previous,
        IReadOnlyList<PointD>? previousPositions,
        bool previousSettled,
        GraphTopologyMsg next)
    {
        ArgumentNullException.ThrowIfNull(next);
        // Without a usable previous layout the new topology's own seeds and flags pass through,
        // and the force input is never reported as unchanged.
        if (previous == null || previousPositions == null || previous.Nodes.Count != previousPositions.Count)
            return new ForceGraphRefreshDecision(next.SeedPositions, next.WarmStart, next.AlreadySettled, false);

        // If two previous nodes share an id, the later index's position wins.
        var previousById = new Dictionary<Guid, PointD>(previous.Nodes.Count);
        for (var index = 0; index < previous.Nodes.Count; index++)
            previousById[previous.Nodes[index].Id] = previousPositions[index];

        var matched = 0;
        for (var index = 0; index < next.Nodes.Count; index++)
        {
            if (previousById.ContainsKey(next.Nodes[index].Id))
                matched++;
        }

        // Nine of ten new nodes found gives 0.9 and a warm start; eight of ten does not, and an
        // empty graph never counts as matching.
        var nodesMostlyMatch = next.Nodes.Count > 0 && (double)matched / next.Nodes.Count >= 0.9;
        var sameInput = HasSameForceInput(previous, next);
        var warmStart = nodesMostlyMatch || next.WarmStart;
        var seedPositions = next.SeedPositions;
        if (nodesMostlyMatch)
        {
            var reconciled = new PointD[next.Nodes.Count];
            for (var index = 0; index < next.Nodes.Count; index++)
            {
                // Nodes not seen before keep their own seed, or the origin if the seed list is
                // shorter than the node list.
                reconciled[index] = previousById.TryGetValue(next.Nodes[index].Id, out var existing)
                    ? existing
                    : index < next.SeedPositions.Count ? next.SeedPositions[index] : default;
            }
            seedPositions = reconciled;
        }

        return new ForceGraphRefreshDecision(
            seedPositions,
            warmStart,
            previousSettled && sameInput,
            sameInput);
    }

    /// <summary>
    /// Comparison is by index, so reordering nodes or edges counts as a change; fill, halo and edge
    /// color are not compared, so a color-only update keeps the settled state.
    /// </summary>
    private static bool HasSameForceInput(GraphTopologyMsg previous, GraphTopologyMsg next)
    {
        if (previous.SignedEdges != next.SignedEdges
            || previous.Nodes.Count != next.Nodes.Count
            || previous.Edges.Count != next.Edges.Count)
        {
            return false;
        }
        for (var index = 0; index < previous.Nodes.Count; index++)
        {
            var a = previous.Nodes[index];
            var b = next.Nodes[index];
            if (a.Id != b.Id || a.Label != b.Label || a.Radius != b.Radius
                || a.Mass != b.Mass || a.Group != b.Group || a.AnchorX != b.AnchorX || a.AnchorY != b.AnchorY)
                return false;
        }
        for (var index = 0; index < previous.Edges.Count; index++)
        {
            var a = previous.Edges[index];
            var b = next.Edges[index];
            if (a.FromIndex != b.FromIndex || a.ToIndex != b.ToIndex || a.Weight != b.Weight)
                return false;
        }
        return true;
    }
}
