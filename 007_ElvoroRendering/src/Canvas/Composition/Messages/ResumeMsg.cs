/*
 * A message record with no fields, so every instance compares equal and only its type matters.
 */
namespace Elvoro.Rendering.Canvas.Composition.Messages;

public sealed record ResumeMsg;
