using System;
using Elvoro.VisualCore.Geometry;

namespace Elvoro.AvaloniaUI.Analytics.Canvas.Composition.Support {
    /// <summary>
    /// Final geometry-space placement of one node, resolved by the [W] World Placer
    /// before composition. Internal — live only for the duration of one build pass.
    /// </summary>
    internal readonly record struct TimelineTreeNodePlacement(int Ordinal, Guid Id, Rect WorldRect);
}
