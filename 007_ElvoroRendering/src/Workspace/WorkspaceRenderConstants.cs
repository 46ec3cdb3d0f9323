/*
 * Holds the fixed sizes, alphas, timings and zoom thresholds that the workspace renderers read,
 * plus two helpers that turn a camera or world scale into a fade or size factor. Lod reads the LOD
 * values for its text, detail and label checks, and WorkspaceEffectSpecs reads the selection, drag
 * and hover values when it builds item effects. Nothing here holds mutable state, so callers may
 * read these values from anywhere and in any order.
 */
using System;
using Elvoro.VisualCore.Geometry;

namespace Elvoro.Rendering.Workspace;

/// <summary>Sizes, alphas, timings and zoom thresholds shared by the workspace renderers.</summary>
public static class WorkspaceRenderConstants
{
    public const double SceneBorderTopEdgeWidthScale = 3.5;
    /// <summary>
    /// WorkspaceEffectSpecs.Hover passes this as FadeInMs, so changing it changes only the hover
    /// fade, since selection and drag set their own fade of zero.
    /// </summary>
    public const int HoverFadeDurationMs = 80;
    public const double HoverQuietPeriodMs = 45;
    public const double HoverQuietPeriodMovementToleranceScreenPx = 4;
    public const int HoverCornerRadius = 4;
    public const double HoverStyleBorderWidth = 2;
    public const int HoverShadowBlur = 7;
    public const int HoverShadowSpread = 1;
    public const double SelectionOutlineWidthPx = 1.5;
    /// <summary>
    /// These are byte alphas on a 0–255 scale, and WithAlpha writes them over the accent hue's own
    /// alpha, so 190 gives an outline about 75% opaque whatever alpha the hue had.
    /// </summary>
    public const byte SelectionOutlineAlpha = 190;
    public const byte SelectionFillAlpha = 12;
    public const byte SelectionGlowAlpha = 36;
    /// <summary>
    /// Drag copies the selection spec and overrides only ItemOpacity with this value, so a dragged
    /// item keeps the selection outline and glow but draws at 55% opacity.
    /// </summary>
    public const double DraggedItemOpacity = 0.55;
    public const int SelectionGlowBlurPx = 5;
    public const int SelectionGlowSpreadPx = 1;
    public const double BackgroundSectionDividerThickness = 1;
    public const double BackgroundSectionLabelFontSize = 16;
    public const double BackgroundSectionLabelInset = 12;
    public const double BackgroundSectionWashOpacity = 0.08;
    public const int FocusEmptySlotBarCornerRadius = 7;
    public const byte FocusEmptySlotBarGlowAlpha = 24;
    public const double FocusEmptySlotBarGlowSpread = 2.5;
    public const int FocusRailThickness = 16;
    public const double FocusSpaceGuideDashOnPx = 5;
    public const double FocusSpaceGuideDashOffPx = 5;
    public const double FocusSpaceGuideStrokeWidthPx = 1;
    public const double FocusEmptySlotGrowInDurationMs = 220;
    public const double TimestampLabelFontSize = 28;
    public const double FocusConnectThickness = 8;
    public const byte FocusConnectAlpha = 240;
    /// <summary>
    /// Unlike the double opacities elsewhere, this is a byte alpha, so 153 means 153/255, which is
    /// 0.6.
    /// </summary>
    public const byte FocusConnectContextOpacity = 153;
    public const float FocusConnectAccentStart = 0.18f;
    public const float FocusConnectAccentEnd = 0.82f;
    public const double FocusConnectMinThicknessPx = 1;
    public const double FocusConnectMaxThicknessPx = 10;
    public const double FocusConnectCasingWidthPx = 1.5;
    public const double PermanentConnectorChromeFadeFloorScale = 0.02;
    public const double FocusConnectPreviewDashOnPx = 6;
    public const double FocusConnectPreviewDashOffPx = 4;
    public const double FocusConnectPreviewDashMinPx = 3;
    public const double FocusConnectPreviewDashMaxPx = 14;
    public const double FocusConnectEmphasisOutlinePx = 2;
    public const double ConnectorCornerRadiusCapPx = 40;
    public const double TapThicknessScale = 0.5;
    public const double FocusConnectArrowLengthPx = 11;
    public const double FocusConnectArrowWidthPx = 8;
    public const double FocusConnectArrowCasingWidthPx = 0.75;
    public const double FocusConnectArrowMinimumWidthPx = 2;
    public const double FocusConnectArrowTipInsetPx = 2;
    public const int FocusHeaderCornerRadius = 5;
    public const double FocusLabelFontSize = 24;
    public const double FocusLabelPaddingPx = 6;
    public const double FocusTypeIconSize = 18;
    public const double FocusTypeIconGap = 6;
    public const double FocusTypeIconAlphaScale = 0.82;
    public const double BackgroundSectionLabelZoomExponent = 0.7;
    /// <summary>
    /// TruncateLabel keeps labels of up to 60 characters whole and cuts longer ones to their first
    /// 60 characters, adding no ellipsis.
    /// </summary>
    public const int LodMaxLabelChars = 60;
    /// <summary>
    /// Lod.ShouldDrawText draws text only when its on-screen font size is at least this value, and
    /// a size of exactly 5 still draws.
    /// </summary>
    public const double LodMinFontSize = 5;
    public const double LodMinStrokeWidth = 1;
    /// <summary>
    /// Lod.ShouldDrawDetail keeps detail at scales of 0.15 and up, and
    /// PermanentConnectorChromeScale uses the same value as the top of its fade range, so changing
    /// it moves both together.
    /// </summary>
    public const double LodSimplifyThreshold = 0.15;
    public const double LodTextFadeCeil = 4;
    public const double LodTextFadeFloor = 2;
    public const int ReasonCardCornerRadius = 6;
    public const double ReasonCardLabelFontSize = 11;
    public const int ReasonCardLabelMaxLines = 3;
    public const double ReasonCardReorderInsertionThicknessPx = 3;
    public const int SceneCardPadding = 18;
    public const int SceneCardSeparatorTop = 42;
    public const int SceneCardSeparatorThickness = 2;
    public const int SceneCardSummaryTop = 54;
    public const int SceneCardSummaryMaxLines = 7;
    public const int SceneCardSummaryMaxChars = 240;
    public const double SceneCardSeparatorAlphaScale = 0.88;
    public const double SceneCardSummaryAlphaScale = 0.84;
    public const double SceneCardSummaryLineHeightScale = 1.28;
    public const int SceneCornerRadius = 6;
    public const double SceneLabelFontSize = 15;
    public const double SceneVisibilityIconSize = 15;
    public const double SceneVisibilityIconGap = 8;
    public const double SceneVisibilityIconAlphaScale = 0.78;
    public const double SceneRecycledIconSize = 12;
    public const double SceneRecycledIconAlphaScale = 0.55;
    public const double SceneSummaryFontSize = 12;
    public const double SceneMetadataFontSize = 10;
    public const double SceneMetadataAlphaScale = 0.78;
    public const double TimestampHeaderBorderWidthPx = 3;
    public const double TimestampHeaderLeftEdgeWorldWidth = 14;
    public const double WorkspaceViewportCullMarginScreenPx = 80;
    public const double GlideSnapshotOverscanFactor = 1.75;
    public const double GlideSnapshotRecaptureScaleRatioThreshold = 1.5;
    public const double HoverStickyExitBufferScreenPx = 3;

