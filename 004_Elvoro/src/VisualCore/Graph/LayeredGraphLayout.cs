/*
 * Input and option types for a layered graph layout: nodes carry a key and size, edges pair two
 * keys, and options hold spacing and sweep counts.
 */
namespace Elvoro.VisualCore.Graph;

/// <summary>
/// IsTerminal is optional and defaults to false.
/// </summary>
public readonly record struct LayeredNode<TKey>(
    TKey Key,
    double Width,
    double Height,
    bool IsTerminal = false
);

public readonly record struct LayeredEdge<TKey>(TKey From, TKey To);

/// <summary>
/// Init-only properties let callers derive variants with a with expression.
/// </summary>
public sealed record LayeredLayoutOptions
{
    public double LayerSpacing { get; init; } = 440.0;
    public double NodeSpacing { get; init; } = 84.0;
    public double PadX { get; init; } = 80.0;
    public double PadY { get; init; } = 96.0;
    public double VirtualNodeWidth { get; init; } = 1.0;
    public double VirtualNodeHeight { get; init; } = 1.0;
    public int CrossingSweeps { get; init; } = 4;
    /// <summary>
    /// Defaults to false, unlike the other boolean option.
    /// </summary>
    public bool PreserveInputOrder { get; init; }
    public bool AlignTerminalNodesToLastLayer { get; init; } = true;
    public int CoordinateSweeps { get; init; } = 8;
}
