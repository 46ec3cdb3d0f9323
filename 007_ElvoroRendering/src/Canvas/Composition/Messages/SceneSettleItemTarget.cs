using System;
using Elvoro.VisualCore.Geometry;

namespace Elvoro.Rendering.Canvas.Composition.Messages;

/// <summary>Rect pair for one settled item before and after a change.</summary>
public readonly record struct SceneSettleItemTarget(
    Guid Id,
    Rect FromWorld,
    Rect ToWorld
);
