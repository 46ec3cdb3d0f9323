/*
 * Immutable labelled header band keyed by a Guid; its three colors default to null and ShowEffects
 * defaults to true.
 */
using System;
using Elvoro.VisualCore.Color;
using Elvoro.VisualCore.Geometry;

namespace Elvoro.Rendering.Canvas.Composition.Messages;

public readonly record struct TimestampBand(
    Guid Id,
    Rect HeaderWorld,
    string Text,
    RgbaColor? Fill = null,
    RgbaColor? Border = null,
    RgbaColor? Label = null,
    bool ShowEffects = true);
