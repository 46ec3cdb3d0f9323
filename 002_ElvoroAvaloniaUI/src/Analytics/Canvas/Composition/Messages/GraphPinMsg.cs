namespace Elvoro.AvaloniaUI.Analytics.Canvas.Composition.Messages;

/// <summary>Pins a node in place.</summary>
/// <remarks>
/// Expressions: <c>{ "kind": "GRAPH_PIN", "nodeIndex": 25, "x": -0.41, "y": 0.38 }</c>.
/// </remarks>
public sealed record GraphPinMsg(int NodeIndex, double WorldX = 0, double WorldY = 0);