    /// <summary>
    /// Narrows the camera scale to float and hands it to LodMath.FadeOpacity, with 0.02 as the
    /// floor and LodSimplifyThreshold as the upper bound of the fade range.
    /// </summary>
    public static float PermanentConnectorChromeScale(double cameraScale) =>
        LodMath.FadeOpacity((float)cameraScale, (float)PermanentConnectorChromeFadeFloorScale, (float)LodSimplifyThreshold);

    public static float BackgroundSectionLabelScale(double worldScale)
    {
        // A negative base would make Math.Pow return NaN, so this guard returns 0 instead; a scale
        // of zero gives 0 either way.
        if (worldScale <= 0)
        {
            return 0f;
        }

        // Below 1 the label shrinks more slowly than the world: a scale of 0.5 gives 0.5^0.7 ≈
        // 0.62, and 0.1 gives about 0.2. At 1 or above the result is capped at 1, so labels never
        // grow past their base size.
        return (float)(worldScale < 1 ? Math.Pow(worldScale, BackgroundSectionLabelZoomExponent) : 1);
    }

    /// <summary>
    /// Declared static readonly rather than const, so other assemblies read the value at run time
    /// instead of having it compiled into them.
    /// </summary>
    public static readonly bool GlideSnapshotBlitEnabled = true;
}
