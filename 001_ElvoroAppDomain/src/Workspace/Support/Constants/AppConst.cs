namespace Elvoro.AppDomain.Workspace.Support.Constants;

/// <summary>
/// Elvoro AppDomain os constants file where all constants in the elvoro AppDomain are located
/// </summary>
public static class AppConst
{
    // Statistical depth — `~N scenes of history` for the scene-grid EMAs.
    /// <summary>Exponential moving average weight given to each new sample.</summary>
    public const double PipelineStatsEmaAlpha = 0.2;

    /// <summary>
    /// Fallback swatch tint for a newly minted tag <em>kind</em> when its direct folder has no
    /// <c>grandparentFolderColor</c> — instead of the child-inherits rule, the tint is
    /// "parent folder color, else this fallback". Muted sage,
    /// chosen through the same harmony gates as <c>DefaultItemBorderColors.SceneItemHex</c>.
    /// Pure logic/tint prep — no colors UI.
    /// </summary>
    public const string DefaultTagFallbackColorHex = "#6B8271";

    // Ribbon tiers
    /// <summary>
    /// Minimum overall-group width to use the full (Compact tier) or labeled (Comfortable) layout.
    /// Below this the Annotate/Workspace groups collapse to icon-only.
    /// </summary>
    public const int RibbonBreakpointCompact = 720;

    /// <summary>
    /// Minimum overall-group width to show the trailing Discuss and Analyse groups. Below this
    /// those groups hide entirely (the File menu is the fallback).
    /// </summary>
    public const int RibbonBreakpointMedium = 1000;

    // Scene editor panel
    /// <summary>Minimum width of the scene editor overlay panel in world-1.0 design space.</summary>
    public const double SceneEditorPanelMinWidth = 260.0;
    
    /// <summary>Default / initial width of the scene editor overlay panel.</summary>
    public const double SceneEditorPanelDefaultWidth = 286.0;
    
    /// <summary>Maximum width of the scene editor overlay panel.</summary>
    public const double SceneEditorPanelMaxWidth = 900.0;

    // Tag peek panel (same geometry as the scene editor panel)
    public const double TagPeekPanelMinWidth = 260.0;
    /// <summary>
    /// These match the scene editor's minimum and default, but the maximum is wider, at 1040.
    /// </summary>
    public const double TagPeekPanelDefaultWidth = 286.0;
    public const double TagPeekPanelMaxWidth = 1040.0;

    // Beta feedback report bin drawer (right-edge pull-tab)
    public const double BetaFeedbackBinDrawerWidth = 240.0;

    // Corkboard canvas
    /// <summary>World-space offset applied to the cursor world position when anchoring a pasted snippet (Ctrl+V / Ctrl+Shift+V), mirroring screen down-right.</summary>
    public const int CorkboardPasteOffsetWorldPx = 24;
    /// <summary>Default snippet rectangle width when dropping plain text.</summary>
    public const int SnippetDefaultWidth             = 160;
    
    /// <summary>Default snippet rectangle height when dropping plain text.</summary>
    public const int SnippetDefaultHeight            = 100;

    /// <summary>Deterministic fit for dropped/pasted image snippets: fit=fill, cropX/cropY=0.5, rotation=0, flipH/flipV=false. The hot drop path stores the metadata/reference immediately, aspect-faithful at the default fit — never decodes.</summary>
    public const int SnippetImageDefaultLongestSide = 240;
    
    /// <summary>Corner radius of snippet rectangles (px).</summary>
    public const int SnippetCornerRadius             = 8;
    
    /// <summary>Padding around snippet text (px).</summary>
    public const int SnippetTextPadding              = 8;
    
    /// <summary>Font size of text snippets (px).</summary>
    public const int SnippetFontSize                 = 14;

    /// <summary>Minimum snippet geometry on-screen (px) for label/hit overlays.</summary>
    public const double SnippetMinScreenSizePx = 1.0;

