/*
 * Groups the sizes, spacings, colours and alpha values of the map renderer into one immutable
 * positional record, so a whole style can be passed around as a single value. The first
 * thirty-three parameters have no defaults and must all be supplied; only the three region
 * settings fall back to defaults. Because it is a record, two styles with equal settings compare
 * equal, and variants can be derived with a with expression.
 */
using Elvoro.VisualCore.Color;

namespace Elvoro.Rendering.Canvas.Composition.Support;

/// <summary>Tunables for the visual-core map renderer.</summary>
public sealed record MapVisualStyle(
    double MarkerWorldRadius, double MinimumMarkerScreenRadius, double LabelWorldFontSize,
    double LocationLabelMinimumScreenSize, double MinimumFontScreenSize,
    double LabelGapWorld, double LabelMaximumWidth, double LabelBoxPaddingX, double LabelBoxPaddingY, double LabelBoxRadius,
    int DefaultWorldWidth, int DefaultWorldHeight,
    double MarkerHaloScale, byte MarkerHaloAlpha, RgbaColor MarkerRing, double MarkerRingWidth,
    RgbaColor PlaceholderOutline, double PlaceholderOutlineWidth, double StarInnerRadiusRatio,
    double SubjectWorldRadius, double SubjectLabelWorldFontSize, double SubjectLabelGapWorld, double SubjectLabelMaximumWidthWorld,
    double ClusterPlatePaddingWorld, double ClusterPlateRadiusWorld, double GlyphInsetScale,
    RgbaColor SubjectRing, double SubjectRingWidth, RgbaColor HeldRing, double HeldRingWidth,
    RgbaColor TrackedRing, double TrackedRingExtraWorld, double TrackedRingWidth,
    byte RegionFillAlpha = 55, byte RegionStrokeAlpha = 150, double RegionStrokeWidth = 1.5)
{
    /// <summary>
    /// Built once and shared through a get-only static property. It leaves out the region
    /// parameters, so it gets fill alpha 55, stroke alpha 150 and stroke width 1.5. Each FromArgb
    /// call takes alpha first, so TrackedRing has alpha 235.
    /// </summary>
    public static MapVisualStyle Canonical { get; } = new(
        MarkerWorldRadius: 9, MinimumMarkerScreenRadius: 3, LabelWorldFontSize: 13,
        LocationLabelMinimumScreenSize: 4, MinimumFontScreenSize: 7,
        LabelGapWorld: 10, LabelMaximumWidth: 360, LabelBoxPaddingX: 6, LabelBoxPaddingY: 3, LabelBoxRadius: 4,
        DefaultWorldWidth: 1600, DefaultWorldHeight: 1000,
        MarkerHaloScale: 1.9, MarkerHaloAlpha: 70, MarkerRing: RgbaColors.White, MarkerRingWidth: 2,
        PlaceholderOutline: RgbaColor.FromArgb(80, 255, 255, 255), PlaceholderOutlineWidth: 1, StarInnerRadiusRatio: 0.4,
        SubjectWorldRadius: 13, SubjectLabelWorldFontSize: 9, SubjectLabelGapWorld: 4,
        SubjectLabelMaximumWidthWorld: 32, ClusterPlatePaddingWorld: 9, ClusterPlateRadiusWorld: 10, GlyphInsetScale: 1.35,
        SubjectRing: RgbaColor.FromArgb(220, 255, 255, 255), SubjectRingWidth: 2,
        HeldRing: RgbaColor.FromArgb(150, 200, 200, 200), HeldRingWidth: 1.5,
        TrackedRing: RgbaColor.FromArgb(235, 255, 196, 0), TrackedRingExtraWorld: 4, TrackedRingWidth: 2.5);
}
