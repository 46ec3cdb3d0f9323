/*
 * Turns each thread batch message into cached lanes, markers, rules, overlay ghosts and x-axis
 * groups, then paints them every frame from that cache. HandleCore sends ThreadBatchMsg to Rebuild
 * and ResetMsg to ClearCache, and both drop the cached static picture. RenderContent does nothing
 * until a batch has arrived. It then checks that the picture matches the camera scale, replays it,
 * and draws the live layers on top in a fixed order. The cached lists, plot bounds and rule Y
 * values are written only by Rebuild and ClearCache; everything else reads them.
 */
using SkiaSharp;
using Elvoro.AvaloniaUI.Analytics.Canvas.Composition.Messages;
using Elvoro.AvaloniaUI.Analytics.Canvas.Composition.Support;
using Elvoro.Rendering.Canvas.Composition.Support;
using Elvoro.Rendering.Canvas.Composition.Messages;
using Elvoro.VisualCore.Analytics.Threads;
using Elvoro.VisualCore.Color;
using Elvoro.VisualCore.Geometry;
using ThreadGeom = Elvoro.AvaloniaUI.Analytics.Canvas.Composition.Support.ThreadTimelineGeometry;
using Elvoro.AvaloniaUI.Analytics.Canvas.Rendering.Support;

namespace Elvoro.AvaloniaUI.Analytics.Canvas.Composition.Charts;

// Lane lines, rule rails, overlay ghosts and x-axis group brackets are
// recorded into a Support.StaticPictureCache at the camera scale and replayed
// at the camera offset; a zoom change re-records it. Everything else draws
// straight onto the live canvas (lane labels, warning badges, rule badges and
// glyphs, x-axis group labels, moment markers, pinned ring, overlay label).
public sealed class ThreadTimeline : CartesianChartBase
{
    // Re-raster only for a material zoom change; sub-pixel ratios are
    // indistinguishable on screen.
    private const double GeometryScaleEpsilon = 0.000001;
    /// <summary>
    /// Average glyph width as a fraction of font size, used by FitText and EstimateTextWidth; at
    /// 10.5 px one character counts as about 6.09 world px.
    /// </summary>
    private const double CharWidthRatio = 0.58;
    /// <summary>
    /// Taken off each side of a group's span before its label is fitted.
    /// </summary>
    private const double XAxisGroupLabelMarginWorldPx = 6d;
    /// <summary>
    /// Holds the picture of the static layer; RenderContent draws it through _recordStaticGeometry.
    /// </summary>
    private readonly StaticPictureCache _staticGeometry = new();
    /// <summary>
    /// Set once in the constructor, so each Draw call passes the same delegate instead of
    /// converting the method group again every frame.
    /// </summary>
    private readonly Action<SKCanvas> _recordStaticGeometry;
    /// <summary>
    /// Scaled pixel-space bounds of the static layer, computed at _staticGeometryScale by
    /// ComputeStaticGeometryBounds.
    /// </summary>
    private Rect _staticGeometryBounds;
    /// <summary>
    /// NaN means the picture belongs to no scale yet, so EnsureStaticGeometry treats it as stale.
    /// </summary>
    private double _staticGeometryScale = double.NaN;
    private readonly SKPaint _activeRingPaint = new()
    {
        IsAntialias = true, Style = SKPaintStyle.Stroke, StrokeWidth = 2.5f
    };
    /// <summary>
    /// Static, so every instance shares these dash effects; DisposeCartesianResources disposes only
    /// the per-instance paints.
    /// </summary>
    private static readonly SKPathEffect GhostDashEffect = SKPathEffect.CreateDash(new float[] { 4f, 3f }, 0f);
    private static readonly SKPathEffect ManuscriptHaloDashEffect = SKPathEffect.CreateDash(new float[] { 3f, 2f }, 0f);
    private readonly SKPaint _ghostPaint = new()
    {
        IsAntialias = true, Style = SKPaintStyle.Stroke, StrokeWidth = 1.5f, PathEffect = GhostDashEffect
    };
    private readonly SKPaint _iconGlyphPaint = new()
    {
        IsAntialias = true
    };
    private readonly SKPaint _laneLabelPaint = new()
    {
        IsAntialias = true
    };
    private readonly SKPaint _laneLabelHoverUnderlinePaint = new()
    {
        IsAntialias = true, Style = SKPaintStyle.Stroke, StrokeWidth = 1.5f
    };
    /// <summary>
    /// Its color is set per lane during recording, from the lane color at alpha 180.
    /// </summary>
    private readonly SKPaint _laneLinePaint = new()
    {
        IsAntialias = false,
        Style = SKPaintStyle.Stroke,
        StrokeWidth = 2
    };
    private readonly SKPaint _momentHaloPaint = new()
    {
        IsAntialias = true, Style = SKPaintStyle.Stroke, StrokeWidth = 1.25f,
        StrokeCap = SKStrokeCap.Round, PathEffect = ManuscriptHaloDashEffect
    };
    /// <summary>
    /// Filled by Effects.IdsOn("label-hover") at the start of each DrawLaneLabels call and reused
    /// across frames.
    /// </summary>
    private readonly List<ChartDatumKey> _laneLabelHoverBuffer = new();
    private readonly SKPaint _momentCountPaint = new()
    {
        IsAntialias = true,
        Style = SKPaintStyle.Fill
    };
    private readonly SKPaint _momentFillPaint = new()
    {
        IsAntialias = true,
        Style = SKPaintStyle.Fill
    };
    private readonly SKPaint _momentOutlinePaint = new()
    {
        IsAntialias = true, Style = SKPaintStyle.Stroke, StrokeWidth = 1.25f, StrokeJoin = SKStrokeJoin.Round
    };
    private readonly SKPaint _ruleBadgePaint = new()
    {
        IsAntialias = true,
        Style = SKPaintStyle.Fill
    };
    private readonly SKPaint _ruleLinePaint = new()
    {
        IsAntialias = false,
        Style = SKPaintStyle.Stroke,
        StrokeWidth = 2
    };
    /// <summary>
    /// Filled by Effects.IdsOn("pin") in DrawCrosshair; only its first entry is used.
    /// </summary>
    private readonly List<ChartDatumKey> _pinnedIdsBuffer = new();
    /// <summary>
    /// Its count is what ItemCount reports.
    /// </summary>
    private readonly List<CachedMarker> _markers = new();
    private readonly SKPaint _overlayLabelPaint = new()
    {
        IsAntialias = true
    };
    private readonly SKPaint _warningBadgePaint = new()
    {
        IsAntialias = true,
        Style = SKPaintStyle.Fill
    };
    private readonly SKPaint _warningBadgeMarkPaint = new()
    {
        IsAntialias = true,
        Style = SKPaintStyle.Stroke,
        StrokeWidth = 1,
        StrokeCap = SKStrokeCap.Round
    };
    private readonly SKPaint _xAxisGroupLabelPaint = new()
    {
        IsAntialias = true
    };
    private readonly SKPaint _xAxisGroupPaint = new()
    {
        IsAntialias = true,
        Style = SKPaintStyle.Stroke
    };
    private readonly List<CachedGhost> _ghosts = new();
    private readonly List<CachedLane> _lanes = new();
    private readonly List<CachedRule> _rules = new();
    private readonly List<CachedXAxisGroup> _xAxisGroups = new();
    /// <summary>
    /// Stays false until the first Rebuild and after ClearCache; RenderContent returns at once
    /// while it is false.
    /// </summary>
    private bool _hasBatch;
    private string? _overlayLabel;
    private double _plotLeft;
    private double _plotRight;
    /// <summary>
    /// Set in Rebuild to the plot top plus 14; the rule rails start 14 below it.
    /// </summary>
    private double _ruleBadgeWorldY;
    private double _ruleBottomY;
    private Rect _worldPlotRect;

