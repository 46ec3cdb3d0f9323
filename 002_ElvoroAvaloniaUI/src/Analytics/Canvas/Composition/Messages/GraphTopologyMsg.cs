using System.Collections.Generic;
using Elvoro.VisualCore.Geometry;

namespace Elvoro.AvaloniaUI.Analytics.Canvas.Composition.Messages;

/// <summary>
/// Pushes a new player graph topology into <c>GraphSource</c> and, through
/// <c>Layout2DOp</c>, into the simulation.
/// </summary>
/// <remarks>
/// <c>SeedPositions</c> is index-aligned to the node list and gives each
/// node a place to start from. <c>AlreadySettled</c> marks the seeded
/// layout as being at rest already.
/// </remarks>
public sealed record GraphTopologyMsg(
    IReadOnlyList<PointD> SeedPositions,
    IReadOnlyList<GraphNodeSpec> Nodes,
    IReadOnlyList<GraphEdgeSpec> Edges,
    bool SignedEdges,
    bool WarmStart = false,
    bool AlreadySettled = false,
    long Revision = 0);
