/*
 * Immutable value keyed by a Guid, with read-only lists of empty bars and space rectangles; the
 * rail color defaults to null.
 */
using System.Collections.Generic;
using System;
using Elvoro.VisualCore.Color;
using Elvoro.VisualCore.Geometry;

namespace Elvoro.Rendering.Canvas.Composition.Messages;

public readonly record struct FocusBodySpec(
    Guid FocusId,
    IReadOnlyList<EmptySlotBarSpec> EmptyBars,
    IReadOnlyList<Rect> SpaceBounds,
    RgbaColor? RailColor = null);