    /// <summary>Minimum snippet width (world px).</summary>
    public const int SnippetMinWidth                 = 60;
    
    /// <summary>Minimum snippet height (world px).</summary>
    public const int SnippetMinHeight                = 40;

    /// <summary>
    /// Corkboard backgrounds and labels have their own minimums, separate from the snippet minimums
    /// above.
    /// </summary>
    public const int CorkboardBackgroundMinWidth  = 80;
    public const int CorkboardBackgroundMinHeight = 36;
    public const int CorkboardLabelDefaultWidth   = 160;
    public const int CorkboardLabelDefaultHeight  = 48;

    /// <summary>Base thickness of snippet connection bezier strokes.</summary>
    public const int SnippetConnectionThickness      = 7;

    /// <summary>Extra stroke thickness added while hovering a connection.</summary>
    public const double SnippetHoverGlowExpand = 4.0;

    /// <summary>
    /// The bezier control reach is clamped between these two values, so short connections still
    /// curve and long ones do not balloon.
    /// </summary>
    public const double MinBezierControlReach = 40.0;
    public const double MaxBezierControlReach = 200.0;

    /// <summary>Minimum perpendicular distance (screen px) from a stroke centerline to count as a click hit.</summary>
    public const double ConnectionHitToleranceScreen = 14.0;

    /// <summary>Segment count when sampling a cubic Bezier for clickable hit-testing.</summary>
    public const int BezierHitSamples = 24;
    
    /// <summary>Stroke width of the selection highlight border (px).</summary>
    public const double SnippetSelectionStrokeWidth  = 2.0;
    
    /// <summary>Side length of the resize handle drawn at the bottom-right corner (px).</summary>
    public const double SnippetResizeHandleSize      = 8.0;
    
    /// <summary>Minimum on-screen size (px) before the resize handle is drawn. Below this, the corner-grab hit area removed (with the handle) would overlap the body-move area and make small snippets effectively unmoveable. Re-tune by hand if absolute body/handle minimums change.</summary>
    public const double SnippetResizeHandleMinSceneScreen = 48.0;

    /// <summary>Screen-px tolerance to snap width/height to a near equal pair (smart drag guides).</summary>
    public const double SnippetResizeSizeSnapToleranceScreen = 7.0;

    /// <summary>Screen-px radius for matching moving min/max edges to other snippet bounds while dragging (smart drag guides).</summary>
    public const double SnippetMoveAlignmentSnapToleranceScreen = 7.0;

    /// <summary>
    /// 12 is larger than the 7 px snap tolerances, so a snapped guide holds until the drag moves 5
    /// px past the point where it snapped.
    /// </summary>
    public const double CorkboardSmartGuideReleaseToleranceScreen = 12.0;
    public const double CorkboardSmartGuideStrokeScreen = 1.5;
    public const double SnippetResizeSizeSnapBarOffsetScreen = 10.0;
    public const double SnippetResizeSizeSnapBarTickScreen = 4.0;
    public const double SnippetMoveAlignmentGuideExtendScreen = 8.0;
    
    /// <summary>Half-length of the short tick drawn on the snippet border midpoint for hover bar resize (px).</summary>
    public const double SnippetEdgeHandleHalfLength      = 10.0;
    
    /// <summary>Half-thickness of the edge midpoint tick indicators (px).</summary>
    public const double SnippetEdgeHandleHalfThickness   = 3.5;
    
    /// <summary>Arrow-key nudge distance in world-space pixels.</summary>
    public const int SnippetKeyboardNudgeWorldPx     = 10;

    /// <summary>
    /// Per-workspace budget of canvas image pixels. A cap, not
    /// native allocation — hitting it the working set barely moves; exceeding it is never
    /// fatal. It was lowered from the original 512 MiB to 256 MiB: the
    /// tracker is a count, not a cap, so it still never refuses a load.
    /// </summary>
    public const long CanvasImageByteBudget = 268435456; // 256 MiB

