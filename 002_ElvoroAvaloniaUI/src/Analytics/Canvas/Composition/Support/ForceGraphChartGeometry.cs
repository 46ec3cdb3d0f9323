using Elvoro.AvaloniaUI.Analytics.Canvas.Composition.Messages;
using Elvoro.VisualCore.Color;
using Elvoro.VisualCore.Graph;

namespace Elvoro.AvaloniaUI.Analytics.Canvas.Composition.Support;

/// <summary>
/// One force-graph vertex with the chart's per-vertex config already resolved: the label
/// the renderer draws, its fill, and the glow intensity it paints with.
/// </summary>
internal readonly record struct ForceGraphNodeInput(GraphNode Node, string Label, RgbaColor Fill, double HaloIntensity);

/// <summary>
/// The per-batch knobs for building a force graph, derived from a message: the resolved
/// palette, the two edge-mapping flags and the edge-weight gamma.
/// </summary>
internal sealed record ForceGraphBatchOptions(
    ChartPaletteMsg? Palette,
    bool SignedEdges,
    bool ProminentLinks,
    double EdgeWeightGamma);
