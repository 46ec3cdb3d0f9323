using System;
using Elvoro.VisualCore.Geometry;

namespace Elvoro.AvaloniaUI.Analytics.Canvas.Composition.Support {
    /// <summary>
    /// Final geometry-space placement of one edge, resolved by the [W] World Placer
    /// before composition. Internal — live only for the duration of one build pass.
    /// </summary>
    internal readonly record struct TimelineTreeEdgePlacement(int Ordinal, Guid Id, Guid FromId, Guid ToId, string Reason, Rect? LabelWorldRect);
}
