/*
 * Immutable value pairing a world rectangle and text with required divider and label colors.
 */
using Elvoro.VisualCore.Color;
using Elvoro.VisualCore.Geometry;

namespace Elvoro.Rendering.Canvas.Composition.Messages;

public readonly record struct WorkspaceSectionBand(
    Rect WorldRect,
    RgbaColor Divider,
    RgbaColor Label,
    string Text);
