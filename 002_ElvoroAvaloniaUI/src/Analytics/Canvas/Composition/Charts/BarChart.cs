/*
 * Turns each BarBatchMsg into cached world-space geometry and then paints that cache every frame.
 * HandleCore sends batches to Rebuild, which calls BarChartGeometry.Compute, sets up the
 * base-class axes, and converts the layout into lists of bars, titles, reference lines, x-axis
 * groups and markers; ResetMsg clears all of it back to the field defaults. RenderContent draws
 * nothing until a batch has arrived. After that it draws, in order: axes, x-axis groups, effects
 * below the bars, the static marks, marker lines and badges, effects above the bars, value
 * details, titles and the crosshair. Bars and reference lines come from a picture cache that is
 * invalidated on every rebuild and reset, except when some bar is translucent, in which case they
 * are drawn directly. Gradient shaders owned by cached bars are disposed before the bar list is
 * cleared or the chart is disposed.
 */
using SkiaSharp;
using Elvoro.AvaloniaUI.Analytics.Canvas.Composition.Support;
using Elvoro.Rendering.Canvas.Composition;
using Elvoro.Rendering.Canvas.Composition.Messages;
using Elvoro.Rendering.Canvas.Composition.Support;
using Elvoro.VisualCore.Charts;
using Elvoro.VisualCore.Color;
using Elvoro.VisualCore.Geometry;
using Elvoro.AvaloniaUI.Analytics.Canvas.Composition.Messages;
using ChartFrameModelBase = Elvoro.AvaloniaUI.Analytics.Canvas.Composition.Support.ChartFrameModelBase;
using AxisDomain = Elvoro.VisualCore.Charts.ChartRangeFold.AxisDomain;
using Elvoro.AvaloniaUI.Analytics.Canvas.Rendering.Support;

namespace Elvoro.AvaloniaUI.Analytics.Canvas.Composition.Charts;

/// <summary>The cached-geometry bar chart. Every bar — plus the value and category axes, the category
/// labels, reference lines, x-axis groups and markers — is laid out once per <see cref="BarBatchMsg"/> (see
/// <see cref="BarChartGeometry"/>) and then painted each frame, wearing the shared
/// interaction effects (hover, focus, highlight, crosshair) over the cache. With <see cref="BarBatchMsg.Horizontal"/>
/// the value axis runs along X and each bar grows from the depth axis; with a diverging batch each bar grows
/// from a zero-level line rather than the floor.</summary>
public sealed class BarChart : CartesianChartBase
{
    // The no-data tick: a thin rect centred on the bar.
    private const double NoDataTickHeightWorldPx = 2;

    // Retained per-frame resources.
    private readonly SKPaint _barPaint = new()
    {
        IsAntialias = true,
        Style = SKPaintStyle.Fill
    };

    /// <summary>
    /// Bars from the last Rebuild, in layout order. An entry may own a gradient shader, which
    /// DisposeBarShaders must release before this list is cleared.
    /// </summary>
    private readonly List<CachedBar> _bars = [];
    private readonly SKPaint _categoryLabelPaint = new() { IsAntialias = true };
    /// <summary>
    /// Refilled by Effects.IdsOn("label-hover", ...) on each horizontal axis draw. Row labels are
    /// matched as key (-1, rowIndex).
    /// </summary>
    private readonly List<ChartDatumKey> _categoryLabelHoverBuffer = [];
    private readonly SKPaint _categoryLabelHoverUnderlinePaint = new() { IsAntialias = true, Style = SKPaintStyle.Stroke, StrokeWidth = 1.5f };
    private readonly SKPaint _iconGlyphPaint = new() { IsAntialias = true };
    private readonly SKPaint _markerBadgePaint = new() { IsAntialias = true, Style = SKPaintStyle.Fill };
    private readonly SKPaint _markerLinePaint = new() { IsAntialias = false, Style = SKPaintStyle.Stroke, StrokeWidth = 2.5f };
    private readonly List<CachedMarker> _markers = [];
    /// <summary>
    /// The delegate is created once in the constructor, so passing it to the picture cache every
    /// frame allocates nothing.
    /// </summary>
    private readonly Action<SKCanvas> _recordStaticMarks;
    private readonly SKPaint _referenceLinePaint = new() { IsAntialias = true, Style = SKPaintStyle.Stroke };
    private readonly List<CachedReferenceLine> _referenceLines = [];
    private readonly StaticPictureCache _staticMarks = new();
    private readonly SKPaint _titlePaint = new() { IsAntialias = true };
    /// <summary>
    /// Titles already fitted to their layout width, paired with their world X centre.
    /// </summary>
    private readonly List<(string Text, double WorldX)> _titles = [];
    private readonly SKPaint _valueAxisPaint = new() { IsAntialias = false, Style = SKPaintStyle.Stroke, StrokeWidth = 1f };
    private readonly SKPaint _valueGridPaint = new() { IsAntialias = false, Style = SKPaintStyle.Stroke, StrokeWidth = 1f };
    private readonly SKPaint _valueZeroPaint = new() { IsAntialias = false, Style = SKPaintStyle.Stroke, StrokeWidth = 1f };
    private readonly SKPaint _xAxisGroupPaint = new() { IsAntialias = true, Style = SKPaintStyle.Stroke };
    private readonly List<CachedXAxisGroup> _xAxisGroups = [];
    /// <summary>
    /// World X centre of each category, indexed by category and taken from the series-0 bars.
    /// WorldXForIndex interpolates between these values for markers and x-axis groups.
    /// </summary>
    private double[] _categoryCenterWorldXs = [];
    private bool _angleVerticalCategoryLabels;
    private AxisDomain _domain;
    private bool _hasBatch;
    private bool _horizontal;
    private bool _showCategoryLabels = true;
    private bool _showValueAxisLine = true;
    private bool _showValueLabels;
    /// <summary>
    /// Filled only for horizontal charts. These are the row labels fitted to 156 world units, with
    /// their widths measured at 11pt for the hover underline.
    /// </summary>
    private string[] _truncatedRowLabels = [];
    private float[] _truncatedRowLabelWidths = [];
    private double _maximumVerticalCategoryLabelWidth;
    /// <summary>
    /// Depth of the category label band below the vertical frame. It is 13 for straight labels,
    /// computed for angled labels, and 0 when labels are hidden. DrawXAxisGroups offsets its first
    /// row by this value.
    /// </summary>
    private double _verticalCategoryLabelDepth = 13d;
    /// <summary>
    /// Frame used by vertical charts. Horizontal charts use _worldPlotRect instead; see
    /// VerticalAxisFrameRect.
    /// </summary>
    private Rect _verticalAxisFrameRect;
    private Rect _worldPlotRect;