    public ThreadTimeline()
    {
        // Caches the method-group delegate that the picture cache calls to record.
        _recordStaticGeometry = RecordStaticGeometry;
    }

    public override int ItemCount => _markers.Count;

    /// <summary>
    /// Lane, rule and bracket colors are baked into the recorded picture, so a palette change must
    /// force a re-record.
    /// </summary>
    protected override void OnPaletteChanged() => InvalidateStaticGeometry();

    /// <summary>
    /// Drops the cached picture and forgets its scale, so the next render
    /// recomputes the bounds and re-records it.
    /// </summary>
    private void InvalidateStaticGeometry()
    {
        _staticGeometry.Invalidate();
        _staticGeometryScale = double.NaN;
    }

    /// <summary>
    /// Only batch and reset messages are claimed; any other message returns false.
    /// </summary>
    protected override bool HandleCore(object message)
    {
        switch (message)
        {
            case ThreadBatchMsg batch:
                Rebuild(batch);
                return true;
            case ResetMsg:
                ClearCache();
                return true;
        }

        return false;
    }

    /// <summary>
    /// Returns the chart to its empty state. _plotLeft and _plotRight keep their old values, but
    /// nothing reads them while _hasBatch is false.
    /// </summary>
    private void ClearCache()
    {
        _lanes.Clear();
        _markers.Clear();
        _rules.Clear();
        _ghosts.Clear();
        _xAxisGroups.Clear();
        _worldPlotRect = default;
        _ruleBadgeWorldY = 0;
        _ruleBottomY = 0;
        _overlayLabel = null;
        _hasBatch = false;
        InvalidateStaticGeometry();
    }

