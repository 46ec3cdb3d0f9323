/*
 * Immutable record carrying a single flag for grid visibility.
 */
namespace Elvoro.Rendering.Canvas.Composition.Messages;

public sealed record GridVisibilityMsg(bool Visible);