    public BarChart() => _recordStaticMarks = RecordStaticMarks;

    /// <summary>
    /// Counts every cached bar, including no-data bars.
    /// </summary>
    public override int ItemCount => _bars.Count;
    protected override bool AngleCategoryLabels => _angleVerticalCategoryLabels;
    protected override double MaximumCategoryLabelWidth => _maximumVerticalCategoryLabelWidth;
    protected override bool ShowCategoryLabels => _showCategoryLabels;

    protected override bool HandleCore(object message)
    {
        switch (message)
        {
            case BarBatchMsg batch:
                Rebuild(batch);
                return true;
            // DisposeBarShaders walks _bars, so it has to run before the clear, or the shaders
            // would no longer be reachable.
            case ResetMsg:
                DisposeBarShaders();
                _bars.Clear();
                _titles.Clear();
                _referenceLines.Clear();
                _xAxisGroups.Clear();
                _markers.Clear();
                _categoryCenterWorldXs = [];
                _truncatedRowLabels = [];
                _truncatedRowLabelWidths = [];
                // Every field below goes back to the same value as its initializer, so a reset
                // chart behaves like a new one.
                _worldPlotRect = default;
                _verticalAxisFrameRect = default;
                _staticMarks.Invalidate();
                _hasBatch = false;
                _horizontal = false;
                _showValueAxisLine = true;
                _showValueLabels = false;
                _showCategoryLabels = true;
                _angleVerticalCategoryLabels = false;
                _maximumVerticalCategoryLabelWidth = 0;
                _verticalCategoryLabelDepth = 13d;
                _domain = default;
                return true;
            default:
                return false;
        }
    }

