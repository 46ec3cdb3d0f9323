/*
 * Immutable record pairing one color for minor dots with one for major dots.
 */
using Elvoro.VisualCore.Color;

namespace Elvoro.Rendering.Canvas.Composition.Messages;

public sealed record PaletteMsg(RgbaColor MinorDot, RgbaColor MajorDot);
