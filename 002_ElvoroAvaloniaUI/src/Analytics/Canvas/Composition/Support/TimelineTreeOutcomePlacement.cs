using System.Collections.Generic;
using Elvoro.VisualCore.Analytics.Timelines;
using Elvoro.VisualCore.Geometry;

namespace Elvoro.AvaloniaUI.Analytics.Canvas.Composition.Support {
    /// <summary>
    /// Final geometry-space placement of one outcome node, resolved by the [W] World Placer
    /// before composition. Internal — live only for the duration of one build pass.
    /// </summary>
    internal readonly record struct TimelineTreeOutcomePlacement(Rect WorldRect, IReadOnlyList<TimelineTreeOutcome> Outcomes, bool IsConnectorSourced);
}