    /// <summary>
    /// The order matters here: shaders are disposed before _bars is refilled, and the category
    /// centres are cached after the bars but before the markers, because WorldXForIndex reads those
    /// centres.
    /// </summary>
    private void Rebuild(BarBatchMsg batch)
    {
        BarChartGeometry.Layout layout = BarChartGeometry.Compute(batch.Series, batch.Diverging, batch.Horizontal,
            batch.ShowValueAxisLine, batch.BarWidthRatio, batch.ReferenceLines, batch.CategoryLabelMetrics,
            batch.XAxisGroupRowCount, batch.ShowCategoryLabels, batch.XStretch);
        _horizontal = batch.Horizontal;
        _showValueAxisLine = batch.ShowValueAxisLine;
        _showValueLabels = batch.ShowValueLabels;
        _showCategoryLabels = batch.ShowCategoryLabels;
        _domain = layout.Domain;
        // Horizontal charts configure only the categorical Y axis. Their value axis is drawn by
        // DrawHorizontalAxes at fixed world X positions instead of through the base continuous
        // axis.
        if (batch.Horizontal)
        {
            ConfigureCategoricalYAxis(layout.CategoryLabels);
        }
        else
        {
            ConfigureCategoricalXAxis(layout.CategoryLabels);
            ConfigureContinuousYAxis(layout.Domain);
        }

        _worldPlotRect = layout.WorldPlotRect;
        _verticalAxisFrameRect = layout.AxisFrameRect;
        _angleVerticalCategoryLabels = layout.AngleCategoryLabels;
        _maximumVerticalCategoryLabelWidth = layout.MaximumCategoryLabelWidth;
        // Angled labels need a band as deep as the widest label's rotated extent, so the depth is
        // computed from MaximumCategoryLabelWidth. Straight labels take 13, and hidden labels take
        // 0.
        _verticalCategoryLabelDepth = batch.ShowCategoryLabels
            ? layout.AngleCategoryLabels
            ? CategoryLabelLayoutMath.RightAlignedLabelBandDepth(layout.MaximumCategoryLabelWidth,
                11d, 2d, -45d)
            : 13d
            : 0d;
        // The old shaders are released here, before CacheBar creates new ones.
        DisposeBarShaders();
        _bars.Clear();
        if (batch.Horizontal)
        {
            // Value details are fitted to 96 world units, matching the column that
            // DrawHorizontalDetails starts at _worldPlotRect.Right - 96.
            SKFont valueLabelFont = GetFont(11f);
            foreach (BarChartGeometry.BarGeometry bar in layout.Bars)
            {
                _bars.Add(CacheBar(bar, FitLabel(valueLabelFont, bar.Detail, 96d)));
            }

            SKFont categoryLabelFont = GetFont(11f);
            _truncatedRowLabels = new string[layout.CategoryLabels.Count];
            _truncatedRowLabelWidths = new float[layout.CategoryLabels.Count];
            for (int i = 0; i < layout.CategoryLabels.Count; i++)
            {
                // FitLabel can return null, so a null result is stored as an empty string so the
                // array never holds null.
                _truncatedRowLabels[i] = FitLabel(categoryLabelFont, layout.CategoryLabels[i], 156d) ?? string.Empty;
                // The width is measured after truncation, so the hover underline spans exactly the
                // text that is drawn.
                _truncatedRowLabelWidths[i] = categoryLabelFont.MeasureText(_truncatedRowLabels[i]);
            }
        }
        else
        {
            foreach (BarChartGeometry.BarGeometry bar in layout.Bars)
            {
                // Vertical charts keep details untruncated, because they are centred above each
                // bar instead of in a fixed-width column.
                _bars.Add(CacheBar(bar, bar.Detail));
            }

            _truncatedRowLabels = [];
            _truncatedRowLabelWidths = [];
        }

        SKFont titleFont = GetFont(12f);
        _titles.Clear();
        foreach ((string Text, double WorldX, double MaxWidth) title in layout.Titles)
        {
            // Each title is fitted to its own MaxWidth from the layout. A null fit becomes an
            // empty string.
            _titles.Add((FitLabel(titleFont, title.Text, title.MaxWidth) ?? string.Empty, title.WorldX));
        }

        _referenceLines.Clear();
        // A batch without reference lines leaves the list empty.
        if (batch.ReferenceLines != null)
        {
            foreach (BarReferenceLineSpec spec in batch.ReferenceLines)
            {
                _referenceLines.Add(new CachedReferenceLine(spec.Value, ToSkColor(spec.Stroke),
                    (float)spec.StrokeWidth, spec.Dashed));
            }
        }

        CacheCategoryCenterWorldXs();
        CacheXAxisGroups(batch.XAxisGroups);
        _markers.Clear();
        if (batch.VerticalMarkers != null)
        {
            // Every badge shares one Y, 16 world units below the plot top. DrawMarkers starts each
            // marker line a further 16 below the badge centre.
            double badgeY = _worldPlotRect.Top + 16d;
            foreach (LineVerticalMarker marker in batch.VerticalMarkers)
            {
                // Marker.Index can fall between categories. WorldXForIndex interpolates it to a
                // world X between the neighbouring centres.
                _markers.Add(new CachedMarker(ToSkColor(marker.Color), WorldXForIndex(marker.Index), badgeY,
                    MarkerIconResolver.Resolve(marker)));
            }
        }

        // The static picture is re-recorded on its next draw, so the new bars replace the old
        // image.
        _staticMarks.Invalidate();
        _hasBatch = true;
    }

    /// <summary>
    /// A gradient is built only for bars that have data and a FillTo colour. It always runs from
    /// the rect's top edge to its bottom edge at the horizontal centre, so horizontal bars also
    /// shade top to bottom. Its coordinates are in world space, because bars are drawn under the
    /// camera transform or into the world-space picture. For example, a rect from Left 10 to Right
    /// 30 places both gradient points at x = 20.
    /// </summary>
    private static CachedBar CacheBar(BarChartGeometry.BarGeometry bar, string? detail)
    {
        SKColor fill = ToSkColor(bar.Fill);
        SKColor? to = bar.FillTo is { } rgba ? ToSkColor(rgba) : null;
        SKShader? fillShader = null;
        if (!bar.NoData && to is { } barTo)
        {
            fillShader = SKShader.CreateLinearGradient(
                new SKPoint((bar.WorldRect.Left + bar.WorldRect.Right) / 2f, (float)bar.WorldRect.Top),
                new SKPoint((bar.WorldRect.Left + bar.WorldRect.Right) / 2f, (float)bar.WorldRect.Bottom),
                [fill, barTo], null, SKShaderTileMode.Clamp);
        }

        return new CachedBar(bar.Key, bar.WorldRect, fill, to, bar.Label, detail, bar.NoData)
        {
            FillShader = fillShader,
        };
    }

