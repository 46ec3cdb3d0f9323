/*
 * One map trail as a message: world-space points, plus colors and sizes for the trail and its
 * head.
 */
using System.Collections.Generic;

namespace Elvoro.Rendering.Canvas.Composition.Messages;

public readonly record struct MapTrailPointSpec(double WorldX, double WorldY);

/// <summary>
/// Line and head widths are in screen units, but the dot radius is in world units.
/// </summary>
public sealed record MapTrailBatchMsg(
    IReadOnlyList<MapTrailPointSpec> Points,
    Elvoro.VisualCore.Color.RgbaColor Trail,
    Elvoro.VisualCore.Color.RgbaColor Head,
    double LineScreenWidth,
    double HeadScreenWidth,
    double DotWorldRadius);
