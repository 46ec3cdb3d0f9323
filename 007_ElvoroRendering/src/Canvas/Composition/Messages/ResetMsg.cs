namespace Elvoro.Rendering.Canvas.Composition.Messages;

/// <summary>
/// Discards a composition's retained Canvas state.
/// </summary>
public sealed record ResetMsg;
