/*
 * Base for node-and-link charts: node and edge data are keyed by ordinal under two fixed series
 * numbers, and layout comes from an optional graph stepper. StepGraph advances it,
 * TryGetNodePositions reads its positions, and ShouldAnimate keeps frames coming until it settles.
 */
using VisualCore = Elvoro.VisualCore;
using VisualGeometry = Elvoro.VisualCore.Geometry;
using VisualGraph = Elvoro.VisualCore.Graph;
using Elvoro.AvaloniaUI.Analytics.Canvas.Composition.Messages;

namespace Elvoro.AvaloniaUI.Analytics.Canvas.Composition.Support;

public abstract class NodeLinkChartBase : ChartFrameModelBase
{
    protected internal const int NodeSeries = 0;
    protected internal const int EdgeSeries = 1;
    protected VisualGraph.IGraphStepper? Stepper { get; set; }

    protected internal static ChartDatumKey NodeKey(int nodeOrdinal)
        => new(NodeSeries, nodeOrdinal);

    protected internal static ChartDatumKey EdgeKey(int edgeOrdinal)
        => new(EdgeSeries, edgeOrdinal);

    protected void StepGraph(long nowTicks) => Stepper?.Step(nowTicks);

    protected bool TryGetNodePositions(
        out IReadOnlyList<VisualGeometry.PointD> positions)
    {
        if (Stepper is not null)
            return Stepper.TryGetPositions(out positions);

        // With no stepper there is no layout, so callers get an empty list and false.
        positions = [];
        return false;
    }

    protected bool IsEdgeVisible(
        VisualGeometry.Rect fromWorldRect,
        VisualGeometry.Rect toWorldRect)
        => IsVisible(fromWorldRect.Union(toWorldRect));

    public override bool ShouldAnimate(long nowTicks)
    {
        // Suspension wins over both the base check and an unsettled layout.
        if (Suspended)
            return false;

        return base.ShouldAnimate(nowTicks)
            || (Stepper is not null && !Stepper.IsSettled);
    }
}