    /// <summary>
    /// Only disposes the shaders; the list itself is not cleared. Every caller either clears _bars
    /// right afterwards or is tearing the chart down.
    /// </summary>
    private void DisposeBarShaders()
    {
        for (int i = 0; i < _bars.Count; i++)
        {
            _bars[i].FillShader?.Dispose();
        }
    }

    protected override void DisposeCartesianResources()
    {
        DisposeBarShaders();
        _staticMarks.Invalidate();
        _barPaint.Dispose();
        _categoryLabelPaint.Dispose();
        _categoryLabelHoverUnderlinePaint.Dispose();
        _iconGlyphPaint.Dispose();
        _markerBadgePaint.Dispose();
        _markerLinePaint.Dispose();
        _referenceLinePaint.Dispose();
        _titlePaint.Dispose();
        _valueAxisPaint.Dispose();
        _valueGridPaint.Dispose();
        _valueZeroPaint.Dispose();
        _xAxisGroupPaint.Dispose();
    }

    /// <summary>
    /// Only series-0 bars define category centres. The array is sized to the highest series-0 index
    /// plus one, and each slot holds that bar's own centre. For example, series-0 indices 0, 1 and
    /// 3 give an array of length 4 where slot 2 stays 0. If there are no series-0 bars, the array
    /// is empty.
    /// </summary>
    private void CacheCategoryCenterWorldXs()
    {
        int categories = -1;
        for (int i = 0; i < _bars.Count; i++)
        {
            if (_bars[i].Key.Series == 0 && _bars[i].Key.Index > categories)
            {
                categories = _bars[i].Key.Index;
            }
        }

        if (categories < 0)
        {
            _categoryCenterWorldXs = [];
            return;
        }

        var centers = new double[categories + 1];
        for (int i = 0; i < _bars.Count; i++)
        {
            CachedBar bar = _bars[i];
            if (bar.Key.Series != 0)
            {
                continue;
            }

            centers[bar.Key.Index] = (bar.WorldRect.Left + bar.WorldRect.Right) / 2d;
        }

        _categoryCenterWorldXs = centers;
    }

    /// <summary>
    /// XAxisDepthRowRanks maps each depth to a row rank. Groups with a blank label, or whose depth
    /// is missing from that map, are dropped.
    /// </summary>
    private void CacheXAxisGroups(IReadOnlyList<LineXAxisSpanSpec>? groups)
    {
        _xAxisGroups.Clear();
        if (groups == null || groups.Count == 0)
        {
            return;
        }

        Dictionary<int, int> depthToRow = XAxisDepthRowRanks(groups);
        for (int i = 0; i < groups.Count; i++)
        {
            LineXAxisSpanSpec group = groups[i];
            if (!string.IsNullOrWhiteSpace(group.Label) && depthToRow.TryGetValue(group.Depth, out int rank))
            {
                _xAxisGroups.Add(new CachedXAxisGroup(group.Label, group.StartIndex, group.EndIndex, group.Depth, rank));
            }
        }
    }

    /// <summary>
    /// Interpolates linearly between category centres. With centres [10, 30, 50], index 1.25 gives
    /// low 1, high 2 and fraction 0.25, so the result is 30 + 20 × 0.25 = 35. Index -3 clamps to 0
    /// and gives 10; index 9 clamps to 2, where low and high are both 2, giving 50. An empty array
    /// falls back to the plot's left edge, and a single centre is returned for any index.
    /// </summary>
    private double WorldXForIndex(double index)
    {
        if (_categoryCenterWorldXs.Length == 0)
        {
            return _worldPlotRect.Left;
        }

        if (_categoryCenterWorldXs.Length == 1)
        {
            return _categoryCenterWorldXs[0];
        }

        // Clamping keeps low within the array. Min then keeps high within it when the index lands
        // on the last centre.
        double clamped = Math.Clamp(index, 0d, _categoryCenterWorldXs.Length - 1);
        int low = (int)Math.Floor(clamped);
        int high = Math.Min(_categoryCenterWorldXs.Length - 1, low + 1);
        double fraction = clamped - low;
        return _categoryCenterWorldXs[low] + (_categoryCenterWorldXs[high] - _categoryCenterWorldXs[low]) * fraction;
    }

