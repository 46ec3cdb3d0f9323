using System;
using System.Collections.Generic;
using System.Linq;
using Elvoro.AvaloniaUI.Analytics.Canvas.Composition.Messages;
using Elvoro.VisualCore.Geometry;

namespace Elvoro.AvaloniaUI.Analytics.Canvas.Composition.Support {
    /// <summary>
    /// Pure geometry for one tree batch — every coordinate has been resolved through
    /// the [W] World Placer to final geometry-space. Produced by
    /// <see cref="TimelineTreeBatchBuilder"/>; consumed by the compose handler (which
    /// packages the measures into a composite and emits compose ops) and the reveal
    /// animation driver (which plans its steps from the same finals). Separating the
    /// Placer pass from emission — rather than placing directly into the MP/cmd
    /// builders — guarantees the planned reveal and the composed result can never
    /// diverge, and the builder is testable on bare headless data.
    /// </summary>
    internal sealed record TimelineTreeBatchBuild(
        TreeBatchMsg Batch,
        Rect ContentBounds,
        IReadOnlyList<TimelineTreeNodePlacement> Nodes,
        IReadOnlyList<TimelineTreeEdgePlacement> Edges,
        IReadOnlyList<TimelineTreeOutcomePlacement> Outcomes) {

        /// <summary>
        /// Geometry-space bounds of every element whose stable id is in
        /// <paramref name="focusIds"/> — nodes by their own rect, plus the route points,
        /// outcome badge, and label rect (when laid out) of every edge whose both
        /// endpoints are focused (an edge with an unfocused endpoint is skipped
        /// entirely, so the bounds aim at the focused nodes rather than at the far end
        /// of a pre-existing connector). <c>null</c> when nothing in the build
        /// carries a focused id — the caller then falls back to whole-batch bounds.
        /// </summary>
        internal Rect? FocusBounds(IReadOnlyCollection<Guid> focusIds) {
            ArgumentNullException.ThrowIfNull(focusIds);
            // An empty focus set cannot match anything, so the scans are skipped and the caller
            // falls back to whole-batch bounds.
            if (focusIds.Count == 0) return null;
            // A caller's HashSet is reused as-is, so its own comparer applies; any other
            // collection is copied once for constant-time lookups.
            var focus = focusIds as HashSet<Guid> ?? focusIds.ToHashSet();
            Rect? result = null;

            foreach (var placement in Nodes) {
                if (!focus.Contains(placement.Id)) continue;
                // The first match seeds the result and later matches only grow it by union, so the
                // order of the scans does not change the final bounds.
                result = result is { } r ? r.Union(placement.WorldRect) : placement.WorldRect;
            }

            foreach (var edge in Batch.Edges) {
                // Both endpoints must be focused; an edge touching one focused node contributes
                // nothing, not even its label or badge.
                if (!(focus.Contains(edge.FromId) && focus.Contains(edge.ToId))) continue;

                if (edge.LabelWorldRect is { } label) {
                    result = result is { } r ? r.Union(label) : label;
                }

                if (edge.OutcomeBadge is { } badge) {
                    result = result is { } r ? r.Union(badge.WorldRect) : badge.WorldRect;
                }

                var waypoints = edge.RoutePoints;
                // A null or empty route adds no points, but the label and badge above still count.
                if (waypoints is not null && waypoints.Count > 0) {
                    // Each point is snapped outward to whole units, e.g. (2.3, 4.7) gives floors 2
                    // and 4 and ceilings 3 and 5.
                    foreach (var point in waypoints) {
                        var pad = new Rect(
                            (int)Math.Floor(point.X),
                            (int)Math.Floor(point.Y),
                            (int)Math.Ceiling(point.X),
                            (int)Math.Ceiling(point.Y));
                        result = result is { } r ? r.Union(pad) : pad;
                    }
                }
            }

            // Still null when no node or qualifying edge carried a focused id.
            return result;
        }
    }
}