    /// <summary>Tracked-bytes fraction at which an admission starts evicting.</summary>
    public const double CanvasImageEvictWatermark = 0.75;

    /// <summary>Images within this many viewport-diagonals of the last center are never evicted from count-mode CPU pixels; Picture-eviction may still drop their rasters.</summary>
    public const double CanvasImageProtectedRingViewports = 2.0;

    /// <summary>The settings-preview picture-cache drop runs at Background (always Pan/Zoom mode); a coalescing scheduler collapses rapid Saturation drags.</summary>
    public const bool CanvasImagePictureEvictBackgroundOnly = true;

    /// <summary>Below this dp-native screen diagonal nothing is LOD-qualified (anti-smear floor).</summary>
    public const double CanvasImageLodMinScreenPx = 8.0;

    /// <summary>Smallest decode-bucket longest side in px (<see cref="MemorySafetyRules.ImageLodBucket"/>).</summary>
    public const int CanvasImageMinBucketPx = 128;

    /// <summary>Largest decode-bucket longest side in px.</summary>
    public const int CanvasImageMaxBucketPx = 4096;

    /// <summary>Concurrent bucket-decode cap so rapid zooming never queues every visible LOD image.</summary>
    public const int CanvasImageMaxConcurrentDecodes = 1;
    
    /// <summary>Drop-in animation duration for newly added snippets — fade + settle ease-out from a little above the final scale (px).</summary>
    public const double DropInDurationMs = 280;

    /// <summary>Animation duration when a snippet moves from one grid slot to another (reorder / move out of a background / move-with-background), px.</summary>
    public const double MoveDurationMs = 360;
    
    /// <summary>Duration of each "follow" leg (one connection user→character, or one character→thing of it) during autoplay, px.</summary>
    public const double AutoplayLegMs = 1100;
    
    /// <summary>Start scale for the drop-in animation (8pt design-system contract: compact/item entrance = LittleBiggerMenuSize 2.0).</summary>
    public const double DropInStartScale = 2.0;

    /// <summary>Start scale for the growth-restore animation — the item grows from nothing into place after its corkboard tile scrolls back into view. Deliberately stronger than <see cref="DropInStartScale"/>: the player-requested "fancier" restore entrance.</summary>
    public const double GrowInStartScale = 0.0;

    /// <summary>The reverse-connection reveal duration — cross-fade from the target's seed content to the connected snippet, wrapped around the one-shot focus connect bounce.</summary>
    public const double FocusConnectRevealDurationMs = 260;

    /// <summary>Bounce scale for the "you connected something" effect — briefly grows, then settles onto the new snippet.</summary>
    public const double WorkspaceRevealScaleFactor = 0.85;

    /// <summary>Width of the east-edge resize hot area inside the scene body on focused lane.</summary>
    public const double SceneResizeHandleScreenWidth = 8.0;

    /// <summary>Edge length of the L-shaped SE handle cap on focused-lane content children.</summary>
    public const double SceneResizeHandleSize = 8.0;

    /// <summary>Minimum on-screen size (px) before resize gives are drawn. Below this, the corner hit areas (which win against the body via topmost-first) would overlap the body's drag area and make small items effectively unmoveable — mirror of the corkboard snippet geometry.</summary>
    public const double ResizeHandleMinItemScreen = 48.0;

    /// <summary>Header edge grips need less height than full handles — shrinks claimable height with the bar (plus icon/padding budget) instead of vanishing before a narrow lane gives up.</summary>
    public const double HeaderResizeHandleMinScreenHeight = 15.0;

    /// <summary>Half-length of the tick drawn at each edge midpoint (height on E/W, width on N/S) on focused-lane hover.</summary>
    public const double SceneResizeEdgeHandleHalfLength = 10.0;

    /// <summary>Half-thickness of the edge-midpoint tick cues (px).</summary>
    public const double SceneResizeEdgeHandleHalfThickness = 3.5;

