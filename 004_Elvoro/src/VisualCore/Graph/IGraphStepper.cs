/*
 * Advances a graph layout by clock ticks, reports when it has settled, and exposes the node
 * positions.
 */
using System.Collections.Generic;
using Elvoro.VisualCore.Geometry;

namespace Elvoro.VisualCore.Graph;

public interface IGraphStepper
{
    bool IsSettled { get; }

    void Step(long nowTicks);

    bool TryGetPositions(out IReadOnlyList<PointD> positions);
}
