/*
 * Holds the fixed layout, typography, opacity, count and timing numbers shared by the analytics
 * canvas charts, grouped by chart family: dual-axis charts, axes, callouts, bars, embedded charts,
 * grids, lines, threads, trees, graphs, goal weeks, usage trends and passage spines. Every member
 * is a compile-time const, so each value is copied into the code that reads it when that code
 * compiles, and nothing here holds state or needs setup. A few constants are defined in terms of
 * others, so editing the source constant moves the derived one too. The single method multiplies a
 * world radius by a scale and clamps the result between a minimum and maximum screen radius,
 * keeping a badge dot within those bounds at any scale.
 */
namespace Elvoro.AvaloniaUI.Analytics.Canvas;

/// <summary>
/// Static and stateless; because every value is const, a change reaches other assemblies only after
/// they are rebuilt, and any value used in a switch case or attribute argument must stay a constant
/// expression.
/// </summary>
public static class ChartSpacing
{
    /// <summary>
    /// Dual-axis chart metrics. Names ending in WorldPx are lengths in canvas world units;
    /// ClampedBadgeScreenRadius below shows the pattern of turning a world length into a screen
    /// length by multiplying by a scale.
    /// </summary>
    public const double DualAxisChartBandWidthWorldPx = 420;
    /// <summary>
    /// Unitless ratio, unlike the pixel lengths around it, so it does not scale with zoom.
    /// </summary>
    public const double DualAxisChartMinBandAspect = 0.9;
    public const double DualAxisLabelHitHeightWorldPx = 18;
    public const double DualAxisSceneLabelFontSizeWorldPx = 12;
    public const double DualAxisSceneLabelGapWorldPx = 10;
    public const double DualAxisSceneLabelBaselineOffsetWorldPx = 4;
    public const double DualAxisChartTopWorldPx = 54;
    public const double DualAxisChartBottomWorldPx = 34;
    public const double DualAxisChartRowHeightWorldPx = 30;
    public const double DualAxisChartLeftGutterWorldPx = 250;
    public const double DualAxisChartRightGutterWorldPx = 250;
    public const double DualAxisNarrativeGroupColumnWidthWorldPx = 120;
    public const double DualAxisNarrativeGroupTickWidthWorldPx = 5;
    public const double DualAxisNarrativeGroupLabelGapWorldPx = 8;
    /// <summary>
    /// Thickness steps run base 1.5, hover 2.5, selected 4, with the halo width equal to the base
    /// thickness as a separate literal.
    /// </summary>
    public const double DualAxisLineThicknessWorldPx = 1.5;
    public const double DualAxisSelectedLineThicknessWorldPx = 4;
    public const double DualAxisHoverLineThicknessWorldPx = 2.5;
    public const double DualAxisEmphasisHaloWidthWorldPx = 1.5;
    public const double DualAxisLineHitSlackWorldPx = 8;
    public const double BetaAverageLineThicknessWorldPx = 4;
    /// <summary>
    /// Alpha constants are bytes, so they range 0 to 255, where 255 is fully opaque; 88 gives about
    /// 35 percent opacity.
    /// </summary>
    public const byte BetaReaderDotAlpha = 88;
    /// <summary>
    /// Names ending in plain Px carry no World marker, unlike the dual-axis group above.
    /// </summary>
    public const double AxisTickLengthPx = 4;
    public const double AxisCullSlackPx = 1;
    /// <summary>
    /// Arc plot padding is asymmetric: 12 on each side but 34 on top and 28 at the bottom.
    /// </summary>
    public const double ArcPlotPadLeftPx = 12;
    public const double ArcPlotPadRightPx = 12;
    public const double ArcPlotPadTopPx = 34;
    public const double ArcPlotPadBottomPx = 28;
    public const double MetricPlotPadExtraPx = 4;
    public const double MetricAxisLabelFontSize = 14;
    public const double ArcAxisLabelFontSize = 10.5;
    public const double CompactCalloutLabelFontSize = 11.5;
    public const double CompactCalloutLabelMaxWidthPx = 160;
    public const double ActiveCalloutLabelFontSize = 12.5;
    public const double ActiveCalloutLabelMaxWidthPx = 240;
    /// <summary>
    /// Line and count limits are int while sizes are double, so they cannot be fractional.
    /// </summary>
    public const int ActiveCalloutMaxLines = 3;
    public const int MetricSceneDetailBodyMaxLines = 6;
    /// <summary>
    /// Taken with ActiveCalloutLabelFontSize, a line is 1.25 × 12.5 = 15.625 high, so the three
    /// lines allowed by ActiveCalloutMaxLines span 46.875 before any padding is added.
    /// </summary>
    public const double ActiveCalloutLineHeightMultiplier = 1.25;
    public const double ActiveCalloutVerticalPadPx = 10;
    public const double ActiveCalloutHorizontalPadPx = 12;
    public const double XAxisGroupRowHeightWorldPx = 28;
    public const double XAxisGroupLabelClearanceWorldPx = 8;
    /// <summary>
    /// The gap used without category labels is a separate, much smaller literal (12 against 38.2);
    /// changing one leaves the other as it is.
    /// </summary>
    public const double XAxisGroupTopGapWorldPx = 38.2;
    public const double XAxisGroupTopGapWithoutCategoryLabelsWorldPx = 12;
    public const double XAxisGroupBottomPadWorldPx = 12;
    public const double XAxisGroupTickHeightWorldPx = 4;
    public const double XAxisGroupLabelFontSize = 10.5;
    public const double HoverRingPadPx = 2.5;
    public const double PinRingPadPx = 4.5;
    public const double DefaultDatumCornerRadiusPx = 12;
    public const double HoverBorderWidthPx = 2;
    public const double PinBorderWidthPx = 3;
    /// <summary>
    /// 140 out of 255 is about 55 percent opacity for the pin glow.
    /// </summary>
    public const byte PinGlowAlpha = 140;
    public const double PinGlowBlurPx = 6;
    public const double PinGlowSpreadPx = 2;
    /// <summary>
    /// Bar chart layout in plain pixels; the row step of 26 is larger than the bar height of 14,
    /// leaving 12 between bars if bars are stacked one per step.
    /// </summary>
    public const double BarChartPadPx = 14;
    public const double BarRowStepPx = 26;
    public const double BarLabelWidthPx = 156;
    public const double BarLabelGapPx = 8;
    public const double BarMaxWidthPx = 200;
    public const double BarHeightPx = 14;
    public const double BarCornerRadiusPx = 3;
    public const double BarDetailGapPx = 8;
    public const double BarDetailWidthPx = 96;
    public const double BarColumnGapPx = 56;
    public const double BarTitleBandPx = 24;
    public const double BarLabelFontSize = 12.5;
    public const double BarDetailFontSize = 11;
    public const double BarTitleFontSize = 11;
    /// <summary>
    /// Same value as EmbeddedBarWidthFraction but a separate literal; with
    /// BarCategoryBandWorldWidthPx of 64, a 0.6 ratio gives 38.4 wide bars.
    /// </summary>
    public const double BarWidthRatio = 0.6;
    public const double BarValueLabelGapWorldPx = 4;
    public const double BarClickSlopWorldPx = 4;
    /// <summary>
    /// Level-of-detail floors are screen sizes; the grid text floor (2.5) sits below the chart node
    /// floor (4).
    /// </summary>
    public const double ChartNodeLodFloorPx = 4;
    public const double GridFrameTextLodFloorPx = 2.5;
    public const double AxisLeftGutterWorldPx = 56;
    /// <summary>
    /// Holds the same 78.2 as EmbeddedChartPadBottomPx, but each is its own literal and they do not
    /// track each other.
    /// </summary>
    public const double AxisBottomGutterWorldPx = 78.2;
    public const double AxisTopPaddingWorldPx = 20;
    public const double AxisRightPaddingWorldPx = 16;
    /// <summary>
    /// An int tick-count target, not a spacing.
    /// </summary>
    public const int AxisTargetTickCount = 5;
    public const double AxisTickLabelFontSize = 11;
    public const double AxisCategoryLabelFontSize = 11;
    public const double XAxisLabelMaximumWidthWorldPx = 100;
    public const double XAxisLabelHorizontalClearanceWorldPx = 12;
    /// <summary>
    /// Numerically equal to InteractiveChartDefaultXStretch, but written out separately; editing
    /// either constant does not update the other.
    /// </summary>
    public const double XAxisLabelMinimumXStretch = 5.090909090909091;
    public const int XAxisLabelMaximumLines = 2;
    public const double XAxisLabelLineHeightWorldPx = 13.2;
    /// <summary>
    /// Degrees, not radians; a negative value turns the other way from a positive one of the same
    /// size.
    /// </summary>
    public const double BarCategoryLabelAngleDegrees = -45;
    public const double BarCategoryLabelClearanceWorldPx = 4;
    public const double AxisCategoryLabelBaselinePadWorldPx = 2;
    public const double AxisCategoryLabelMinScreenStepPx = 46;
    public const byte AxisLineAlpha = 150;
    public const byte AxisGridlineAlpha = 40;
    public const byte AxisZeroLineAlpha = 110;
    public const byte AxisLabelAlpha = 220;
    /// <summary>
    /// Embedded chart padding; the bottom pad (78.2) is far larger than the 4 on each side.
    /// </summary>
    public const double EmbeddedChartPadLeftPx = 4;
    public const double EmbeddedChartPadRightPx = 4;
    public const double EmbeddedChartPadTopPx = 20;
    public const double EmbeddedChartPadBottomPx = 78.2;
    public const double EmbeddedChartLabelFontSize = 11;
    public const double EmbeddedChartValueFontSize = 9.5;
    public const double EmbeddedChartDateLabelGapPx = 4;
    public const byte EmbeddedChartLabelAlpha = 220;
    public const byte EmbeddedChartAxisAlpha = 150;
    public const byte EmbeddedChartHoverLineAlpha = 110;
    public const byte EmbeddedPrimaryBandFillAlpha = 130;
    public const byte EmbeddedPrimaryBandLineAlpha = 220;
    /// <summary>
    /// With a 64 pitch and a 0.6 width fraction, an embedded bar is 38.4 wide and leaves 25.6 of
    /// the pitch unfilled.
    /// </summary>
    public const double EmbeddedBarColumnPitchPx = 64;
    public const double EmbeddedBarWidthFraction = 0.6;
    public const double BarCategoryBandWorldWidthPx = 64;
    public const double BarPlotWorldHeightPx = 220;
    public const double BarSeriesGroupGapWorldPx = 24;
    public const double BarSeriesTitleFontSize = 12;
    /// <summary>
    /// Grid metrics; a 22 cell plus a 1 gap gives a 23 step between cell origins when the gap sits
    /// between cells.
    /// </summary>
    public const double GridPaddingWorldPx = 8;
    public const double GridLabelWidthWorldPx = 120;
    public const double GridHeaderHeightWorldPx = 18;
    public const double GridCellWidthWorldPx = 22;
    public const double GridCellHeightWorldPx = 22;
    public const double GridCellGapWorldPx = 1;
    public const double GridCellRadiusPx = 2;
    public const double GridCellClickSlopWorldPx = 4;
    public const double PresenceCountBadgeWidthWorldPx = 72;
    /// <summary>
    /// Byte alpha of 70, about 27 percent, compared with 28 (about 11 percent) for empty cells
    /// below.
    /// </summary>
    public const byte PresenceMinimumCellAlpha = 70;
    public const double GridCellOutlineWidthPx = 1;
    public const byte GridCellOutlineAlpha = 90;
    public const byte GridEmptyCellFillAlpha = 28;
    public const double GridHeaderMinScreenStepPx = 54;
    public const double GridLabelFontSize = 11.5;
    public const double GridRowSwatchSizeWorldPx = 9;
    public const double GridRowSwatchGapWorldPx = 6;
    public const double GridRowSwatchRadiusWorldPx = 2;
    public const double GridHeaderFontSize = 9.5;
    public const double GridCellTextFontSize = 10.5;
    /// <summary>
    /// Matrix grid sizes are separate from the plain grid sizes: cells of 126 by 39 with a gap of
    /// 4, against 22 by 22 with a gap of 1.
    /// </summary>
    public const double MatrixGridLabelWidthWorldPx = 220;
    public const double MatrixGridHeaderHeightWorldPx = 54;
    public const double MatrixGridCellWidthWorldPx = 126;
    public const double OutcomeGridTimelineColumnWidthWorldPx = 184;
    /// <summary>
    /// An int line limit; two header lines at 15 per line take 30 world units.
    /// </summary>
    public const int OutcomeGridTimelineHeaderMaxLines = 2;
    public const double OutcomeGridTimelineHeaderFontSize = 12;
    public const double OutcomeGridCornerCaptionFontSize = 11;
    public const double OutcomeGridTimelineHeaderLineHeightWorldPx = 15;
    public const double GridHeaderLineHeightWorldPx = 12;
    public const double MatrixGridCellHeightWorldPx = 39;
    public const double MatrixGridCellGapWorldPx = 4;
    public const byte GridLabelAlpha = 210;
    public const byte GridHeaderAlpha = 130;
    public const byte GridCellTextAlpha = 235;
    public const double LinePointSpacingWorldPx = 22;
    /// <summary>
    /// Stretch bounds: the minimum 0.5 and maximum 6 are unitless, and the default 5.09… lies
    /// between them.
    /// </summary>
    public const double MetricGraphMinXStretch = 0.5;
    public const double InteractiveChartMaximumXStretch = 6;
    public const double InteractiveChartDefaultXStretch = 5.090909090909091;
    /// <summary>
    /// Arc lines (6 thick, 9.5 marker radius) are drawn heavier than standard lines (4.5 and 8.5).
    /// </summary>
    public const double ArcLineThicknessWorldPx = 6;
    public const double ArcMarkerRadiusWorldPx = 9.5;
    public const double StandardLineThicknessWorldPx = 4.5;
    public const double StandardMarkerRadiusWorldPx = 8.5;
    public const double LinePlotWorldHeightPx = 240;
    public const double LineMarkerHitSlackPx = 8;
    /// <summary>
    /// Byte alpha of 210, about 82 percent.
    /// </summary>
    public const byte StatusTrendBandFillAlpha = 210;
    public const double StatusTrendBoundaryThicknessWorldPx = 1.5;
    public const double LineSinglePointColumnHalfWidthPx = 6;
    public const double LineCalloutLabelGapPx = 20;
    public const double LineCalloutDotLabelPadPx = 22;
    /// <summary>
    /// An int upper bound on passes, not a pixel value.
    /// </summary>
    public const int LineCalloutMaxDeclutterPasses = 200;
    public const double LineVerticalMarkerThicknessPx = 2.5;
    public const double LineVerticalMarkerCaptionTopReserveWorldPx = 60;
    public const double LineVerticalMarkerTopInsetWorldPx = 16;
    public const double LineVerticalMarkerBadgeLineGapWorldPx = 16;
    /// <summary>
    /// In ClampedBadgeScreenRadius, a world radius of 9 with the bounds 4 and 12 gives 2.25 raised
    /// to 4 at scale 0.25, 9 kept at scale 1, and 18 cut to 12 at scale 2.
    /// </summary>
    public const double LineVerticalMarkerBadgeWorldRadiusPx = 9;
    /// <summary>
    /// The minimum must not exceed the maximum: Math.Clamp throws ArgumentException when min is
    /// greater than max.
    /// </summary>
    public const double LineVerticalMarkerBadgeMinScreenRadiusPx = 4;
    public const double LineVerticalMarkerBadgeMaxScreenRadiusPx = 12;
    public const double AxisAttachedLabelEdgeInsetWorldPx = 8;
    /// <summary>
    /// A ratio applied to a badge size, not a length.
    /// </summary>
    public const double MarkerBadgeIconInsetRatio = 0.7;
    public const double BarMinimumBodyGapWorldPx = 4;
    public const double LineActiveCalloutPadPx = 28;
    public const double LineActiveLabelClampMarginPx = 8;
    /// <summary>
    /// Dash on 4 and off 3 gives a repeating 7 pixel pattern.
    /// </summary>
    public const double LineOverlayDashOnPx = 4;
    public const double LineOverlayDashOffPx = 3;
    public const double LineHoverTitleOffsetYPx = 18;
    public const double LineHoverTitleFontSize = 13;
    public const double LineCrosshairRingRadiusPx = 6;
    /// <summary>
    /// Thread chart metrics; the lane height of 74 and point spacing of 48 set the plot grid in
    /// world units.
    /// </summary>
    public const double ThreadLaneLabelWidthWorldPx = 164;
    public const double ThreadPlotTopPadWorldPx = 28;
    public const double ThreadPlotBottomPadWorldPx = 26;
    public const double ThreadPlotRightPadWorldPx = 18;
    public const double ThreadLaneHeightWorldPx = 74;
    public const double ThreadScenePointSpacingWorldPx = 48;
    public const double ThreadMarkerRadiusWorldPx = 6;
    public const double ThreadMarkerHitSlackWorldPx = 8;
    public const double ThreadLaneLabelFontSize = 11.5;
    public const double ThreadLaneLabelHoverUnderlineGapWorldPx = 2;
    public const double ThreadLaneLabelHoverUnderlineThicknessWorldPx = 1.5;
    public const double ChartLabelHoverUnderlineGapWorldPx = 2;
    public const double ChartLabelHoverUnderlineThicknessPx = 1.5;
    public const double ThreadRuleThicknessWorldPx = 2;
    public const double ThreadRuleTopInsetWorldPx = 14;
    public const double ThreadRuleBadgeLineGapWorldPx = 14;
    /// <summary>
    /// With the 4 to 11 bounds, an 8 world radius at scale 1.5 gives 12, which is cut to 11; at
    /// scale 0.4 it gives 3.2, raised to 4.
    /// </summary>
    public const double ThreadRuleBadgeWorldRadiusPx = 8;
    public const double ThreadRuleBadgeMinScreenRadiusPx = 4;
    public const double ThreadRuleBadgeMaxScreenRadiusPx = 11;
    public const double ThreadClickSlopWorldPx = 4;
    public const double ThreadWarningBadgeGapWorldPx = 10;
    public const double ThreadWarningBadgeRadiusWorldPx = 4;
    public const double ThreadMomentRadiusWorldPx = 5.5;
    public const double ThreadMomentOutlineWidthWorldPx = 1.25;
    /// <summary>
    /// The 15 centre spacing is wider than the 11 diameter from the 5.5 radius, leaving 4 between
    /// neighbouring marks.
    /// </summary>
    public const double ThreadMomentCenterSpacingWorldPx = 15;
    public const double ThreadMomentRowOffsetWorldPx = 7.5;
    /// <summary>
    /// With 3 columns per row and at most 6 visible marks, visible moment marks fill at most two
    /// rows.
    /// </summary>
    public const int ThreadMomentColumnsPerRow = 3;
    public const int ThreadMaximumVisibleMomentMarks = 6;
    public const double ThreadOverflowHalfWidthWorldPx = 9;
    public const double ThreadOverflowFontSizeWorldPx = 7;
    public const double ThreadOverflowTextBaselineOffsetWorldPx = 2.5;
    public const double ThreadMomentManuscriptHaloGapPx = 2;
    /// <summary>
    /// Tree spacing: choice layers and nodes use tighter spacing (280 and 72) than ordinary ones
    /// (420 and 120).
    /// </summary>
    public const double TreeLayerSpacingWorldPx = 420;
    public const double TreeChoiceLayerSpacingWorldPx = 280;
    public const double TreeNodeSpacingWorldPx = 120;
    public const double TreeChoiceNodeSpacingWorldPx = 72;
    public const double TreePadXWorldPx = 80;
    public const double TreePadYWorldPx = 96;
    public const double TreeNodeCornerRadiusPx = 10;
    public const double TreeNodeLabelFontSize = 13;
    public const double TreeNodeLabelLinkUnderlineGapWorldPx = 1;
    public const double TreeNodeLabelLinkUnderlineThicknessWorldPx = 1.5;
    public const double TreeNodeMarkerSizeWorldPx = 16;
    public const double TreeNodeMarkerStrokeWidthWorldPx = 1.8;
    public const double TreeNodeMarkerRadiusRatio = 0.31;
    public const double TreeNodeMarkerInsetRatio = 0.12;
    public const double TreePlanMarkerRotationDegrees = 45;
    public const double TreeNodeMarkerRelationshipRingRadiusRatio = 0.46;
    public const double TreeNodeMarkerRelationshipRingStrokeWidthWorldPx = 1.4;
    public const double TreeNodeMarkerReservedWidthWorldPx = 25;
    public const double TreeNodeSemanticGlyphSizeWorldPx = 16;
    public const double TreeNodeSemanticGlyphReservedWidthWorldPx = 25;
    /// <summary>
    /// Alpha scale factors are float multipliers between 0 and 1, unlike the byte alphas elsewhere.
    /// </summary>
    public const float TreeNodeSemanticGlyphAlphaScale = 0.82f;
    public const double TreeNodeTerminalGlyphSizeWorldPx = 14;
    public const double TreeNodeTerminalGlyphInsetWorldPx = 4;
    public const double TreeNodeTerminalGlyphReservedWidthWorldPx = 22;
    public const double TreeNodeOutcomeBadgeReservedWidthWorldPx = 26;
    public const float TreeNodeTerminalGlyphAlphaScale = 0.9f;
    public const double TreeNodeMarkerDividerInsetWorldPx = 5;
    public const double TreeNodeMarkerDividerWidthPx = 1;
    public const byte TreeNodeMarkerDividerAlpha = 48;
    public const double TreeNodeValenceGlyphSizeWorldPx = 12;
    public const double TreeNodeValenceGlyphInsetWorldPx = 4;
    public const double TreeNodeValenceGlyphReservedWidthWorldPx = 20;
    public const byte TreeNodeBorderAlpha = 72;
    public const double TreeNodeBorderWidthPx = 1;
    /// <summary>
    /// A size multiplier: 1.035 grows a node by 3.5 percent on hover.
    /// </summary>
    public const double TreeNodeHoverScale = 1.035;
    public const byte TreeNodeHoverGlowAlpha = 78;
    public const double TreeNodeHoverGlowBlurPx = 10;
    public const double TreeNodeHoverGlowSpreadPx = 2;
    /// <summary>
    /// An int duration in milliseconds.
    /// </summary>
    public const int TreeNodeHoverFadeInMs = 90;
    public const double TreeNodeLabelLineHeightMultiplier = 1.18;
    public const double TreeEdgeLabelLineHeightMultiplier = 1.18;
    public const double TreeConnectorReasonHoverMaxWidthPx = 360;
    public const double TreeNodeTitleHoverMaxWidthPx = 360;
    public const double TreeEdgeLabelFontSize = 11;
    public const int TreeEdgeLabelMaxLines = 2;
    public const double TreeEdgeLabelPaddingHPx = 8;
    public const double TreeEdgeLabelPaddingVPx = 4;
    public const double TreeEdgeLabelCornerRadiusPx = 6;
    /// <summary>
    /// Off-path opacities are floats near zero: nodes at 12 percent, edges at 8 percent.
    /// </summary>
    public const float TreeOffPathNodeOpacity = 0.12f;
    public const float TreeOffPathEdgeOpacity = 0.08f;
    public const double TreeEdgeCurveFactor = 0.45;
    public const double TreeLoopbackFieldClearanceWorldPx = 56;
    public const double TreeLoopbackMinDepthWorldPx = 48;
    public const double TreeLoopbackMaxDepthWorldPx = 420;
    public const double TreeLoopbackDepthSpanScaleWorldPx = 1500;
    public const double TreeLoopbackFlareWorldPx = 90;
    public const double TreeArrowheadLengthWorldPx = 13;
    /// <summary>
    /// Math.PI / 7 is evaluated at compile time and is about 0.449 radians, roughly 25.7 degrees.
    /// </summary>
    public const double TreeArrowheadSpreadRadians = System.Math.PI / 7;
    public const double TreeEdgeLabelGapWorldPx = 12;
    public const double TreeNodeMinHeightPx = 38;
    /// <summary>
    /// Minimum width 118 stays below maximum 184.
    /// </summary>
    public const double TreeNodeMinWidthPx = 118;
    public const double TreeNodeMaxWidthPx = 184;
    /// <summary>
    /// Bound to TreeNodeMaxWidthPx, so path nodes are 184 wide and follow any change to that
    /// maximum.
    /// </summary>
    public const double TreePathNodeWidthPx = TreeNodeMaxWidthPx;
    /// <summary>
    /// Derived as 38 + 10 = 48, so raising TreeNodeMinHeightPx raises this height by the same
    /// amount.
    /// </summary>
    public const double TreePathNodeHeightPx = TreeNodeMinHeightPx + 10;
    public const double TreeDecisionChipMinHeightPx = 44;
    public const int TreePathNodeLabelMaxLines = 2;
    public const double TreeOutcomeBadgeSizeWorldPx = 22;
    public const double TreeOutcomeBadgeNodeInsetWorldPx = 4;
    public const double TreeOutcomeBadgeLabelGapWorldPx = 6;
    public const double TreeOutcomeBadgeBorderWidthPx = 1.5;
    public const double TreeOutcomeBadgeGlyphSizeWorldPx = 12;
    public const double TreeOutcomeFlyoutMaxWidthPx = 340;
    public const double TreeOutcomeFlyoutSpacingPx = 10;
    public const double TreeOutcomeFlyoutItemSpacingPx = 3;
    public const double TreeOutcomeFlyoutSwatchSizePx = 10;
    public const double TreeNodePaddingHPx = 14;
    public const double TreeNodePaddingVPx = 9;
    public const double TreeEdgeLabelMaxWidthPx = 210;
    public const double TreeClickSlopWorldPx = 4;
    public const double GraphArrowLengthPx = 10;
    public const double GraphDirectedEdgeOffsetPx = 8;
    public const double GraphNodeLabelFontSize = 13;
    public const double GraphMirrorPublishIntervalMs = 33;
    public const double GraphNodeLabelPadPx = 2;
    public const double GraphNodeClickSlopWorldPx = 6;
    /// <summary>
    /// Same PI / 7 as TreeArrowheadSpreadRadians but a separate expression; changing one does not
    /// change the other.
    /// </summary>
    public const double GraphArrowheadSpreadRadians = System.Math.PI / 7;
    /// <summary>
    /// An int node count, not a duration.
    /// </summary>
    public const int GraphHardPauseNodes = 2500;
    /// <summary>
    /// Time budgets in milliseconds as doubles: step cap 16, frame cap 40, step budget 16.7.
    /// </summary>
    public const double GraphStepHardCapMs = 16;
    public const double GraphFrameHardCapMs = 40;
    public const double GraphStepBudgetMs = 16.7;
    /// <summary>
    /// Two scale thresholds; the hide scale 0.12 lies below the minimum scale 0.35.
    /// </summary>
    public const double GraphEdgeLodMinScale = 0.35;
    public const double GraphEdgeLodHideScale = 0.12;
    public const byte GoalWeekMissedBarAlpha = 60;
    public const byte GoalWeekNoGoalBarAlpha = 110;
    public const byte GoalWeekNoDataAlpha = 90;
    public const byte GoalWeekGoalLineAlpha = 130;
    /// <summary>
    /// Width ratio 0.72 and fill fractions of 0.98 are unitless, not lengths.
    /// </summary>
    public const double GoalWeekBarWidthRatio = 0.72;
    public const double GoalWeekFitFillFraction = 0.98;
    public const double UsageTrendMinXStretch = 0.32;
    public const double UsageTrendFitFillFraction = 0.98;
    public const double UsageTrendGuideThicknessPx = 2;
    public const double TreeConnectorDarkenFactor = 0.72;
    /// <summary>
    /// An int count of spine nodes per row; 3 nodes at 292 column spacing span 584 between the
    /// first and last centres.
    /// </summary>
    public const int PassageSpineNodesPerRow = 3;
    public const double PassageSpineColumnSpacingWorldPx = 292;
    public const double PassageSpineRowGapWorldPx = 64;
    public const double PassageOffshootSlotGapWorldPx = 28;
    public const double PassageOffshootHorizontalGapWorldPx = 18;
    /// <summary>
    /// Defined from the horizontal gap, so both stay at 18 together.
    /// </summary>
    public const double PassageOffshootVerticalGapWorldPx = PassageOffshootHorizontalGapWorldPx;
    /// <summary>
    /// Derived as 13 × 2 = 26, tying this gap to TreeNodeLabelFontSize; changing the tree label
    /// font size moves the gap too.
    /// </summary>
    public const double PassageOffshootTopGapWorldPx = TreeNodeLabelFontSize * 2;
    public const double PassageSpineWrapRouteClearanceWorldPx = 18;
    public const double WrappedThreadGroupHeaderFontSize = 14;
    public const double WrappedThreadGroupHeaderGapWorldPx = 18;
    public const double PassageSpikeMarkerSizePx = 46;
    public const double PassageSpikeMaximumMarkerWidthPx = 208;
    public const double GraphKeyboardFocusFillFraction = 0.45;
    public const double PassageSpikeLabelPaddingPx = 7;
    /// <summary>
    /// Byte alpha of 196, about 77 percent.
    /// </summary>
    public const byte PassageChildEdgeAlpha = 196;

    /// <summary>Returns a bounded badge-dot radius in desktop pixels.</summary>
    public static double ClampedBadgeScreenRadius(
        double worldRadius,
        double minScreenRadius,
        double maxScreenRadius,
        double scale) =>
        System.Math.Clamp(worldRadius * scale, minScreenRadius, maxScreenRadius);
}