    /// <summary>
    /// Sets up the axes from the batch, computes world geometry, and copies it into the cached
    /// records with colors already converted to SKColor.
    /// </summary>
    private void Rebuild(ThreadBatchMsg batch)
    {
        var laneLabels = new string[batch.Lanes.Count];
        for (var i = 0; i < batch.Lanes.Count; i++)
            laneLabels[i] = batch.Lanes[i].Label;
        ConfigureContinuousXAxis(batch.SceneCount);
        ConfigureCategoricalYAxis(laneLabels);
        var geometry = ThreadGeom.Compute(
            batch.Lanes,
            batch.SceneCount,
            batch.Markers,
            batch.Rules,
            batch.OverlayGhosts,
            batch.OverlaySceneCount,
            batch.ViewportWidth,
            batch.XStretch,
            batch.XAxisGroups);

        _lanes.Clear();
        for (var i = 0; i < geometry.Lanes.Count; i++)
        {
            var lane = geometry.Lanes[i];
            // Lane specs pair with computed lanes by index; a lane beyond batch.Lanes falls back
            // to the default spec.
            var laneSpec = i < batch.Lanes.Count ? batch.Lanes[i] : default;
            _lanes.Add(new CachedLane(
                lane.Label, ToSkColor(lane.Color), lane.WorldY,
                laneSpec.WarningBadgeColor is { } badgeColor ? ToSkColor(badgeColor) : (SKColor?)null));
        }

        _markers.Clear();
        for (var i = 0; i < geometry.Markers.Count; i++)
        {
            var entry = geometry.Markers[i];
            var marker = i < batch.Markers.Count ? batch.Markers[i] : default;
            // A marker without moments gets an empty array, so later code can read Moments.Count
            // without a null check.
            var moments = marker.Moments is null
                ? Array.Empty<CachedMomentMark>()
                : marker.Moments.Select(moment => new CachedMomentMark(
                    ToSkColor(moment.RoleColor), moment.Source)).ToArray();
            // Pads the group extent by 8 world px for culling. For example, 4 moments give a half
            // width of 5.5 + 2·7.5 + 8 = 28.5 and a half height of 5.5 + 7.5 + 8 = 21.
            var halfWidth = MarkerGroupHalfWidth(DisplaySlotCount(moments.Length), moments.Length > 6) + 8;
            var halfHeight = MarkerGroupHalfHeight(moments.Length) + 8;
            // Rounded to integer world coordinates; DrawLaneMarkers uses it only for the IsVisible
            // cull.
            var worldRect = new Rect(
                (int)Math.Round(entry.WorldX - halfWidth),
                (int)Math.Round(entry.WorldY - halfHeight),
                (int)Math.Round(entry.WorldX + halfWidth),
                (int)Math.Round(entry.WorldY + halfHeight));
            // With up to six moments all of them show. Beyond six, five show and the sixth slot
            // holds the count: 9 moments show 5 and the text "+4".
            var visibleMomentCount = Math.Min(moments.Length, 5);
            if (moments.Length <= 6) visibleMomentCount = moments.Length;
            var overflowText = moments.Length > 6 ? $"+{moments.Length - visibleMomentCount}" : null;
            _markers.Add(new CachedMarker(entry.Key, entry.MarkerOrdinal, worldRect, entry.WorldX, entry.WorldY,
                ToSkColor(entry.ThreadColor), moments, overflowText));
        }

        _rules.Clear();
        // Rule badges sit a fixed offset below the plot top; each rule inside
        // the scene range takes the next computed rule geometry.
        var rulesBadgeWorldY = geometry.WorldPlotRect.Top + 14;
        _ruleBadgeWorldY = rulesBadgeWorldY;
        if (batch.Rules is not null)
        {
            var ruleOrdinal = 0;
            foreach (var rule in batch.Rules)
            {
                // A rule outside [0, SceneCount) is skipped without advancing ruleOrdinal, so
                // geometry.Rules must hold one entry per in-range rule, in batch order.
                if (rule.Index < 0 || rule.Index >= batch.SceneCount) continue;
                var ruleWorldX = geometry.Rules[ruleOrdinal].WorldX;
                ruleOrdinal++;
                _rules.Add(new CachedRule(ToSkColor(rule.Color), ruleWorldX, rulesBadgeWorldY,
                    MarkerIconResolver.Resolve(rule)));
            }
        }

        _ghosts.Clear();
        foreach (var ghost in geometry.OverlayGhosts)
            _ghosts.Add(new CachedGhost(ghost.WorldX, ghost.WorldY, ToSkColor(ghost.Color)));

        _xAxisGroups.Clear();
        foreach (var group in geometry.XAxisGroups)
        {
            // For example, a span of 100 leaves 88; FitText then allows floor(88 / 6.09) = 14
            // characters. Spans that leave less than 12.6 get no label at all.
            var availableWidth = group.EndWorldX - group.StartWorldX - 2 * XAxisGroupLabelMarginWorldPx;
            var groupLabel = availableWidth < 12.6
                ? null
                : FitText(group.Label, availableWidth, 10.5);
            _xAxisGroups.Add(new CachedXAxisGroup(group.Label, group.StartWorldX, group.EndWorldX,
                group.RowTop, groupLabel));
        }

        // Stored last and followed by the invalidation, so the next render re-measures bounds for
        // the new batch.
        _worldPlotRect = geometry.WorldPlotRect;
        _plotLeft = geometry.PlotLeft;
        _plotRight = geometry.PlotRight;
        _ruleBottomY = geometry.RuleBottomY;
        _overlayLabel = batch.OverlayLabel;
        _hasBatch = true;
        InvalidateStaticGeometry();
    }

