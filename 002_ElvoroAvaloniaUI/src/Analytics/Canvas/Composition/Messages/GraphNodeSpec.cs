using System;
using Elvoro.VisualCore.Color;

namespace Elvoro.AvaloniaUI.Analytics.Canvas.Composition.Messages;

/// <summary>
/// One node in a spring-graph layout. Added to the scene automatically
/// as <see cref="CircleMsg"/> + <see cref="TextMsg"/> when its parent
/// <see cref="GraphMsg"/> is processed.
///
/// <para>
/// <b>Kept as a struct rather than a canvas primitive</b> — per the
/// three-concepts discipline, Node/Edge/Graph primitives would require
/// a second physics-solver implementation (the elvoro-viewer has
/// circles over the wire, not graph concepts). Only Circle/Line/Rect/Text
/// become render primitives.
/// </para>
///
/// <para>
/// <b>Mass</b> is explicit rather than degree-derived.
/// Callers can pass 1.0 for flat masses (identical behavior to the
/// pre-mass solver — see <see cref="GraphMsg"/> for the regression
/// guarantee) or degree-derived masses for the rich-club layout.
/// </para>
///
/// <para>
/// <b>Group</b> is the node's kind / cluster partition — set it from
/// whatever categorical field the caller cares about (StoryKind,
/// TropeCategory, etc.). The solver doesn't interpret the value;
/// a view that wants per-group force modifiers reads
/// <c>layout.NodeGroups[i]</c> after Solve/step and applies
/// group-specific displacements (centroid pulls, per-edge
/// multipliers). The bare graph primitive ignores Group entirely.
/// </para>
/// </summary>
public readonly record struct GraphNodeSpec(
    System.Guid Id,
    string Label,
    RgbaColor Fill,
    RgbaColor TextColor,
    double Radius,
    double HaloRadius,
    RgbaColor? HaloColor,
    double Mass,
    int Group,
    double AnchorX,
    double AnchorY);
