namespace Elvoro.AvaloniaUI.Analytics.Canvas.Composition.Messages;

/// <summary>Resumes the stepper.</summary>
/// <remarks>
/// Expression: <c>{ "kind": "GRAPH_RESUME" }</c>.
/// </remarks>
public sealed record GraphResumeMsg();
