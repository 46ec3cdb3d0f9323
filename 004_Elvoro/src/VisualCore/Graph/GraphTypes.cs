namespace Elvoro.VisualCore.Graph;

/// <summary>
/// Represents a graph edge between two node indexes.
/// </summary>
public readonly struct GraphEdge
{
    /// <summary>
    /// Initializes a new graph edge.
    /// </summary>
    /// <param name="sourceIndex">The source node index.</param>
    /// <param name="targetIndex">The target node index.</param>
    /// <param name="weight">The edge weight, which scales the spring rest length between the two endpoints.</param>
    public GraphEdge(int sourceIndex, int targetIndex, double weight, double valenceWeight = 0)
    {
        SourceIndex = sourceIndex;
        TargetIndex = targetIndex;
        Weight = weight;
        ValenceWeight = valenceWeight;
    }

    /// <summary>
    /// Gets the source node index.
    /// </summary>
    public int SourceIndex { get; }

    /// <summary>
    /// Gets the target node index.
    /// </summary>
    public int TargetIndex { get; }

    /// <summary>
    /// Gets the edge weight. Higher values lengthen the spring rest length between the two nodes.
    /// </summary>
    public double Weight { get; }

    /// <summary>
    /// Gets the valence weight carried with the edge.
    /// </summary>
    /// <remarks>
    /// The spring force calculation does not read this value.
    /// </remarks>
    public double ValenceWeight { get; }
}

/// <summary>
/// Finite collision envelope centred on a node, optionally offset vertically.
/// </summary>
/// <param name="HalfWidth">Half the left-right envelope extent, in world units.</param>
/// <param name="HalfHeight">Half the top-bottom envelope extent, in world units.</param>
/// <param name="CenterOffsetY">
/// The vertical centre relative to the node centre.
/// </param>
public readonly record struct GraphCollisionEnvelope(
    double HalfWidth,
    double HalfHeight,
    double CenterOffsetY)
{
    /// <summary>
    /// Produces the rectangle-union envelope of a centred node barb and its immediately attached
    /// downward label rectangle.
    /// </summary>
    public static GraphCollisionEnvelope BelowNodeLabel(
        double nodeRadius,
        double labelWidth,
        double labelHeight,
        double nodeLabelPad)
    {
        // A negative node radius becomes 0.
        var radius = Math.Max(0, nodeRadius);

        // Without a visible label the envelope is the node's square of half-size radius, centred
        // on the node.
        if (labelWidth <= 0 || labelHeight <= 0)
        {
            return new GraphCollisionEnvelope(radius, radius, 0);
        }

        // Offsets are relative to the node centre with Y growing downward; radius 10, pad 4 and
        // label height 12 span -10..26, giving half-height 18 and centre offset 8.
        var minimumY = -radius;
        var maximumY = radius + Math.Max(0, nodeLabelPad) + labelHeight;

        // The width is the larger of the node and the label, since the label is centred
        // horizontally on the node.
        return new GraphCollisionEnvelope(
            Math.Max(radius, labelWidth / 2),
            (maximumY - minimumY) / 2,
            (maximumY + minimumY) / 2);
    }
}
