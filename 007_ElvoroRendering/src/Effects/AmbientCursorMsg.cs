/*
 * Immutable message carrying a float X/Y position and a long tick count.
 */
namespace Elvoro.Rendering.Effects;

/// <summary>
/// Record semantics make two messages with equal fields compare equal.
/// </summary>
public sealed record AmbientCursorMsg(float X, float Y, long Ticks);
