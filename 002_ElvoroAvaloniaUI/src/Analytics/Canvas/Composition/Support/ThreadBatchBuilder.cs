/*
 * Packages thread-timeline inputs into one build result. Build computes the timeline geometry and
 * wraps the same inputs in a ThreadBatchMsg, returning both together so the message and its layout
 * come from identical data. RoleColor maps an optional thread role to a palette color.
 */
using Elvoro.AvaloniaUI.Analytics.Canvas.Composition.Messages;
using Elvoro.VisualCore.Analytics;
using Elvoro.VisualCore.Color;

namespace Elvoro.AvaloniaUI.Analytics.Canvas.Composition.Support;

internal static class ThreadBatchBuilder
{
    internal static AnalyticsThreadBatchBuild Build(
        IReadOnlyList<ThreadLaneSpec> lanes,
        int sceneCount,
        IReadOnlyList<ThreadMarkerSpec> markers,
        IReadOnlyList<LineVerticalMarker> rules,
        IReadOnlyList<ThreadOverlayGhostSpec> overlayGhosts,
        int overlaySceneCount,
        string overlayLabel,
        IReadOnlyList<LineXAxisSpanSpec> xAxisGroups,
        double viewportWidth,
        double xStretch)
    {
        // Only lanes and markers are checked, so a null in either throws before any geometry is
        // computed.
        ArgumentNullException.ThrowIfNull(lanes);
        ArgumentNullException.ThrowIfNull(markers);

        // The geometry takes every input except overlayLabel, which only the message carries.
        var layout = ThreadTimelineGeometry.Compute(
            lanes, sceneCount, markers, rules, overlayGhosts, overlaySceneCount, viewportWidth, xStretch, xAxisGroups);
        var msg = new ThreadBatchMsg(
            lanes, sceneCount, markers, rules, overlayGhosts, overlaySceneCount, overlayLabel,
            xAxisGroups, viewportWidth, xStretch);
        return new AnalyticsThreadBatchBuild(msg, layout);
    }

    /// <summary>
    /// A null role falls back to the neutral color; any enum value outside the four named roles
    /// throws instead of getting a default.
    /// </summary>
    internal static RgbaColor RoleColor(AnalyticsThreadRole? role, ChartPaletteMsg palette) => role switch
    {
        AnalyticsThreadRole.Plant => palette.RolePlant,
        AnalyticsThreadRole.Reveal => palette.RoleReveal,
        AnalyticsThreadRole.Misdirect => palette.RoleMisdirect,
        AnalyticsThreadRole.Payoff => palette.RolePayoff,
        null => palette.Neutral,
        _ => throw new ArgumentOutOfRangeException(nameof(role), role, "Unknown thread role."),
    };
}