    /// <summary>
    /// The static picture goes down first so that every live layer paints over it, and the pinned
    /// ring comes after the moment markers so it stays on top.
    /// </summary>
    protected override void RenderContent(SKCanvas canvas)
    {
        if (!_hasBatch) return;
        // Culls the whole chart when its world plot rect is off screen.
        if (!IsVisible(_worldPlotRect)) return;

        EnsureStaticGeometry();
        // The picture was recorded with the camera scale already applied, so it replays at scale 1
        // and is shifted only by the camera offset.
        _staticGeometry.Draw(
            canvas, _staticGeometryBounds, Camera.OffsetX, Camera.OffsetY, 1, _recordStaticGeometry);
        DrawLaneLabels(canvas);
        DrawMarkers(canvas, _worldPlotRect);
        DrawXAxisGroupLabels(canvas);
        DrawLaneMarkers(canvas);
        DrawCrosshair(canvas, _worldPlotRect);
        DrawOverlayLabel(canvas);
    }

    private void EnsureStaticGeometry()
    {
        // Keeps the current picture when it was recorded at the current scale, within the epsilon.
        if (!double.IsNaN(_staticGeometryScale)
            && Math.Abs(Camera.Scale - _staticGeometryScale) <= GeometryScaleEpsilon)
            return;

        // Must run before the scale is stored, because InvalidateStaticGeometry resets
        // _staticGeometryScale to NaN.
        InvalidateStaticGeometry();
        _staticGeometryScale = Camera.Scale;
        // Bounds use the same scale as the recording, so the two stay in step.
        _staticGeometryBounds = ComputeStaticGeometryBounds(Camera.Scale);
    }

    /// <summary>
    /// Records lane lines, rule rails, overlay ghosts and x-axis group brackets
    /// at the current camera scale.
    /// </summary>
    private void RecordStaticGeometry(SKCanvas canvas)
    {
        // Every point is multiplied by the scale here, and the camera offset is applied at replay.
        var scale = Camera.Scale;
        foreach (var lane in _lanes)
        {
            _laneLinePaint.Color = WithAlpha(lane.Color, 180);
            canvas.DrawLine(ScaledPoint(_plotLeft, lane.WorldY, scale),
                ScaledPoint(_plotRight, lane.WorldY, scale), _laneLinePaint);
        }

        // Rule rails stay cached; the badges and icon glyphs draw in
        // DrawMarkers, projected each frame.
        if (_rules.Count > 0)
        {
            // Rails run from 14 world px below the badge center down to _ruleBottomY.
            // ComputeStaticGeometryBounds uses the same two ends.
            var ruleTopWorldY = _ruleBadgeWorldY + 14;
            var ruleBottomWorldY = _ruleBottomY;
            foreach (var rule in _rules)
            {
                _ruleLinePaint.Color = rule.Color;
                canvas.DrawLine(ScaledPoint(rule.WorldX, ruleTopWorldY, scale),
                    ScaledPoint(rule.WorldX, ruleBottomWorldY, scale), _ruleLinePaint);
            }
        }

        // Radius is 6 world px, scaled; the bounds include each ghost's ±6 box to match.
        var ghostRadius = (float)(6 * scale);
        foreach (var ghost in _ghosts)
        {
            var point = ScaledPoint(ghost.WorldX, ghost.WorldY, scale);
            _ghostPaint.Color = WithAlpha(ghost.Color, 160);
            canvas.DrawCircle(point.X, point.Y, ghostRadius, _ghostPaint);
        }

        if (_xAxisGroups.Count > 0)
        {
            _xAxisGroupPaint.Color = ThemedAxisColor;
            // Keeps brackets at least 1 px wide when zoomed out.
            _xAxisGroupPaint.StrokeWidth = Math.Max(1f, (float)scale);
            for (var i = 0; i < _xAxisGroups.Count; i++)
            {
                var group = _xAxisGroups[i];
                var startWorldX = group.StartWorldX;
                var endWorldX = group.EndWorldX;
                var rowTopWorldY = group.RowTop;
                // Groups narrower than 1 world px are skipped; DrawXAxisGroupLabels applies the
                // same test.
                if (endWorldX - startWorldX < 1) continue;
                // Each bracket is a 4 px tick at each end joined by a line along the row top.
                DrawScaledLine(canvas, startWorldX, rowTopWorldY + 4,
                    startWorldX, rowTopWorldY, scale, _xAxisGroupPaint);
                DrawScaledLine(canvas, startWorldX, rowTopWorldY, endWorldX, rowTopWorldY, scale, _xAxisGroupPaint);
                DrawScaledLine(canvas, endWorldX, rowTopWorldY, endWorldX,
                    rowTopWorldY + 4, scale, _xAxisGroupPaint);
            }
        }
    }

