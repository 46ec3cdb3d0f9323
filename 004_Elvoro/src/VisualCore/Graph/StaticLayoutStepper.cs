using System.Collections.Generic;

namespace Elvoro.VisualCore.Graph;

/// <summary>
/// An <see cref="IGraphStepper"/> that is settled from the first frame. It wraps
/// the already-computed <see cref="LayeredLayoutResult{TKey}"/> so the renderer
/// can treat it like any other layout without animating it. Positions are taken
/// from the node centers at construction and never change.
/// </summary>
public sealed class StaticLayoutStepper<TKey> : IGraphStepper
{
    private readonly Geometry.PointD[] _positions;

    public LayeredLayoutResult<TKey> Layout { get; }

    public StaticLayoutStepper(
        IReadOnlyList<LayeredNode<TKey>> nodes,
        IReadOnlyList<LayeredEdge<TKey>> edges,
        LayeredLayoutOptions? options = null)
    {
        Layout = LayeredGraphLayout.Compute(nodes, edges, options);

        // Positions are indexed like the input nodes, not by key.
        _positions = new Geometry.PointD[nodes.Count];
        for (int i = 0; i < nodes.Count; i++)
        {
            // With duplicate keys, every node sharing a key gets the same center. A missing key
            // yields the default point.
            _positions[i] = Layout.Nodes.TryGetValue(nodes[i].Key, out var placement)
                ? placement.Center
                : default;
        }
    }

    public bool IsSettled { get; } = true;

    /// <summary>
    /// There is no motion to advance, so this does nothing and the positions stay fixed.
    /// </summary>
    public void Step(long nowTicks)
    {
        // Already laid out; nothing moves.
    }

    public bool TryGetPositions(out IReadOnlyList<Geometry.PointD> positions)
    {
        // This returns the same array every time. The renderer sees constant positions.
        positions = _positions;
        return true;
    }
}