    /// <summary>
    /// The tick keeps the bar's full width but is only 2 units tall, centred vertically, with its
    /// edges rounded to whole units. A bar from Top 100 to Bottom 200 has centre 150 and yields a
    /// tick from 149 to 151.
    /// </summary>
    private static Rect NoDataTickWorldRect(Rect barWorldRect)
    {
        double centerY = (barWorldRect.Top + barWorldRect.Bottom) / 2d;
        double half = NoDataTickHeightWorldPx / 2d;
        return new Rect(barWorldRect.Left,
            (int)Math.Round(centerY - half), barWorldRect.Right,
            (int)Math.Round(centerY + half));
    }

    protected override void RenderContent(SKCanvas canvas)
    {
        // Until the first batch, and again after a reset, nothing is drawn.
        if (!_hasBatch)
        {
            return;
        }

        if (_horizontal)
        {
            DrawHorizontalAxes(canvas, _worldPlotRect, _domain);
        }
        else
        {
            if (_showValueAxisLine)
            {
                // With the value axis line shown, the base DrawAxes also draws grid rules.
                // Otherwise only the category labels are drawn.
                DrawAxes(canvas, VerticalAxisFrameRect(), drawGridRules: true);
            }
            else
            {
                DrawVerticalCategoryLabels(canvas, VerticalAxisFrameRect());
            }
        }

        DrawXAxisGroups(canvas);

        // A single timestamp is shared by the below and above effect passes, so both layers
        // animate in step.
        long now = RenderClock.NowTicks;
        bool hasEffects = Effects.HasTargets;
        if (hasEffects)
        {
            for (int i = 0; i < _bars.Count; i++)
            {
                CachedBar bar = _bars[i];
                if (IsVisible(bar.WorldRect))
                {
                    // Effects are drawn below before the static marks are painted, so these layers
                    // sit underneath the bars.
                    Effects.DrawBelow(canvas, bar.Key, HoverRingRect(bar.WorldRect), now);
                }
            }
        }

        DrawStaticMarks(canvas, hasEffects);
        // Marker lines come before badges, so each badge circle covers the top end of its line.
        DrawMarkers(canvas, VerticalAxisFrameRect());
        DrawMarkerBadges(canvas);
        if (hasEffects)
        {
            for (int i = 0; i < _bars.Count; i++)
            {
                CachedBar bar = _bars[i];
                if (IsVisible(bar.WorldRect))
                {
                    Effects.DrawAbove(canvas, bar.Key, HoverRingRect(bar.WorldRect), now);
                }
            }
        }

        // Horizontal charts always draw their details column. Vertical charts draw details only
        // when ShowValueLabels was set on the batch.
        if (_horizontal)
        {
            DrawHorizontalDetails(canvas);
        }
        else if (_showValueLabels)
        {
            DrawVerticalDetails(canvas);
        }

        // Titles on top of the bars.
        _titlePaint.Color = LabelColor;
        for (int i = 0; i < _titles.Count; i++)
        {
            (string text, double worldX) = _titles[i];
            // Titles sit 12 world units above the top of the plot.
            DrawLabel(canvas, text, (float)worldX, (float)(_worldPlotRect.Top - 12d), 12f, _titlePaint,
                align: SKTextAlign.Center);
        }

        DrawCrosshair(canvas, VerticalAxisFrameRect());
    }

    /// <summary>
    /// The ring is computed in screen space and grows by 2.5 pixels on each side. A 100×40 screen
    /// rect becomes 105×45.
    /// </summary>
    private SKRect HoverRingRect(Rect worldRect)
    {
        SKRect screen = WorldToScreen(worldRect);
        return SKRect.Inflate(screen, 2.5f, 2.5f);
    }

    private void DrawStaticMarks(SKCanvas canvas, bool hasEffects)
    {
        // When every bar is effectively opaque, the cached picture is used, placed by the camera
        // offset and scale.
        if (!hasEffects || !HasOpacityEffects())
        {
            _staticMarks.Draw(canvas, _worldPlotRect, Camera.OffsetX, Camera.OffsetY, Camera.Scale,
                _recordStaticMarks);
            return;
        }

        // When any bar is translucent, everything is drawn directly under the camera transform, so
        // each world point maps to offset + scale × world. Only visible bars are drawn on this
        // path.
        int checkpoint = canvas.Save();
        canvas.Translate((float)Camera.OffsetX, (float)Camera.OffsetY);
        canvas.Scale((float)Camera.Scale);
        DrawReferenceLinesInWorld(canvas);
        for (int i = 0; i < _bars.Count; i++)
        {
            CachedBar bar = _bars[i];
            if (IsVisible(bar.WorldRect))
            {
                DrawWorldBar(canvas, bar, Effects.OpacityOf(bar.Key));
            }
        }

        canvas.RestoreToCount(checkpoint);
    }

    private void RecordStaticMarks(SKCanvas canvas)
    {
        // World space, identity camera.
        DrawReferenceLinesInWorld(canvas);
        for (int i = 0; i < _bars.Count; i++)
        {
            // Every bar is recorded at full opacity, whether visible or not, because the same
            // picture is reused as the camera moves.
            DrawWorldBar(canvas, _bars[i], 1d);
        }
    }