    /// <summary>
    /// Mirrors every shape RecordStaticGeometry draws, in scaled pixel space, so a new static shape
    /// needs a matching Include here. The result is rounded outward with floor and ceiling; with no
    /// shapes it is a default Rect.
    /// </summary>
    private Rect ComputeStaticGeometryBounds(double scale)
    {
        var minX = 0d;
        var minY = 0d;
        var maxX = 0d;
        var maxY = 0d;
        var hasAny = false;

        // The first point seeds both min and max, so the origin is never pulled into the bounds.
        void Include(double x, double y)
        {
            var px = x * scale;
            var py = y * scale;
            if (!hasAny)
            {
                minX = maxX = px;
                minY = maxY = py;
                hasAny = true;
                return;
            }

            minX = Math.Min(minX, px);
            maxX = Math.Max(maxX, px);
            minY = Math.Min(minY, py);
            maxY = Math.Max(maxY, py);
        }

        foreach (var lane in _lanes)
        {
            Include(_plotLeft, lane.WorldY);
            Include(_plotRight, lane.WorldY);
        }

        if (_rules.Count > 0)
        {
            var ruleTopWorldY = _ruleBadgeWorldY + 14;
            foreach (var rule in _rules)
            {
                Include(rule.WorldX, ruleTopWorldY);
                Include(rule.WorldX, _ruleBottomY);
            }
        }

        foreach (var ghost in _ghosts)
        {
            Include(ghost.WorldX - 6, ghost.WorldY - 6);
            Include(ghost.WorldX + 6, ghost.WorldY + 6);
        }

        foreach (var group in _xAxisGroups)
        {
            Include(group.StartWorldX, group.RowTop);
            Include(group.EndWorldX, group.RowTop + 4);
        }

        if (!hasAny) return default;

        return new Rect(
            (int)Math.Floor(minX),
            (int)Math.Floor(minY),
            (int)Math.Ceiling(maxX),
            (int)Math.Ceiling(maxY));
    }

    private static SKPoint ScaledPoint(double x, double y, double scale) =>
        new((float)(x * scale), (float)(y * scale));

    private static void DrawScaledLine(
        SKCanvas canvas, double x0, double y0, double x1, double y1, double scale, SKPaint paint)
    {
        canvas.DrawLine(ScaledPoint(x0, y0, scale), ScaledPoint(x1, y1, scale), paint);
    }

    /// <summary>
    /// Label positions are worked out in world coordinates; the underline and badge are projected
    /// with WorldToScreen before drawing.
    /// </summary>
    private void DrawLaneLabels(SKCanvas canvas)
    {
        Effects.IdsOn("label-hover", _laneLabelHoverBuffer);
        for (var laneIndex = 0; laneIndex < _lanes.Count; laneIndex++)
        {
            var lane = _lanes[laneIndex];
            // The label starts 156 world px left of the plot's left edge, and its baseline sits
            // about 4 world px below the lane line.
            var labelX = (float)(_plotLeft - 164 + 8);
            var labelY = (float)(lane.WorldY + 4.0249999999999995);
            // Lane label hover ids use the lane index with -1 as the second part.
            var hovered = _laneLabelHoverBuffer.Contains(new ChartDatumKey(laneIndex, -1));
            _laneLabelPaint.Color = ThemedLabelColor;
            DrawLabel(canvas, lane.Label, labelX, labelY, 11.5f, _laneLabelPaint);
            if (hovered)
            {
                var underlineY = labelY + 2f;
                // The underline width is estimated, not measured: a 10-character label at 11.5 px
                // gives 10 × 11.5 × 0.58 = 66.7 world px.
                var underlineWidth = (float)EstimateTextWidth(lane.Label, 11.5);
                var underlineStart = WorldToScreen(new PointD(labelX, underlineY));
                var underlineEnd = WorldToScreen(new PointD(labelX + underlineWidth, underlineY));
                _laneLabelHoverUnderlinePaint.Color = ThemedLabelColor;
                canvas.DrawLine(underlineStart.X, underlineStart.Y, underlineEnd.X, underlineEnd.Y,
                    _laneLabelHoverUnderlinePaint);
            }
            if (lane.WarningBadgeColor is { } badgeColor)
            {
                // The badge sits 14 world px left of the label start. Its 4 world px radius is
                // scaled by hand because it is drawn in screen space.
                var badgeWorldX = labelX - 10d - 4d;
                var badgeCenter = WorldToScreen(new PointD(badgeWorldX, lane.WorldY));
                var screenRadius = 4f * (float)Camera.Scale;
                _warningBadgePaint.Color = badgeColor;
                canvas.DrawCircle(badgeCenter.X, badgeCenter.Y, screenRadius, _warningBadgePaint);
                _warningBadgeMarkPaint.Color = ThemedContrastingLabelColor(badgeColor, (byte)220);
                // The mark is a short vertical stroke from half the radius above center down to
                // 0.15 radius below, plus a dot at 0.55 radius below.
                canvas.DrawLine(badgeCenter.X, badgeCenter.Y - screenRadius * 0.5f,
                    badgeCenter.X, badgeCenter.Y + screenRadius * 0.15f, _warningBadgeMarkPaint);
                canvas.DrawPoint(badgeCenter.X, badgeCenter.Y + screenRadius * 0.55f, _warningBadgeMarkPaint);
            }
        }
    }