    /// <summary>On-screen width (px) of the E-strip that clears the resize affordance while the cursor is over a component's options-button (tools) area.</summary>
    public const double ResizeHandleRevealScreenWidth = 32.0;

    /// <summary>Keyboard resize step for a selected focused-lane item — ⇧+arrow widens/heightens by this many world px (the Kiosk equivalent for resize).</summary>
    public const int SceneKeyboardResizeDelta = 4;

    /// <summary>Drop-target marker stroke width — the scene line before a directive rectangle / the directive rectangle in the indeterminate no-anchor collapsed state (2px error-stroke line and outline at ScreenDpiContext dp, no fill).</summary>
    public const double SceneDropMarkerStrokeWidth = 2.0;

    /// <summary>Font size of the drop-target marker's label.</summary>
    public const double SceneDropMarkerLabelFontSize = 11.0;

    /// <summary>Horizontal padding inside the drop-target marker's label.</summary>
    public const double SceneDropMarkerLabelPaddingX = 6.0;

    /// <summary>Vertical padding inside the drop-target marker's label.</summary>
    public const double SceneDropMarkerLabelPaddingY = 3.0;

    /// <summary>Corner radius of the drop-target marker's label.</summary>
    public const double SceneDropMarkerLabelCornerRadius = 3.0;

    /// <summary>Vertical offset of the drop-target marker's label from the marker.</summary>
    public const double SceneDropMarkerLabelOffsetY = 8.0;

    /// <summary>Maximum width of the drop-target marker's label.</summary>
    public const double SceneDropMarkerLabelMaxWidth = 160.0;

    /// <summary>Dash length (screen px) of the focus connection drag-preview line.</summary>
    public const double FocusConnectionPreviewDashLengthScreenPx = 6.0;

    /// <summary>Gap between dashes for preview-only directive highlight. Replaced by a real blend-band treatment — the flashing preview is retired.</summary>
    public const double FocusConnectionPreviewDashGapScreenPx = 3.0;

    /// <summary>
    /// Drag seam and landing lines are screen strokes; the seam reaches 6 px past its ends.
    /// </summary>
    public const double DragSeamLineThickness = 3.0;
    public const double DragSeamLineOverhangPx = 6.0;
    public const double DragLandingLineThickness = 3.0;

    /// <summary>
    /// Height of the focus-lane insertion zone at the bottom of each non-empty scene block—the band that declares an empty-space directive before that scene (below its existing directives) and doubles as the insertion target in Add mode (formerly the top band — the top zone still serves the blank-above-first-scene gesture only).
    /// </summary>
    public const double FocusLaneInsertionZoneScreenWidth = 10.0;

    /// <summary>
    /// Perpendicular line thickness drawn with the insertion marker.
    /// </summary>
    public const double FocusLaneInsertionBarThickness = 3.0;

    /// <summary>
    /// Half-length of perpendicular end caps at the ends of the directive-gap slot bar (between directive rectangles and their scenes): E2 — red line cut in half. Adjacent to-new indicators (marker lines and directive outlines) read E2.
    /// </summary>
    public const double FocusLaneInsertionBarCapHalfLength = 6.0;

    /// <summary>
    /// Thickness of an empty focused-lane slot bar.
    /// </summary>
    public const int FocusEmptySlotBarThickness = 18;

    /// <summary>
    /// Bottom margin of an empty focused-lane slot bar from the slot's visual bottom boundary (scene mode clears a war-grown sequel lane via <see cref="SceneResizeHandleSize"/> + <see cref="LaneGap"/> + 4; directive-gap indicators clear the deeper collision floor — the human conflict report + 8 — so a to-new marker sits below every connection line, exact-anchor strips included).
    /// </summary>
    public const int FocusEmptySlotBarBottomMargin = 32;

    /// <summary>Logical width of each thumbnail inside the Image Gallery flyout.</summary>
    public const double ImageGalleryThumbnailWidth = 112.0;