    /// <summary>
    /// No-data bars become a flat tick in their fill colour. When a gradient is present, the paint
    /// colour is white with only its alpha changed, so opacity scales the gradient's alpha.
    /// </summary>
    private void DrawWorldBar(SKCanvas canvas, CachedBar bar, double opacity)
    {
        if (bar.NoData)
        {
            _barPaint.Shader = null;
            _barPaint.Color = WithOpacity(bar.Fill, opacity);
            Rect tick = NoDataTickWorldRect(bar.WorldRect);
            canvas.DrawRect(new SKRect((float)tick.Left, (float)tick.Top, (float)tick.Right, (float)tick.Bottom),
                _barPaint);
            return;
        }

        SKRect world = new(bar.WorldRect.Left, bar.WorldRect.Top, bar.WorldRect.Right, bar.WorldRect.Bottom);
        if (bar.FillShader is { } fillShader)
        {
            _barPaint.Shader = fillShader;
            _barPaint.Color = WithOpacity(SKColors.White, opacity);
        }
        else
        {
            _barPaint.Shader = null;
            _barPaint.Color = WithOpacity(bar.Fill, opacity);
        }

        // Bars use a corner radius of 3 world units.
        canvas.DrawRoundRect(world, 3, 3, _barPaint);
        // The shader is cleared so the shared paint never carries one bar's shader into the next
        // draw.
        _barPaint.Shader = null;
    }