    /// <summary>
    /// Replaces the base marker pass: it draws only rule badges, so with no rules it returns before
    /// anything else.
    /// </summary>
    protected override void DrawMarkers(SKCanvas canvas, Rect worldPlotRect)
    {
        // Rule badges and their icons draw over the cached rails at a clamped
        // screen radius.
        if (_rules.Count == 0) return;
        var badgeScreenRadius = (float)ChartSpacing.ClampedBadgeScreenRadius(
            8, 4, 11, Camera.Scale);
        // The icon fills 70% of the badge radius. For a glyph, the size passed is the icon
        // diameter.
        var iconScreenRadius = badgeScreenRadius * 0.7f;
        foreach (var rule in _rules)
        {
            var badgeScreenCenter = WorldToScreen(new PointD(rule.WorldX, rule.BadgeCenterWorldY));
            _ruleBadgePaint.Color = rule.Color;
            canvas.DrawCircle(
                badgeScreenCenter.X, badgeScreenCenter.Y, badgeScreenRadius, _ruleBadgePaint);

            var assetImage = rule.Icon.AssetImage;
            // An asset image takes precedence over a glyph; a rule with neither gets a plain
            // badge.
            if (assetImage is not null)
            {
                canvas.DrawImage(assetImage,
                    new SKRect(
                        badgeScreenCenter.X - iconScreenRadius, badgeScreenCenter.Y - iconScreenRadius,
                        badgeScreenCenter.X + iconScreenRadius, badgeScreenCenter.Y + iconScreenRadius),
                    new SKSamplingOptions(SKFilterMode.Linear));
            }
            else if (rule.Icon.Glyph is { } codepoints)
            {
                DrawGlyphIcon(canvas, codepoints, rule.Icon.GlyphWeight, ToSkColor(rule.Icon.Tint),
                    badgeScreenCenter.X, badgeScreenCenter.Y, iconScreenRadius * 2f, _iconGlyphPaint);
            }
        }
    }

    /// <summary>
    /// Labels come from the text fitted during Rebuild; they are centered on the span and sit 18.2
    /// world px below the row top.
    /// </summary>
    private void DrawXAxisGroupLabels(SKCanvas canvas)
    {
        if (_xAxisGroups.Count == 0) return;
        _xAxisGroupLabelPaint.Color = ThemedLabelColor;
        for (var i = 0; i < _xAxisGroups.Count; i++)
        {
            var group = _xAxisGroups[i];
            var startWorldX = group.StartWorldX;
            var endWorldX = group.EndWorldX;
            var rowTopWorldY = group.RowTop;
            if (endWorldX - startWorldX < 1) continue;
            var label = group.FittedLabel;
            if (string.IsNullOrEmpty(label)) continue;
            DrawLabel(canvas, label, (float)((startWorldX + endWorldX) * 0.5),
                (float)(rowTopWorldY + 18.2), 10.5f,
                _xAxisGroupLabelPaint, SKTextAlign.Center);
        }
    }

    /// <summary>
    /// Draws each visible marker group in screen space, between the Effects below and above layers
    /// for its key.
    /// </summary>
    private void DrawLaneMarkers(SKCanvas canvas)
    {
        // One clock reading per frame, so every marker's effects animate from the same time.
        var frameNowTicks = RenderClock.NowTicks;
        foreach (var marker in _markers)
        {
            // Culls on the world rect padded during Rebuild.
            if (!IsVisible(marker.WorldRect)) continue;

            var markerScreenPoint = WorldToScreen(new PointD(marker.WorldX, marker.WorldY));
            var slotCount = DisplaySlotCount(marker.Moments.Count);
            // Group bounds, padded, for the effects drawn below and above the marker.
            var groupHalfWidth = (float)MarkerGroupHalfWidth(slotCount, marker.Moments.Count > 6);
            var groupHalfHeight = (float)MarkerGroupHalfHeight(slotCount);
            var markerScreenRect = SKRect.Inflate(
                new SKRect(
                    markerScreenPoint.X - groupHalfWidth,
                    markerScreenPoint.Y - groupHalfHeight,
                    markerScreenPoint.X + groupHalfWidth,
                    markerScreenPoint.Y + groupHalfHeight), 2.5f, 2.5f);
            Effects.DrawBelow(canvas, marker.Key, markerScreenRect, frameNowTicks);
            var slots = DisplaySlotCount(marker.Moments.Count);
            var displayCount = Math.Min(marker.Moments.Count, 5);
            if (marker.Moments.Count <= 6) displayCount = marker.Moments.Count;
            // Follows the same visible-count rule as Rebuild, so the overflow text computed there
            // matches what is drawn.
            for (var i = 0; i < displayCount; i++)
            {
                var moment = marker.Moments[i];
                var offset = MomentOffset(i, slots);
                DrawMomentMark(canvas, markerScreenPoint.X + (float)offset.X,
                    markerScreenPoint.Y + (float)offset.Y, moment);
            }

            if (marker.Moments.Count > 6)
            {
                // The capsule takes the last slot, index 5 of 6, after the five drawn moments.
                var offset = MomentOffset(slots - 1, slots);
                DrawMomentOverflow(canvas, markerScreenPoint.X + (float)offset.X,
                    markerScreenPoint.Y + (float)offset.Y, marker.OverflowText!);
            }
            Effects.DrawAbove(canvas, marker.Key, markerScreenRect, frameNowTicks);
        }
    }