    /// <summary>Logical height of each thumbnail inside the Image Gallery flyout.</summary>
    public const double ImageGalleryThumbnailHeight = 84.0;

    /// <summary>Maximum height of the scannable trait-key tree pane in a tag editor; the grid and editor grow downward beyond it.</summary>
    public const double TraitTreeMaxHeight = 440.0;

    /// <summary>Minimum scene-editor width per flex group column inside the top-level groups Grid (appearance columns; rebaselined design space).</summary>
    public const double AppearanceGroupColumnMinWidth = 260.0;

    /// <summary>Maximum scene-editor width per flex group column inside the top-level groups Grid (appearance columns; rebaselined design space).</summary>
    public const double AppearanceGroupColumnMaxWidth = 340.0;

    /// <summary>Y-offset of each row within a multi-member Scenes group — a narrow per-member gutter complementing the existing per-row bottom rule (reversed-out: the offset rendered group-membership chrome in every instance-position mode, the opposite of "pure negotiation chrome")).</summary>
    public const double ScenePlanRowGutterWidth = 24.0;

    // --- Library editor drawer (world-unit design-space constants) ---
    // The drawer's world geometry — arrives off-screen, full-bleed to the condition/guidance zones,
    // edit row 50 days above the apply row — lives at the fixed panel→world projection in
    // LibraryEditorDrawer.EditPanelInsetDays, not in shippable tuning values. Only the knobs below
    // stay player-tunable.

    /// <summary>Minimum width (world units) the drawer can be resized to by its inward-edge grip.</summary>
    public const double LibraryEditorWidthMin = 480.0;

    /// <summary>Maximum width (world units) the drawer can be resized to by its inward-edge grip.</summary>
    public const double LibraryEditorWidthMax = 1400.0;

    /// <summary>Width (world units) of the drawer's inward-edge resize grip.</summary>
    public const double LibraryEditorResizeGripWidth = 12.0;

    // --- Map view ---
    // World units are the render target's effective pixels (the corkboard model). Markers are planar
    // ground disks at lowercase z — they read larger at high elevation density; none of these drive render
    // state, so changing them needs no recompute.

    /// <summary>World-radius of a marker location disk (a "where").</summary>
    public const double MapMarkerWorldRadius = 9.0;

    /// <summary>World-radius of a player-character subject disk (a "who") — a tad larger.</summary>
    public const double MapSubjectWorldRadius = 13.0;

    /// <summary>World font size of a marker's legible label.</summary>
    public const double MapLabelWorldFontSize = 13.0;

    /// <summary>Upper bound (world units) on a label's fitted text width — the cap inside which a long name shrinks to fit.</summary>
    public const double MapLabelMaxWidth = 360.0;

    /// <summary>World padding inside a marker's small rounded text box, horizontal.</summary>
    public const double MapLabelBoxPadX = 6.0;

    /// <summary>World padding inside a marker's small rounded text box, vertical.</summary>
    public const double MapLabelBoxPadY = 3.0;

    /// <summary>World corner-radius of a marker's label chip (beside each marker).</summary>
    public const double MapLabelBoxRadius = 4.0;

    /// <summary>Minimum on-screen floor (px) a marker disk may shrink to when zoomed far out.</summary>
    public const double MapMinMarkerScreenRadius = 3.0;

    /// <summary>Screen-LEGIBILITY floor for the map's world-sized marker/subject text, same discipline as the floors above: boxes, wigs, and specks stay DEEP-ZOOM visuals (measured: a wig hit 193.5px on screen near the inner device's full zoom), text never.</summary>
    public const double MapMinFontScreen = 7.0;

    /// <summary>Opacity of a drag's dotted "ghost" marker — an extended dwell draws the "we'd like to create this here" animation in its growing phase.</summary>
    public const double MapGhostOpacity = 0.5;

    /// <summary>Opacity of a held marker drawn while it is off its color group (amorphous / hollow / "not yet").</summary>
    public const double MapHeldOpacity = 0.85;

