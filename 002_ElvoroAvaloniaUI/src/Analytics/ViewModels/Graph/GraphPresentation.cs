using Elvoro.VisualCore.Graph;

namespace Elvoro.AvaloniaUI.Analytics.ViewModels.Graph;

/// <summary>
/// One published links graph: the nodes and edges the force layout runs on, with one label, colour
/// and halo (betweenness) per node. A new instance is published for every rebuild; the pane and
/// view model compare presentations by reference.
/// </summary>
/// <param name="Nodes">Layout nodes; their positions are written back as the layout settles.</param>
/// <param name="Edges">Weighted edges between node indices.</param>
/// <param name="Labels">Node labels, by node index.</param>
/// <param name="ColorHexes">Node colours as hex strings, by node index.</param>
/// <param name="Halos">Node halo strength (betweenness centrality), by node index.</param>
/// <param name="SignedEdges">True when edge valence carries a sign (relationship graphs).</param>
/// <param name="WarmStart">True when most nodes start from cached positions.</param>
internal sealed record GraphPresentation(
    GraphNode[] Nodes,
    GraphEdge[] Edges,
    string[] Labels,
    string[] ColorHexes,
    double[] Halos,
    bool SignedEdges,
    bool WarmStart);