    /// <summary>
    /// Plan draws a filled dot, Manuscript a dashed ring 2 px outside it, and Both draws both. Any
    /// other source draws nothing.
    /// </summary>
    private void DrawMomentMark(SKCanvas canvas, float centerX, float centerY, CachedMomentMark moment)
    {
        // Fixed screen-pixel radius at every zoom.
        const float radius = 5.5f;
        _momentFillPaint.Color = moment.RoleColor;
        _momentHaloPaint.Color = moment.RoleColor;
        if (moment.Source is ThreadEventSource.Plan or ThreadEventSource.Both)
            canvas.DrawCircle(centerX, centerY, radius, _momentFillPaint);
        if (moment.Source is ThreadEventSource.Manuscript or ThreadEventSource.Both)
            canvas.DrawCircle(centerX, centerY, radius + 2f, _momentHaloPaint);
    }

    private void DrawMomentOverflow(SKCanvas canvas, float centerX, float centerY, string overflowText)
    {
        const float halfWidth = 9f;
        const float halfHeight = 5.5f;
        // A fixed-pixel capsule carrying the count of the hidden moments.
        var rect = new SKRect(
            centerX - halfWidth, centerY - halfHeight, centerX + halfWidth, centerY + halfHeight);
        // The corner radius equals the half height, which gives the capsule rounded ends. The
        // outline width is set again on every call.
        _momentFillPaint.Color = ThemedContentSurfaceColor;
        canvas.DrawRoundRect(rect, halfHeight, halfHeight, _momentFillPaint);
        _momentOutlinePaint.Color = ThemedLabelColor;
        _momentOutlinePaint.StrokeWidth = 1.25f;
        canvas.DrawRoundRect(rect, halfHeight, halfHeight, _momentOutlinePaint);
        _momentCountPaint.Color = ThemedLabelColor;
        DrawLabel(canvas, overflowText, centerX, centerY + 2.5f, 7f,
            _momentCountPaint, SKTextAlign.Center, bold: true);
    }

    private static int DisplaySlotCount(int momentCount) => Math.Min(momentCount, 6);

    /// <summary>
    /// Lays slots out in rows of three, 15 px apart and centered on the marker. For example, with
    /// count 5 and index 4 the slot is on row 2, holding 2 slots, so x = (4 - 3 - 0.5) × 15 = 7.5
    /// and y = 7.5. With three or fewer slots there is one row at y = 0.
    /// </summary>
    private static PointD MomentOffset(int index, int count)
    {
        var rowCount = count <= 3 || index < 3 ? 1 : 2;
        var firstOnRow = (rowCount - 1) * 3;
        var countOnRow = Math.Min(3, count - firstOnRow);
        var x = (index - firstOnRow - (countOnRow - 1) / 2d) * 15d;
        var y = count <= 3 ? 0 : (rowCount == 1 ? -7.5 : 7.5);
        return new PointD(x, y);
    }

    /// <summary>
    /// Column count is clamped to 1–3; the end half width is 9 when the overflow capsule is
    /// present, otherwise the 5.5 dot radius. For example, 2 columns without overflow give 5.5 +
    /// 7.5 = 13.
    /// </summary>
    private static double MarkerGroupHalfWidth(int count, bool hasOverflow)
    {
        var columns = Math.Min(Math.Max(1, count), 3);
        return (hasOverflow ? 9d : 5.5) + (columns - 1) * 15d / 2;
    }

    /// <summary>
    /// A second row adds 7.5, matching the ±7.5 row offsets in MomentOffset.
    /// </summary>
    private static double MarkerGroupHalfHeight(int count) => 5.5 + (count > 3 ? 7.5 : 0);

    /// <summary>
    /// Replaces the base crosshair with a ring around the first pinned marker. A pinned key that
    /// matches no marker draws nothing.
    /// </summary>
    protected override void DrawCrosshair(SKCanvas canvas, Rect worldPlotRect)
    {
        Effects.IdsOn("pin", _pinnedIdsBuffer);
        if (_pinnedIdsBuffer.Count == 0) return;
        if (!TryGetMarker(_pinnedIdsBuffer[0], out var marker)) return;
        var markerScreenPoint = WorldToScreen(new PointD(marker.WorldX, marker.WorldY));
        // The ring radius is the larger group half extent plus 4.5; six moments without overflow
        // give max(20.5, 13) + 4.5 = 25.
        var ringScreenRadius = (float)Math.Max(
            MarkerGroupHalfWidth(DisplaySlotCount(marker.Moments.Count), marker.Moments.Count > 6),
            MarkerGroupHalfHeight(DisplaySlotCount(marker.Moments.Count))) + 4.5f;
        _activeRingPaint.Color = marker.ThreadColor;
        canvas.DrawCircle(markerScreenPoint.X, markerScreenPoint.Y, ringScreenRadius, _activeRingPaint);
    }