    /// <summary>Fraction of full radius a held marker is scaled to when off its color group.</summary>
    public const double MapHeldDiscScale = 0.8;

    /// <summary>The fraction of a tween at either end over which a vanish/materialize fades (full scale in the middle).</summary>
    public const double MapTweenFadeWindow = 0.25;

    /// <summary>The screen margin (px) kept clear around the marker bounds when fitting the camera.</summary>
    public const double MapCameraMarginScreen = 60.0;

    /// <summary>The seeded "identity-resolved here" map's logical size — landscape 16∶10 with roomy cell margins.</summary>
    public const int MapDefaultWidth = 1600;

    /// <summary>The seeded "identity-resolved here" map's logical height.</summary>
    public const int MapDefaultHeight = 1000;

    /// <summary>Extra marker hit radius beyond the drawn disk, in screen px — the grab zone is looser than the silhouette but overlap-gated to the LOD window. Keeps marker-body move/tap targeting stable while carets move to the label band.</summary>
    public const double MapMarkerHitSlopScreen = 5.0;

    /// <summary>The hover HALO is the marker's own color at reduced alpha — any lighter composite (e.g. Sage's paper-side overlay lift) trades the radius-locked wash for a flashing seam; opaque caps also read blossom not halo.</summary>
    public const byte MapMarkerHoverHaloAlpha = 150;

    /// <summary>The whole glyph eases this much larger while its subject is hovered — the hover/grab appearance. Point still grows the wash ring (coverage titled); this is a size change, x/z preserved.</summary>
    public const double MapMarkerHoverScale = 1.28;

    /// <summary>The hover HALO eases out to this multiple of its final radius — a visible blossom/flourish that settles back down to the fixed constant under stationary hover (never a runaway swell).</summary>
    public const double MapMarkerHoverGlowScale = 2.4;

    /// <summary>The glyph inset inside its fill is the radius megacircle's concentric ring, shrunk by this factor.</summary>
    public const double MapGlyphInsetScale = 1.35;

    /// <summary>Trail stroke width (world units) — faint by design: after Sage's 8 % floor and the 40 % hover cap, the through-paper residue should stay visible but secondary.</summary>
    public const double MapTrailLineWidth = 2.0;

    /// <summary>Head-segment width — the dwell pulse's bright growing ring rides on the lift.</summary>
    public const double MapTrailHeadLineWidth = 2.75;

    /// <summary>Trail alpha — the strongest-tier tint floor (8 %) is already visible; composite retention can exceed it.</summary>
    public const byte MapTrailAlpha = 100;

    /// <summary>Head-segment alpha — the first slot is the user's eye, not an island.</summary>
    public const byte MapTrailHeadAlpha = 205;

    /// <summary>Intermediate-sample dot radius (px) drawn at each interpolation knot.</summary>
    public const double MapTrailDotWorldRadius = 3.0;

    /// <summary>A selected item scales to this ring's radius — marquee squad and per-marker ring read as THE selection story. Kept modest (vs. pre-v7.0's generous halo) so the role glyph still gets the read; the ring + fill + the glyph's fixed-color backing seam together carry the selected identity.</summary>
    public const double MapSelectionRingScale = 1.55;

    /// <summary>Selection ring stroke width (world units) just outside the highlighted disk.</summary>
    public const double MapSelectionRingWidth = 2.25;

    /// <summary>The modifier-marquee region's translucent fill alpha.</summary>
    public const byte MapSelectionMarqueeFillAlpha = 55;

    /// <summary>The modifier-marquee region's border alpha — the control carried to a sustained draw (Pan/Zoom recipe).</summary>
    public const byte MapSelectionMarqueeBorderAlpha = 230;

    /// <summary>The modifier-marquee border's dash always reads as "draw a region" — regionInteraction-tinted, never the subject's own color.</summary>
    public const double MapSelectionMarqueeStrokeWidth = 1.5;

