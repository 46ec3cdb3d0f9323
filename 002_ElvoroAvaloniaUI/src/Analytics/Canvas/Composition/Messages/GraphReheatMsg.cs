namespace Elvoro.AvaloniaUI.Analytics.Canvas.Composition.Messages;

/// <summary>Wakes the simulator without changing topology or parameters.</summary>
/// <remarks>
/// Expression: <c>{ "kind": "GRAPH_REHEAT" }</c>.
/// </remarks>
public sealed record GraphReheatMsg();