    private void DrawOverlayLabel(SKCanvas canvas)
    {
        if (string.IsNullOrEmpty(_overlayLabel)) return;
        _overlayLabelPaint.Color = ThemedLabelColor;
        // Converts a fixed screen point, 12 px in from the right and 20 px down, to world
        // coordinates, so the label stays put while the camera moves.
        var labelWorld = ScreenToWorld((float)Width - 12f, 20f);
        DrawLabel(canvas, _overlayLabel!, (float)labelWorld.X, (float)labelWorld.Y,
            11.5f, _overlayLabelPaint, SKTextAlign.Right);
    }

    /// <summary>
    /// Linear scan that returns the first marker whose key equals the given one.
    /// </summary>
    private bool TryGetMarker(ChartDatumKey key, out CachedMarker marker)
    {
        foreach (var candidate in _markers)
        {
            if (candidate.Key.Equals(key))
            {
                marker = candidate;
                return true;
            }
        }

        marker = default;
        return false;
    }

    private static SKColor WithAlpha(SKColor color, byte alpha) =>
        new(color.Red, color.Green, color.Blue, alpha);

    /// <summary>
    /// Truncates by estimated character count. For example, a width of 20 at 10.5 px allows
    /// floor(20 / 6.09) = 3 characters. Three or fewer allowed characters are a hard cut with no
    /// ellipsis, and at least one character is always kept.
    /// </summary>
    private static string FitText(string text, double worldWidth, double fontSize)
    {
        if (string.IsNullOrEmpty(text)) return text;
        var visibleChars = Math.Max(1, (int)Math.Floor(worldWidth / (fontSize * CharWidthRatio)));
        if (text.Length <= visibleChars) return text;
        const string ellipsis = "...";
        if (visibleChars <= ellipsis.Length) return text.Substring(0, visibleChars);
        return text.Substring(0, visibleChars - ellipsis.Length) + ellipsis;
    }

    private static double EstimateTextWidth(string text, double fontSize) =>
        text.Length * fontSize * CharWidthRatio;

    /// <summary>
    /// Drops the cached picture before disposing the per-instance paints.
    /// </summary>
    protected override void DisposeCartesianResources()
    {
        InvalidateStaticGeometry();
        _activeRingPaint.Dispose();
        _ghostPaint.Dispose();
        _iconGlyphPaint.Dispose();
        _laneLabelPaint.Dispose();
        _laneLabelHoverUnderlinePaint.Dispose();
        _laneLinePaint.Dispose();
        _warningBadgePaint.Dispose();
        _warningBadgeMarkPaint.Dispose();
        _momentFillPaint.Dispose();
        _momentHaloPaint.Dispose();
        _momentCountPaint.Dispose();
        _momentOutlinePaint.Dispose();
        _overlayLabelPaint.Dispose();
        _xAxisGroupLabelPaint.Dispose();
        _ruleBadgePaint.Dispose();
        _ruleLinePaint.Dispose();
        _xAxisGroupPaint.Dispose();
    }

    /// <param name="WarningBadgeColor">The lane's warning badge color, if any.</param>
    private readonly record struct CachedLane(string Label, SKColor Color, double WorldY,
        SKColor? WarningBadgeColor);

    /// <summary>
    /// WorldRect is the padded, integer-rounded cull rect built in Rebuild. OverflowText is set
    /// only when there are more than six moments.
    /// </summary>
    private readonly record struct CachedMarker(
        ChartDatumKey Key,
        int MarkerOrdinal,
        Rect WorldRect,
        double WorldX,
        double WorldY,
        SKColor ThreadColor,
        IReadOnlyList<CachedMomentMark> Moments,
        string? OverflowText);

    /// <summary>
    /// One visible moment inside a marker group, left to right then top to
    /// bottom in the group's fixed slot arrangement.
    /// </summary>
    private readonly record struct CachedMomentMark(SKColor RoleColor, ThreadEventSource Source);

    /// <param name="BadgeCenterWorldY">Badge center in world space, fixed when the batch is rebuilt.</param>
    private readonly record struct CachedRule(
        SKColor Color, double WorldX, double BadgeCenterWorldY, MarkerIcon Icon);

    private readonly record struct CachedGhost(double WorldX, double WorldY, SKColor Color);

    /// <param name="FittedLabel">Label truncated to the group's world span, or null when the span is too narrow.</param>
    private readonly record struct CachedXAxisGroup(
        string Label,
        double StartWorldX,
        double EndWorldX,
        double RowTop,
        string? FittedLabel);
}