    /// <summary>Marquee dash length (world units).</summary>
    public const double MapSelectionMarqueeDashLength = 6.0;

    /// <summary>Marquee dash gap (world units) — short so the dash reads as continuous stitching.</summary>
    public const double MapSelectionMarqueeDashGap = 3.0;

    /// <summary>The region handle disk's on-screen radius in px — the "MB4 silhouette drag-resize" visual primitive (the handle IS the resize aid).</summary>
    public const double MapRegionHandleScreenRadius = 5.0;

    /// <summary>The handle's hit radius beyond its drawn disk, in screen px — grab zones are looser than silhouettes, always overlap-gated to LOD presence.</summary>
    public const double MapRegionHandleHitSlopScreen = 6.0;

    /// <summary>Minimum height (world units) of a scene blob before its label shows inside — below it the label hangs below the blob instead (universal two-line windows made blobs die below ~50px).</summary>
    public const double TimelineBlobMinHeight = 38.0;

    /// <summary>Blob width (world units) — the universal-two-line scene preview header needs roomier blobs.</summary>
    public const double TimelineBlobMinWidth = 118.0;

    /// <summary>Blob width ceiling — the preview ladder various this width in cycles of 5, so cell centers can hold exact 540-unit strides at every punch-in; its own 20↔15 cycle keeps the day labels' 540-unit strides exact too.</summary>
    public const double TimelineBlobMaxWidth = 184.0;

    /// <summary>Blob corner radius (world units).</summary>
    public const double TimelineBlobCornerRadius = 8.0;

    /// <summary>Horizontal padding (world units) inside a blob.</summary>
    public const double TimelineBlobPaddingH = 14.0;

    /// <summary>Vertical padding (world units) inside a blob.</summary>
    public const double TimelineBlobPaddingV = 9.0;

    /// <summary>Horizontal canvas margin (world units) around blob content.</summary>
    public const double TimelineCanvasPadH = 80.0;

    /// <summary>Vertical canvas margin (world units) around blob content.</summary>
    public const double TimelineCanvasPadV = 96.0;

    /// <summary>Pitch (world units) between adjacent timeline rows — day-centric fixed pitch, so rows stay uniform regardless of manual block heights.</summary>
    public const double TimelineColumnStride = 540.0;

    /// <summary>Minimum clear gap (world units) between adjacent rows' blob heights, and the floor for manual inter-row gaps (≥ 120).</summary>
    public const double TimelineMinRowGap = 120.0;

    /// <summary>Vertical tangent length factor applied to the row pitch for directive curves.</summary>
    public const double TimelineEdgeCurveFactor = 0.45;

    /// <summary>World-unit font size of a blob's label.</summary>
    public const double TimelineBlobFontSize = 11.5;

    /// <summary>World-unit font size of each line of a directive's two-line label.</summary>
    public const double TimelineLabelFontSize = 10.5;

    /// <summary>Max world units of scene-identity text shown before "…" — the narrower the blob (a short name), the fewer characters fit.</summary>
    public const double TimelineLabelMaxWidth = 210.0;

    /// <summary>Horizontal padding (world units) inside each directive-label backing pill.</summary>
    public const double TimelineLabelPaddingH = 8.0;

    /// <summary>Vertical padding (world units) inside each directive-label backing pill.</summary>
    public const double TimelineLabelPaddingV = 4.0;

    /// <summary>The X-axis group band height (world units) — the weakly grey-tinted 28px band above the 5 group bars reserving the standard trait-obelisk slot for the later group-descriptor obelisks.</summary>
    public const double AnalyticsTensionXAxisGroupRowHeight = 28.0;

    // Scene creation and editing length range
    /// <summary>Absolute minimum scene length in spans.</summary>
    public const int SceneMinLength = 4;
    
    /// <summary>Absolute maximum scene length in spans.</summary>
    public const int SceneMaxLength = 64;
    
