/*
 * Carries a layered graph layout's output: node centers, sizes and layers, edge paths as point
 * lists, and the overall content bounds.
 */
using System.Collections.Generic;
using Elvoro.VisualCore.Geometry;

namespace Elvoro.VisualCore.Graph;

public readonly record struct NodePlacement(PointD Center, double Width, double Height, int Layer);

public readonly record struct EdgeRoute<TKey>(TKey From, TKey To, IReadOnlyList<PointD> Points);

public sealed record LayeredLayoutResult<TKey>(
    IReadOnlyDictionary<TKey, NodePlacement> Nodes,
    IReadOnlyList<EdgeRoute<TKey>> Edges,
    RectD ContentBounds);