    private bool HasOpacityEffects()
    {
        for (int i = 0; i < _bars.Count; i++)
        {
            // Opacity at or above 0.999 counts as opaque. The scan stops at the first translucent
            // bar.
            if (Effects.OpacityOf(_bars[i].Key) < 0.999d)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Reference lines are drawn only for vertical charts. They are drawn in world coordinates
    /// because this runs under the camera transform or inside the recording.
    /// </summary>
    private void DrawReferenceLinesInWorld(SKCanvas canvas)
    {
        if (_horizontal || _referenceLines.Count == 0)
        {
            return;
        }

        Rect verticalFrame = VerticalAxisFrameRect();
        for (int i = 0; i < _referenceLines.Count; i++)
        {
            CachedReferenceLine line = _referenceLines[i];
            double worldY = ValueToWorldY(line.Value, verticalFrame.Top, verticalFrame.Bottom);
            // A line more than 1 world unit outside the frame is skipped instead of being drawn
            // past the axes.
            if (worldY < verticalFrame.Top - 1d || worldY > verticalFrame.Bottom + 1d)
            {
                continue;
            }

            _referenceLinePaint.Color = line.Stroke;
            _referenceLinePaint.StrokeWidth = line.StrokeWidth;
            _referenceLinePaint.PathEffect = line.Dashed ? ReferenceLineDash : null;
            canvas.DrawLine((float)verticalFrame.Left, (float)worldY, (float)verticalFrame.Right,
                (float)worldY, _referenceLinePaint);
        }

        // The dash effect is cleared after the loop, so the shared paint is left undashed.
        _referenceLinePaint.PathEffect = null;
    }

    private Rect VerticalAxisFrameRect() => _horizontal ? _worldPlotRect : _verticalAxisFrameRect;

    // ── Horizontal-value maths ──────────────────────────────────────────────

    private void DrawHorizontalAxes(SKCanvas canvas, Rect worldPlotRect, AxisDomain domain)
    {
        _valueAxisPaint.Color = AxisColor;
        _categoryLabelPaint.Color = LabelColor;
        double axisX = 178d;
        int top = worldPlotRect.Top, bottom = worldPlotRect.Bottom;
        if (_showValueAxisLine)
        {
            DrawWorldLine(canvas, axisX, top, axisX, bottom, _valueAxisPaint);
        }

        IReadOnlyList<string> labels = YCategoryLabels;
        if (!_showCategoryLabels)
        {
            return;
        }

        Effects.IdsOn("label-hover", _categoryLabelHoverBuffer);
        for (int i = 0; i < labels.Count; i++)
        {
            if (string.IsNullOrEmpty(labels[i]))
            {
                continue;
            }

            double worldY = CategoryToWorldY(i, top, bottom);
            double x = 170d;
            double y = worldY + 11d * 0.35d;
            string text = i < _truncatedRowLabels.Length ? _truncatedRowLabels[i] : labels[i];
            DrawLabel(canvas, text, (float)x, (float)y, 11f, _categoryLabelPaint,
                align: SKTextAlign.Right);
            // A hovered row gets an underline 2 units below the baseline, from the label's right
            // edge back by its measured width. Both ends are converted to screen space before
            // drawing.
            if (_categoryLabelHoverBuffer.Contains(new ChartDatumKey(-1, i)))
            {
                float textWidth = i < _truncatedRowLabelWidths.Length ? _truncatedRowLabelWidths[i] : 0f;
                double underlineY = y + 2d;
                SKPoint screenStart = WorldToScreen(new PointD(x - textWidth, underlineY));
                SKPoint screenEnd = WorldToScreen(new PointD(x, underlineY));
                _categoryLabelHoverUnderlinePaint.Color = LabelColor;
                canvas.DrawLine(screenStart.X, screenStart.Y, screenEnd.X, screenEnd.Y,
                    _categoryLabelHoverUnderlinePaint);
            }
        }
    }

    /// <summary>
    /// Details are drawn in a left-aligned column starting 96 world units inside the plot's right
    /// edge, vertically centred on each bar like the row labels.
    /// </summary>
    private void DrawHorizontalDetails(SKCanvas canvas)
    {
        _categoryLabelPaint.Color = LabelColor;
        for (int i = 0; i < _bars.Count; i++)
        {
            CachedBar bar = _bars[i];
            if (string.IsNullOrEmpty(bar.Detail) || !IsVisible(bar.WorldRect))
            {
                continue;
            }

            double x = _worldPlotRect.Right - 96;
            double y = (bar.WorldRect.Top + bar.WorldRect.Bottom) * 0.5d + 11 * 0.35d;
            DrawLabel(canvas, bar.Detail, (float)x, (float)y, 11, _categoryLabelPaint);
        }
    }

    // ── Vertical-value maths ────────────────────────────────────────────────

    private void DrawVerticalCategoryLabels(SKCanvas canvas, Rect axisFrameRect) => DrawCategoricalXAxisLabels(canvas, axisFrameRect);

    /// <summary>
    /// Each detail is centred 4 units above its bar's top. It is skipped when its 11-unit text
    /// height would rise above the plot top: with plot top 20 and bar top 30, the label Y is 26,
    /// and 26 - 11 = 15 &lt; 20, so that detail is skipped.
    /// </summary>
    private void DrawVerticalDetails(SKCanvas canvas)
    {
        _categoryLabelPaint.Color = LabelColor;
        for (int i = 0; i < _bars.Count; i++)
        {
            CachedBar bar = _bars[i];
            if (string.IsNullOrEmpty(bar.Detail) || !IsVisible(bar.WorldRect))
            {
                continue;
            }

            double worldX = (bar.WorldRect.Left + bar.WorldRect.Right) * 0.5d;
            double worldY = bar.WorldRect.Top - 4d;
            if (worldY - 11d < _worldPlotRect.Top)
            {
                continue;
            }

            DrawLabel(canvas, bar.Detail, (float)worldX, (float)worldY, 11, _categoryLabelPaint, align: SKTextAlign.Center);
        }
    }

    // ── Markers & X-axis groups ─────────────────────────────────────────────

    protected override void DrawMarkers(SKCanvas canvas, Rect worldPlotRect)
    {
        if (_horizontal || _markers.Count == 0)
        {
            return;
        }

        int axisY = worldPlotRect.Bottom;
        foreach (CachedMarker marker in _markers)
        {
            double badgeY = marker.BadgeCenterWorldY + 16d;
            _markerLinePaint.Color = marker.Color;
            SKPoint from = WorldToScreen(new PointD(marker.WorldX, badgeY));
            SKPoint to = WorldToScreen(new PointD(marker.WorldX, axisY));
            canvas.DrawLine(from, to, _markerLinePaint);
        }
    }

    /// <summary>
    /// The badge radius comes from ChartSpacing.ClampedBadgeScreenRadius for the current camera
    /// scale, and the icon's half-size is 0.7 of that radius. An asset image takes precedence over
    /// a glyph; with neither, the badge is a plain circle.
    /// </summary>
    private void DrawMarkerBadges(SKCanvas canvas)
    {
        if (_horizontal || _markers.Count == 0)
        {
            return;
        }

        float radius = (float)ChartSpacing.ClampedBadgeScreenRadius(9d, 4d, 12d, Camera.Scale);
        float iconSize = radius * 0.7f;
        foreach (CachedMarker marker in _markers)
        {
            SKPoint screenCenter = WorldToScreen(new PointD(marker.WorldX, marker.BadgeCenterWorldY));
            _markerBadgePaint.Color = marker.Color;
            canvas.DrawCircle(screenCenter.X, screenCenter.Y, radius, _markerBadgePaint);
            MarkerIcon icon = marker.Icon;
            if (icon.AssetImage is { } assetImage)
            {
                canvas.DrawImage(assetImage, new SKRect(screenCenter.X - iconSize, screenCenter.Y - iconSize,
                    screenCenter.X + iconSize, screenCenter.Y + iconSize), new SKSamplingOptions(SKFilterMode.Linear), null);
                continue;
            }

            if (icon.Glyph is { } glyph)
            {
                DrawGlyphIcon(canvas, glyph, icon.GlyphWeight, ToSkColor(icon.Tint), screenCenter.X,
                    screenCenter.Y, iconSize * 2f, _iconGlyphPaint);
            }
        }
    }

    /// <summary>
    /// Groups are drawn as brackets in rows below the category labels. The first row's base lies 4
    /// + label depth + 38.2 below the frame bottom, and each further rank adds 28. With bottom 300
    /// and depth 13, rank 0 sits at 355.2 and rank 1 at 383.2, whose label sits at 401.4. Spans
    /// narrower than 1 world unit are skipped.
    /// </summary>
    private void DrawXAxisGroups(SKCanvas canvas)
    {
        if (_horizontal || _xAxisGroups.Count == 0 || _categoryCenterWorldXs.Length == 0)
        {
            return;
        }

        _xAxisGroupPaint.Color = AxisColor;
        // The stroke grows with camera zoom but never drops below 1 pixel.
        _xAxisGroupPaint.StrokeWidth = Math.Max(1f, (float)Camera.Scale);
        _categoryLabelPaint.Color = LabelColor;
        double verticalPlotBottom = VerticalAxisFrameRect().Bottom;
        double firstBaseY = verticalPlotBottom + 4d + _verticalCategoryLabelDepth + 38.2d;
        const double labelMarginBelow = 18.2d;
        const int brackerDepth = 4;
        const int rowSpacing = 28;
        const float labelSize = 10.5f;
        for (int i = 0; i < _xAxisGroups.Count; i++)
        {
            CachedXAxisGroup group = _xAxisGroups[i];
            double baseY = firstBaseY + group.RowRank * rowSpacing;
            double left = WorldXForGroupStart(group.StartIndex);
            double right = WorldXForGroupEnd(group.EndIndex);
            if (right - left < 1d)
            {
                continue;
            }

            // Each bracket is a 4-unit tick at each end joined by a horizontal bar, with the label
            // centred 18.2 units below it.
            DrawWorldLine(canvas, left, baseY + brackerDepth, left, baseY, _xAxisGroupPaint);
            DrawWorldLine(canvas, left, baseY, right, baseY, _xAxisGroupPaint);
            DrawWorldLine(canvas, right, baseY, right, baseY + brackerDepth, _xAxisGroupPaint);
            DrawLabel(canvas, group.Label, (float)((left + right) * 0.5), (float)(baseY + labelMarginBelow),
                labelSize, _categoryLabelPaint, align: SKTextAlign.Center);
        }
    }

    /// <summary>
    /// The first category stretches to the frame's left edge and the last to its right edge. Any
    /// other index lands on a category centre.
    /// </summary>
    private double WorldXForGroupStart(double index) =>
        index <= 0d ? VerticalAxisFrameRect().Left : WorldXForIndex(index);

    private double WorldXForGroupEnd(double index) =>
        index >= _categoryCenterWorldXs.Length - 1 ? VerticalAxisFrameRect().Right : WorldXForIndex(index);

    private SKPoint ScreenPoint(double worldX, double worldY) => WorldToScreen(new PointD(worldX, worldY));

    private void DrawWorldLine(SKCanvas canvas, double x0, double y0, double x1, double y1, SKPaint paint) =>
        canvas.DrawLine(ScreenPoint(x0, y0), ScreenPoint(x1, y1), paint);

    /// <summary>
    /// Multiplies the alpha and truncates the result: alpha 200 at opacity 0.5 becomes 100. Any
    /// opacity of 1 or more returns the colour unchanged.
    /// </summary>
    private static SKColor WithOpacity(SKColor color, double opacity)
    {
        if (opacity >= 1d)
        {
            return color;
        }

        return new SKColor(color.Red, color.Green, color.Blue, (byte)(color.Alpha * opacity));
    }

    // ── Cached state ────────────────────────────────────────────────────────

    private static readonly SKPathEffect ReferenceLineDash = SKPathEffect.CreateDash([6f, 5f], 0f);

    /// <summary>
    /// FillShader is set once by CacheBar. It belongs to this entry until DisposeBarShaders
    /// releases it.
    /// </summary>
    private readonly record struct CachedBar(ChartDatumKey Key, Rect WorldRect, SKColor Fill, SKColor? FillTo,
        string? Label, string? Detail, bool NoData = false) { public SKShader? FillShader { get; init; } }

    private readonly record struct CachedReferenceLine(double Value, SKColor Stroke, float StrokeWidth, bool Dashed);

    /// <summary>
    /// Start and end indices may be fractional. RowRank comes from the depth-to-row map built in
    /// CacheXAxisGroups.
    /// </summary>
    private readonly record struct CachedXAxisGroup(string Label, double StartIndex, double EndIndex, int Depth, int RowRank);

    /// <summary>
    /// BadgeCenterWorldY is the same for every marker in a batch. DrawMarkers derives the top of
    /// each line from it.
    /// </summary>
    private readonly record struct CachedMarker(SKColor Color, double WorldX, double BadgeCenterWorldY, MarkerIcon Icon);
}
