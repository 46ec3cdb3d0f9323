/*
 * Immutable value pairing a bar rectangle with a flag for growing in.
 */
using Elvoro.VisualCore.Geometry;

namespace Elvoro.Rendering.Canvas.Composition.Messages;

public readonly record struct EmptySlotBarSpec(Rect Rect, bool GrowIn);