    /// <summary>Default scene length when creating or editing.</summary>
    public const int SceneDefaultLength = 16;

    /// <summary>Vertical padding (design px) above and below scene text within the scene body layout.</summary>
    public const int SceneBodyVerticalPad = 44;

    /// <summary>
    /// Opacities run from 0 to 1; the preview fill stays light (0.32) so content shows through,
    /// while its stroke is near opaque.
    /// </summary>
    public const double PlacementPreviewFillOpacity = 0.32;
    public const double PlacementPreviewStrokeOpacity = 0.9;
    public const double PlacementPreviewStrokeWidth = 2.0;

    public const double RegionMarqueeFillOpacity = 0.22;

    public const double ConnectorReasonHoverMaxWidthPx = 360.0;

    public const double HoverReasonPopupClearancePx = 16.0;

    /// <summary>
    /// The snap magnet (72) is far larger than the port radius (7), so a drag catches targets well
    /// before it reaches them.
    /// </summary>
    public const double FocusConnectionPortRadiusScreenPx = 7.0;
    /// <summary>
    /// Movement under 4 screen px counts as a click, not the start of a connection drag.
    /// </summary>
    public const double FocusConnectionDragThresholdScreenPx = 4.0;
    public const double FocusConnectionTargetMagnetRadiusScreenPx = 72.0;
    public const double FocusConnectionTargetPreviewFillOpacity = 0.14;
    public const double FocusConnectionPortDotRadiusScreenPx = 2.25;
    public const double FocusConnectionSourceGripWidthScreenPx = 28.0;
    public const double FocusConnectionSourceGripOutwardOffsetScreenPx = 6.0;
    public const double FocusConnectionSourceGripHeightScreenPx = 16.0;
    public const double FocusConnectionSourceGripArrowInsetScreenPx = 4.0;
    public const double FocusConnectionSourceGripArrowDepthScreenPx = 4.0;
    public const double FocusConnectionSourceGripArrowHalfHeightScreenPx = 3.0;
    public const double FocusConnectionLabelFontSize = 12.0;
    public const double FocusConnectionLabelMaxWidth = 360.0;
    public const double FocusConnectionLabelPaddingX = 8.0;
    public const double FocusConnectionLabelPaddingY = 4.0;
    public const double FocusConnectionLabelOffsetY = 6.0;
    public const double FocusConnectionLabelCornerRadius = 5.0;
    public const double FocusConnectionAddedSpanOpacity = 0.22;
    public const double RemovedAreaHatchSpacingScreenPx = 10.0;
    public const double RemovedAreaHatchStrokeWidthScreenPx = 1.0;
    public const double RegionSpanBoundaryStrokeWidthScreenPx = 2.0;
    public const double RegionSpanBoundaryOpacity = 0.55;
    
    /// <summary>Nominal span duration in seconds.</summary>
    public const int SpaceLength = 16;

    /// <summary>Pixels per index unit on the expanded global timeline ruler.</summary>
    public const int PixelPerIndex = SpaceLength;
    
    /// <summary>Minimum hierarchy displayable.</summary>
    public const int TimestampMinSpans = 1;

    /// <summary>Default focus column width when opening scene editor from dialog with no length.</summary>
    public const int WorkspaceDefaultFocusLength = 16;
    
    /// <summary>Default empty spans flanking focus and between stories.</summary>
    public const int WorkspaceDefaultBlankSpaceCount = 1;

    // Focused-lane vertical layout in LocalSpace units: each hierarchy level's slot holds a
    // 3:5 space rectangle stacked atop a 3:5 omni rectangle, separated by a fixed gap. Same
    // column x in both rectangles of a slot means the same content length there.
    public const int SpaceGap = 64;
    /// <summary>
    /// A focused lane is 520 units tall and lanes touch with no gap, since LaneGap is 0.
    /// </summary>
    public const int LaneHeight = 520;
    public const int LaneGap = 0;
}
