/*
 * Turns a line batch message into cached SkiaSharp geometry and redraws that cache every frame as
 * line, area, stacked area or arc series. HandleCore sends a batch to Rebuild, which asks
 * LineAreaChartGeometry for a layout and converts each series into a CachedSeries with prebuilt
 * stroke paths, fill paths and gradient shaders. Rebuild also caches vertical markers, gap band
 * quads, callout chips, point X positions and wrapped axis labels; a reset message clears all of
 * this instead. RenderContent reads only this cached state and draws layers in a fixed order.
 * Series go through a recorded static picture unless per-series opacity effects are active, and
 * the chart owns and disposes its native paths, shaders and paints.
 */
using SkiaSharp;
using Elvoro.AvaloniaUI.Analytics.Canvas.Composition.Messages;
using Elvoro.AvaloniaUI.Analytics.Canvas.Composition.Support;
using Elvoro.Rendering.Canvas.Composition.Messages;
using Elvoro.VisualCore.Charts;
using Elvoro.VisualCore.Color;
using Elvoro.VisualCore.Geometry;
using Geometry = Elvoro.AvaloniaUI.Analytics.Canvas.Composition.Support.LineAreaChartGeometry;
using Layout = Elvoro.AvaloniaUI.Analytics.Canvas.Composition.Support.LineAreaChartGeometry.Layout;
using PointGeometry = Elvoro.AvaloniaUI.Analytics.Canvas.Composition.Support.LineAreaChartGeometry.PointGeometry;
using RenderClock = Elvoro.Rendering.Canvas.Composition.Support.RenderClock;
using static Elvoro.AvaloniaUI.Analytics.Canvas.Composition.Support.ChartFrameModelBase;
using Elvoro.AvaloniaUI.Analytics.Canvas.Rendering.Support;

namespace Elvoro.AvaloniaUI.Analytics.Canvas.Composition.Charts;

/// <summary>
/// Renders a <see cref="LineBatchMsg"/> as line, area, stacked area or arc series with an
/// optional dashed overlay, gap bands, vertical markers, callouts and an optional summary label.
/// </summary>
public sealed class LineAreaChart : CartesianChartBase
{
    /// <summary>
    /// Dash pattern of 4 units drawn and 3 units skipped, shared by every instance of the chart.
    /// </summary>
    private static readonly float[] OverlayDashIntervals = { 4f, 3f };
    /// <summary>
    /// Created once for the type; it is put on the stroke paint only while a dashed series is
    /// drawn, then removed.
    /// </summary>
    private static readonly SKPathEffect OverlayDash = SKPathEffect.CreateDash(OverlayDashIntervals, 0f);
    private readonly SKPaint _chipBgPaint = new() { IsAntialias = true, Style = SKPaintStyle.Fill };
    private readonly SKPaint _chipBorderPaint = new() { IsAntialias = true, Style = SKPaintStyle.Stroke, StrokeWidth = 1f };
    private readonly List<LineCalloutChipSpec> _chips = new();
    /// <summary>
    /// Bound once in the constructor, so every frame hands the same delegate instance to the static
    /// picture cache.
    /// </summary>
    private readonly System.Action<SKCanvas> _recordStaticSeries;
    private readonly SKPaint _crosshairPaint = new() { IsAntialias = false, Style = SKPaintStyle.Stroke, StrokeWidth = 1.5f };
    private readonly SKPaint _crosshairRingPaint = new() { IsAntialias = true, Style = SKPaintStyle.Stroke, StrokeWidth = 2f };
    private readonly SKPaint _dotFillPaint = new() { IsAntialias = true, Style = SKPaintStyle.Fill };
    private readonly SKPaint _dotStrokePaint = new() { IsAntialias = true, Style = SKPaintStyle.Stroke, StrokeWidth = 1.5f };
    private readonly SKPaint _fillPaint = new() { IsAntialias = true, Style = SKPaintStyle.Fill };
    /// <summary>
    /// Reused on every frame as the target list for Effects.IdsOn("hover", …); only its first entry
    /// is read.
    /// </summary>
    private readonly List<ChartDatumKey> _hoverIdsBuffer = new();
    private readonly SKPaint _iconGlyphPaint = new() { IsAntialias = true };
    private readonly SKPaint _labelPaint = new() { IsAntialias = true };
    private readonly SKPaint _leaderPaint = new() { IsAntialias = true, Style = SKPaintStyle.Stroke, StrokeWidth = 1.5f };
    private readonly SKPaint _markerLinePaint = new() { IsAntialias = false, Style = SKPaintStyle.Stroke, StrokeWidth = 2.5f };
    private readonly List<CachedMarker> _markers = new();
    /// <summary>
    /// Reused on every frame as the target list for Effects.IdsOn("pin", …); only its first entry
    /// is read.
    /// </summary>
    private readonly List<ChartDatumKey> _pinIdsBuffer = new();
    private readonly List<CachedSeries> _series = new();
    /// <summary>
    /// Holds a recorded drawing of the static series layer. Every rebuild and reset invalidates it,
    /// so the next frame records it again.
    /// </summary>
    private readonly StaticPictureCache _staticSeries = new();
    private readonly SKPaint _strokePaint = new() { IsAntialias = true, Style = SKPaintStyle.Stroke };
    private readonly SKPaint _xAxisGroupPaint = new() { IsAntialias = true, Style = SKPaintStyle.Stroke };
    private readonly List<CachedXAxisGroup> _xAxisGroups = new();
    private readonly List<CachedXAxisLabel> _xAxisLabels = new();
    /// <summary>
    /// Largest wrapped line count among the cached x-axis labels: 0, 1 or 2. The group rows are
    /// moved up or down from it.
    /// </summary>
    private int _xAxisLabelMaximumLineCount;
    private LineAnnotation _annotationStyle;
    private double _baselineWorldY;
    private bool _hasBatch;
    /// <summary>
    /// Single-entry memo for WrapCalloutLines, keyed by the last detail text and compared by string
    /// equality.
    /// </summary>
    private string _lastWrappedDetailText;
    private IReadOnlyList<string> _lastWrappedLines = System.Array.Empty<string>();
    private double _lineThickness;
    /// <summary>
    /// Separate memo slots for the overlay label and for the axis-attached labels, so drawing both
    /// in one frame does not overwrite a single shared entry.
    /// </summary>
    private (string Text, double FontSize, double Center, double Left, double Right)? _overlayLabelMemoKey;
    private (string, double) _overlayLabelMemoResult;
    /// <summary>
    /// Shared by the hover title and the crosshair label; at most one of these produces a label in
    /// a given frame.
    /// </summary>
    private (string Text, double FontSize, double Center, double Left, double Right)? _axisLabelMemoKey;
    private (string, double) _axisLabelMemoResult;
    /// <summary>
    /// World X of each point of the first series. It maps integer or fractional x indices for
    /// labels and group brackets.
    /// </summary>
    private double[] _pointWorldXs = System.Array.Empty<double>();
    private LineMark _mark;
    private double _markerRadius;
    private bool _markerStroke;
    private double _niceMax;
    private double _niceMin;
    private string _overlayLabel;
    /// <summary>
    /// When true, series 0 is left out of the static pass and drawn after the dots, so it sits
    /// above them.
    /// </summary>
    private bool _primarySeriesAboveMarkers;
    private bool _showGridLines = true;
    private bool _showXAxisLabels = true;
    private bool _showValueAxis = true;
    private string _summaryLabel;
    private Rect _worldPlotRect;
    private LineYDomain _yDomain;
    private string _valueAxisSuffix;
    private readonly List<CachedGapQuad> _gapBand = new();
    private readonly SKPaint _gapBandPaint = new() { IsAntialias = true, Style = SKPaintStyle.Fill };
    public LineAreaChart()
    {
        // Method-group conversion done once here, not in RenderContent.
        _recordStaticSeries = RecordStaticSeries;
    }

    /// <summary>
    /// Counts every point of every series, including points without a value.
    /// </summary>
    public override int ItemCount
    {
        get
        {
            var total = 0;

            foreach (var series in _series)
            {
                total += series.Points.Length;
            }

            return total;
        }
    }

    /// <summary>
    /// A symmetric domain with a zero line uses 10.5 for tick labels; every other domain uses 14.
    /// </summary>
    protected override double AxisTickLabelFontSize =>
        _yDomain == LineYDomain.SymmetricWithZeroLine ? 10.5 : 14;

    /// <summary>
    /// Returns true only for the two message types it consumes and false for any other message.
    /// </summary>
    protected override bool HandleCore(object message)
    {
        if (message is LineBatchMsg batch)
        {
            Rebuild(batch);
            return true;
        }

        if (message is ResetMsg)
        {
            ClearCache();
            return true;
        }

        return false;
    }

    /// <summary>
    /// Returns the chart to its empty state. _hasBatch becomes false, so RenderContent draws
    /// nothing until the next batch. Native series paths are disposed before the list is cleared.
    /// </summary>
    private void ClearCache()
    {
        foreach (var series in _series)
        {
            series.DisposePaths();
        }

        _series.Clear();
        _markers.Clear();
        _chips.Clear();
        _xAxisGroups.Clear();
        _xAxisLabels.Clear();
        _xAxisLabelMaximumLineCount = 0;
        _pointWorldXs = System.Array.Empty<double>();
        _worldPlotRect = default;
        _baselineWorldY = 0;
        _niceMin = 0;
        _niceMax = 0;
        _overlayLabel = null;
        _summaryLabel = null;
        _showXAxisLabels = true;
        _showValueAxis = true;
        _staticSeries.Invalidate();
        _hasBatch = false;
    }

    /// <summary>
    /// Order matters here. Geometry is computed first, the axes are configured from it, and old
    /// series paths are disposed before new ones are built. The scalar fields are copied last, and
    /// then the picture cache is invalidated, so the next frame records from fully updated state.
    /// </summary>
    private void Rebuild(LineBatchMsg batch)
    {
        Layout geometry = LineAreaChartGeometry.Compute(
            batch.Series, batch.YDomain, batch.MarkerRadius, batch.VerticalMarkers, batch.ExtraYRangeValues,
            batch.XStretch, batch.PeakToTop, batch.IntegerValueUnits);
        ConfigureContinuousXAxis(geometry.PointCount);
        // Set before the y axis is configured, because FormatTick is passed in there and reads
        // this suffix.
        _valueAxisSuffix = batch.ValueAxisSuffix;
        ConfigureContinuousYAxis(geometry.Domain, FormatTick, batch.IntegerValueUnits);

        // The old paths and shaders are native objects, so they are released before the list drops
        // its references to them.
        foreach (CachedSeries stale in _series)
        {
            stale.DisposePaths();
        }

        _series.Clear();
        var baselineWorldY = geometry.BaselineWorldY;

        for (var seriesIndex = 0; seriesIndex < geometry.Series.Count; seriesIndex++)
        {
            LineAreaChartGeometry.SeriesGeometry source = geometry.Series[seriesIndex];
            var cached = new CachedSeries
            {
                Points = ToArray(source.Points),
                StrokeColor = ToSkColor(source.StrokeColor),
                FillColor = source.FillColor == null ? null : ToSkColor(source.FillColor.Value),
                FillToColor = source.FillToColor == null ? null : ToSkColor(source.FillToColor.Value),
                Dashed = source.Dashed,
                ShowLine = source.ShowLine,
                ShowMarkers = source.ShowMarkers,
                ShowGapMarkers = source.ShowGapMarkers
            };
            // Null when the line is hidden. BuildStrokePath also returns null when the series has
            // no valued point.
            cached.StrokePath = cached.ShowLine ? BuildStrokePath(cached.Points) : null;

            // A sole valued point has no visible width, so it is drawn as a fixed-width
            // span from the baseline to its value.
            if (cached.ShowLine && !cached.Dashed && batch.Mark != LineMark.Arc)
            {
                // Counts the valued points and keeps the last one seen. Only an exact count of one
                // sets SingleValuedPoint.
                var valuedCount = 0;
                var singleValue = default(PointGeometry);

                for (var pointIndex = 0; pointIndex < cached.Points.Length; pointIndex++)
                {
                    if (cached.Points[pointIndex].HasValue)
                    {
                        valuedCount++;
                        singleValue = cached.Points[pointIndex];
                    }
                }

                if (valuedCount == 1)
                {
                    cached.SingleValuedPoint = singleValue;
                    // In a stacked area, every series after the first starts its span at the
                    // previous series' world Y for the same index. Example: a sole value at index
                    // 3 in series 1 spans from series0.Points[3].WorldY. Otherwise the span starts
                    // at the shared baseline.
                    cached.SingleValuedBaselineWorldY = batch.Mark == LineMark.StackedArea && seriesIndex > 0
                        ? LowerEdge(geometry.Series[seriesIndex - 1].Points)[singleValue.Key.Index]
                        : baselineWorldY;
                }
            }

            // Only Area and StackedArea marks get a fill, and only when the series has a fill
            // color. Line and Arc series keep FillPath null.
            if (source.FillColor != null && (batch.Mark == LineMark.Area || batch.Mark == LineMark.StackedArea))
            {
                // The first stacked series and every plain area fill down to the baseline. Each
                // later stacked series fills only the band above the series before it.
                double[] lower = batch.Mark == LineMark.StackedArea && seriesIndex > 0
                    ? LowerEdge(geometry.Series[seriesIndex - 1].Points) : null;
                cached.FillPath = lower == null ? BuildFillPathToBaseline(cached.Points, baselineWorldY)
                    : BuildBandPath(cached.Points, lower);
                // The gradient is built only when both colors are set. It runs from the plot top
                // to the plot bottom and clamps, so its colors follow the plot rectangle, not the
                // extent of the path.
                if (cached.FillColor is { } top && cached.FillToColor is { } bottom)
                {
                    cached.FillShader = SKShader.CreateLinearGradient(
                        new SKPoint(0, (float)geometry.WorldPlotRect.Top),
                        new SKPoint(0, (float)geometry.WorldPlotRect.Bottom), new[] { top, bottom }, null,
                        SKShaderTileMode.Clamp);
                }
            }

            _series.Add(cached);
        }

        _markers.Clear();
        // Every marker badge is centered 16 world units below the plot top.
        double badgeCenterWorldY = geometry.WorldPlotRect.Top + 16;
        if (batch.VerticalMarkers != null)
        {
            // This counter advances only for markers whose Index is in range. The n-th in-range
            // marker is therefore paired with geometry.Markers[n], and out-of-range markers are
            // dropped.
            var markerSourceIndex = 0;

            foreach (LineVerticalMarker m in batch.VerticalMarkers)
            {
                if (m.Index >= 0 && m.Index < geometry.PointCount)
                {
                    var worldX = geometry.Markers[markerSourceIndex].WorldX;
                    markerSourceIndex++;
                    _markers.Add(new(ToSkColor(m.Color), worldX, badgeCenterWorldY, MarkerIconResolver.Resolve(m)));
                }
            }
        }

        // Quad band between the upper and lower series for each adjacent valued point pair.
        CacheSeriesGapBand(batch, geometry);

        // Chips are stored exactly as sent; their rectangles and leader ends are already in world
        // coordinates.
        _chips.Clear();
        if (batch.CalloutChips != null)
        {
            foreach (LineCalloutChipSpec c in batch.CalloutChips)
            {
                _chips.Add(c);
            }
        }

        // Has to come after the series loop, because it reads _series[0].
        CachePointWorldXs();
        CacheXAxisGroups(batch.XAxisGroups);
        CacheXAxisLabels(batch.XAxisLabels, batch.ShowXAxisLabels);
        _worldPlotRect = geometry.WorldPlotRect;
        _baselineWorldY = baselineWorldY;
        _mark = batch.Mark;
        _yDomain = batch.YDomain;
        _niceMin = geometry.NiceMin;
        _niceMax = geometry.NiceMax;
        _annotationStyle = batch.AnnotationStyle;
        _lineThickness = batch.LineThickness;
        _markerRadius = batch.MarkerRadius;
        _markerStroke = batch.MarkerStroke;
        _showGridLines = batch.ShowGridLines;
        _showValueAxis = batch.ShowValueAxis;
        _primarySeriesAboveMarkers = batch.PrimarySeriesAboveMarkers;
        _overlayLabel = batch.OverlayLabel;
        _summaryLabel = batch.SummaryLabel;
        // Invalidation and the _hasBatch flag come last, after every field the recorder and
        // RenderContent read has been assigned.
        _staticSeries.Invalidate();
        _hasBatch = true;
    }

    /// <summary>
    /// Whole values print as integers and others with at most one decimal, with the suffix appended
    /// if one is set. Example: 3.0 gives "3", 2.46 gives "2.5", and with suffix "%" gives "2.5%".
    /// </summary>
    private string FormatTick(double value)
    {
        var text = value == System.Math.Floor(value) ? ((int)value).ToString() : value.ToString("0.#");
        return _valueAxisSuffix == null ? text : text + _valueAxisSuffix;
    }

    /// <summary>
    /// Rebuilds the gap band quads from scratch and disposes the old ones first. The band stays
    /// empty when there is no spec or when either series index is outside the layout.
    /// </summary>
    private void CacheSeriesGapBand(LineBatchMsg batch, Layout layout)
    {
        foreach (CachedGapQuad quad in _gapBand)
        {
            quad.Path.Dispose();
        }
        _gapBand.Clear();

        LineSeriesGapBandSpec spec = batch.SeriesGapBand;
        if (spec == null)
        {
            return;
        }
        // The unsigned cast turns a negative index into a very large number, so one comparison
        // rejects both negative and too-large indices.
        if ((uint)spec.UpperSeriesIndex >= (uint)layout.Series.Count)
        {
            return;
        }
        if ((uint)spec.LowerSeriesIndex >= (uint)layout.Series.Count)
        {
            return;
        }

        IReadOnlyList<PointGeometry> upper = layout.Series[spec.UpperSeriesIndex].Points;
        IReadOnlyList<PointGeometry> lower = layout.Series[spec.LowerSeriesIndex].Points;
        // Each segment joins points StartIndex and StartIndex+1. It is skipped if either index is
        // outside either series or if any of the four corner points has no value. The quad runs
        // along the upper series from a to b, then back along the lower series from b to a.
        foreach (LineSeriesGapSegmentSpec seg in spec.Segments)
        {
            var a = seg.StartIndex;
            var b = a + 1;
            if (a < 0 || b >= upper.Count || b >= lower.Count)
            {
                continue;
            }
            if (!upper[a].HasValue || !upper[b].HasValue || !lower[a].HasValue || !lower[b].HasValue)
            {
                continue;
            }
            var path = new SKPath();
            path.MoveTo((float)upper[a].WorldX, (float)upper[a].WorldY);
            path.LineTo((float)upper[b].WorldX, (float)upper[b].WorldY);
            path.LineTo((float)lower[b].WorldX, (float)lower[b].WorldY);
            path.LineTo((float)lower[a].WorldX, (float)lower[a].WorldY);
            path.Close();
            _gapBand.Add(new CachedGapQuad(path, ToSkColor(seg.Fill)));
        }
    }

    /// <summary>
    /// The quad paths are in world coordinates; the canvas must already carry the camera transform.
    /// </summary>
    private void DrawSeriesGapBand(SKCanvas canvas)
    {
        foreach (CachedGapQuad q in _gapBand)
        {
            _gapBandPaint.Color = q.Fill;
            canvas.DrawPath(q.Path, _gapBandPaint);
        }
    }

    /// <summary>
    /// Copies the points into an array so CachedSeries can index them directly and read their
    /// length.
    /// </summary>
    private static PointGeometry[] ToArray(IReadOnlyList<PointGeometry> points)
    {
        var array = new PointGeometry[points.Count];

        for (var i = 0; i < points.Count; i++)
        {
            array[i] = points[i];
        }

        return array;
    }

    /// <summary>
    /// X positions come from the first series only and are used for every label and group. With no
    /// series, the array is empty and WorldXForIndex falls back to the plot's left edge.
    /// </summary>
    private void CachePointWorldXs()
    {
        if (_series.Count == 0)
        {
            _pointWorldXs = System.Array.Empty<double>();
            return;
        }

        PointGeometry[] points = _series[0].Points;
        _pointWorldXs = new double[points.Length];
        for (var i = 0; i < points.Length; i++)
        {
            _pointWorldXs[i] = points[i].WorldX;
        }
    }

    /// <summary>
    /// Groups with a blank label are dropped, as are groups whose depth has no entry in the rank
    /// map from XAxisDepthRowRanks. The rank becomes the group's row number below the axis.
    /// </summary>
    private void CacheXAxisGroups(IReadOnlyList<LineXAxisSpanSpec> groups)
    {
        _xAxisGroups.Clear();
        if (groups == null || groups.Count == 0)
        {
            return;
        }

        var rows = XAxisDepthRowRanks(groups);
        for (var i = 0; i < groups.Count; i++)
        {
            LineXAxisSpanSpec group = groups[i];
            if (!string.IsNullOrWhiteSpace(group.Label) && rows.TryGetValue(group.Depth, out var rank))
            {
                _xAxisGroups.Add(new(group.Label, group.StartIndex, group.EndIndex, group.Depth, rank));
            }
        }
    }

    private void CacheXAxisLabels(IReadOnlyList<LineXAxisLabelSpec> labels, bool showLabels)
    {
        _showXAxisLabels = showLabels;
        _xAxisLabels.Clear();
        _xAxisLabelMaximumLineCount = 0;
        if (!showLabels || labels == null || labels.Count == 0)
        {
            return;
        }

        SKFont font = GetFont(11f);
        for (var i = 0; i < labels.Count; i++)
        {
            LineXAxisLabelSpec label = labels[i];
            if (string.IsNullOrWhiteSpace(label.Label))
            {
                continue;
            }

            List<string> lines = WrapLines(font, label.Label, 100f, 2);
            if (lines.Count == 0)
            {
                continue;
            }

            _xAxisLabels.Add(new(label.Index, lines.ToArray()));
            _xAxisLabelMaximumLineCount = System.Math.Max(_xAxisLabelMaximumLineCount, lines.Count);
        }
    }

    /// <summary>
    /// Points without a value are skipped without lifting the pen, so the line bridges gaps.
    /// Example: values at indices 0, 1 and 3 give MoveTo(0), LineTo(1), LineTo(3). Returns null
    /// when no point has a value.
    /// </summary>
    private static SKPath BuildStrokePath(IReadOnlyList<PointGeometry> points)
    {
        SKPath path = null;
        var drawing = false;

        for (var i = 0; i < points.Count; i++)
        {
            PointGeometry point = points[i];
            if (!point.HasValue)
            {
                continue;
            }

            path ??= new SKPath();

            if (!drawing)
            {
                path.MoveTo((float)point.WorldX, (float)point.WorldY);
                drawing = true;
            }
            else
            {
                path.LineTo((float)point.WorldX, (float)point.WorldY);
            }
        }

        return path;
    }

    /// <summary>
    /// Builds a closed polygon. It starts on the baseline under the first valued point, follows the
    /// valued points, drops to the baseline under the last one and closes. Gaps are bridged the
    /// same way as in the stroke, and fewer than two valued points give null.
    /// </summary>
    private static SKPath BuildFillPathToBaseline(IReadOnlyList<PointGeometry> points, double baselineWorldY)
    {
        var valued = new List<PointGeometry>(points.Count);

        for (var i = 0; i < points.Count; i++)
        {
            if (points[i].HasValue)
            {
                valued.Add(points[i]);
            }
        }

        if (valued.Count < 2)
        {
            return null;
        }

        var path = new SKPath();
        path.MoveTo((float)valued[0].WorldX, (float)baselineWorldY);

        foreach (PointGeometry point in valued)
        {
            path.LineTo((float)point.WorldX, (float)point.WorldY);
        }

        path.LineTo((float)valued[valued.Count - 1].WorldX, (float)baselineWorldY);
        path.Close();
        return path;
    }

    /// <summary>
    /// Copies WorldY for every index of the previous series, including points without a value. The
    /// array lines up index for index with the next series.
    /// </summary>
    private static double[] LowerEdge(IReadOnlyList<PointGeometry> previousSeries)
    {
        var lowerEdge = new double[previousSeries.Count];

        for (var i = 0; i < previousSeries.Count; i++)
        {
            lowerEdge[i] = previousSeries[i].WorldY;
        }

        return lowerEdge;
    }

    // Band between two series: follow upper left→right, then lower right→left, close.
    private static SKPath BuildBandPath(IReadOnlyList<PointGeometry> upper, IReadOnlyList<double> lowerWorldY)
    {
        // An empty series gives no band.
        if (upper.Count == 0)
        {
            return null;
        }

        var path = new SKPath();
        // The lower edge is indexed in step with the upper points.
        path.MoveTo((float)upper[0].WorldX, (float)lowerWorldY[0]);

        // Unlike the baseline fill, this loop does not skip points without a value.
        foreach (PointGeometry u in upper)
        {
            path.LineTo((float)u.WorldX, (float)u.WorldY);
        }

        // Reads lowerWorldY at every upper index, so the lower edge needs at least as many entries
        // as the upper series has points.
        for (var i = upper.Count - 1; i >= 0; i--)
        {
            path.LineTo((float)upper[i].WorldX, (float)lowerWorldY[i]);
        }

        path.Close();
        return path;
    }

    /// <summary>
    /// Draws nothing before the first batch or when the plot is outside the view. The call order
    /// sets the stacking: axes and labels, series, marker lines, summary, callouts, overlay label
    /// and crosshair, and finally the badges on top.
    /// </summary>
    protected override void RenderContent(SKCanvas canvas)
    {
        if (!_hasBatch)
        {
            return;
        }

        if (!IsVisible(_worldPlotRect))
        {
            return;
        }

        Rect axisFrameRect = AxisFrameRect();
        if (_showValueAxis)
        {
            // Arc marks never draw grid lines, whatever the batch's ShowGridLines says.
            DrawAxes(canvas, axisFrameRect, _showGridLines && _mark != LineMark.Arc);
        }
        if (_showValueAxis)
        {
            DrawXAxisLabels(canvas, axisFrameRect);
            DrawXAxisGroups(canvas);
        }

        DrawSeriesCurves(canvas);
        DrawMarkers(canvas, axisFrameRect);
        // With the value axis hidden, a plain baseline replaces the axes, and the x labels are
        // drawn after the series, not before.
        if (!_showValueAxis)
        {
            DrawCompactXAxis(canvas, axisFrameRect);
            DrawXAxisLabels(canvas, axisFrameRect);
            DrawSummaryLabel(canvas);
        }
        else
        {
            DrawSummaryLabel(canvas);
        }
        if (_annotationStyle == LineAnnotation.HoverTitle)
        {
            DrawHoverTitle(canvas);
        }
        else
        {
            DrawBeatCallouts(canvas);
        }

        DrawOverlayLabel(canvas);
        DrawCrosshair(canvas, axisFrameRect);

        DrawMarkerBadges(canvas);
    }

    /// <summary>
    /// The frame ends 78.2 world units above the plot bottom, rounded to an integer. Example: a
    /// plot bottom of 500 gives 421.8, which rounds to 422.
    /// </summary>
    private Rect AxisFrameRect() =>
        new(_worldPlotRect.Left, _worldPlotRect.Top, _worldPlotRect.Right, (int)System.Math.Round(_worldPlotRect.Bottom - 78.2));

    /// <summary>
    /// The symmetric domain maps values with the signed mapping between the cached nice min and
    /// nice max. Every other domain uses the base linear mapping.
    /// </summary>
    protected override double ValueToWorldY(double value, double plotTop, double plotBottom)
    {
        return _yDomain == LineYDomain.SymmetricWithZeroLine
            ? Geometry.SignedValueToWorldY(value, plotTop, plotBottom, _niceMin, _niceMax)
            : base.ValueToWorldY(value, plotTop, plotBottom);
    }
    /// <summary>
    /// Uses one of two paths. If any series opacity is below 0.999, the series are drawn directly
    /// under the camera transform with their own opacities. Otherwise the cached picture recorded
    /// at full opacity is replayed. Single-point spans, dots and the raised primary series are then
    /// drawn outside the picture on every frame.
    /// </summary>
    private void DrawSeriesCurves(SKCanvas canvas)
    {
        long now = RenderClock.NowTicks;
        if (Effects.HasTargets && HasSeriesOpacityEffects())
        {
            var save = canvas.Save();
            // Translate then scale maps a world point p to offset + p × scale. Example: offset 10,
            // scale 2 and world x 5 give screen x 20.
            canvas.Translate((float)Camera.OffsetX, (float)Camera.OffsetY);
            canvas.Scale((float)Camera.Scale);
            DrawSeriesGapBand(canvas);
            var firstSeries = _primarySeriesAboveMarkers ? 1 : 0;
            if (_mark == LineMark.StackedArea)
            {
                // All fills first, then all strokes, so a later band does not cover
                // the lines of the bands below it.
                for (var i = firstSeries; i < _series.Count; i++)
                {
                    // Series opacity is looked up with point index 0, so one key stands for the
                    // whole series.
                    DrawStaticSeriesFill(canvas, _series[i], Effects.OpacityOf(new ChartDatumKey(i, 0)));
                }
                for (var i = firstSeries; i < _series.Count; i++)
                {
                    DrawStaticSeriesStroke(canvas, _series[i], Effects.OpacityOf(new ChartDatumKey(i, 0)));
                }
            }
            else
            {
                for (var i = firstSeries; i < _series.Count; i++)
                {
                    DrawStaticSeriesPath(canvas, _series[i], Effects.OpacityOf(new ChartDatumKey(i, 0)));
                }
            }
            canvas.RestoreToCount(save);
        }
        else
        {
            _staticSeries.Draw(
                canvas,
                _worldPlotRect,
                Camera.OffsetX,
                Camera.OffsetY,
                Camera.Scale,
                _recordStaticSeries);
        }

        // Spans are drawn outside the cached picture because their width depends on the current
        // zoom.
        for (var seriesIndex = 0; seriesIndex < _series.Count; seriesIndex++)
        {
            DrawSinglePointFallback(canvas, seriesIndex, _series[seriesIndex]);
        }

        // Dots are drawn for solid series that show markers, except in stacked areas.
        for (var seriesIndex = 0; seriesIndex < _series.Count; seriesIndex++)
        {
            CachedSeries series = _series[seriesIndex];
            if (!series.Dashed && series.ShowMarkers && _mark != LineMark.StackedArea)
            {
                DrawDots(canvas, seriesIndex, series, now);
            }
        }

        // Opacity for the raised primary series is still read from key (0, 0), so it fades like
        // the others.
        if (_primarySeriesAboveMarkers && _series.Count > 0)
        {
            // The primary series is drawn last, above the dots.
            var save = canvas.Save();
            canvas.Translate((float)Camera.OffsetX, (float)Camera.OffsetY);
            canvas.Scale((float)Camera.Scale);
            DrawStaticSeriesPath(canvas, _series[0], Effects.OpacityOf(new ChartDatumKey(0, 0)));
            canvas.RestoreToCount(save);
        }
    }

    /// <summary>
    /// Draws a filled bar 12 screen pixels wide at any zoom. The half width is 6 divided by the
    /// scale: at scale 2 that is 3 world units. The scale is floored at 0.0001 so the division
    /// never uses zero. The fill color is used when set, otherwise the stroke color.
    /// </summary>
    private void DrawSinglePointFallback(SKCanvas canvas, int seriesIndex, CachedSeries series)
    {
        if (series.SingleValuedPoint is not { } point)
        {
            return;
        }
        double scale = System.Math.Max(0.0001, Camera.Scale);
        double halfWidth = 6 / scale;
        // Taking the min and max keeps the rectangle ordered whether the value lies above or below
        // its baseline.
        var y1 = System.Math.Min(point.WorldY, series.SingleValuedBaselineWorldY);
        var y2 = System.Math.Max(point.WorldY, series.SingleValuedBaselineWorldY);
        var bounds = new Rect((int)System.Math.Round(point.WorldX - halfWidth), (int)System.Math.Round(y1), (int)System.Math.Round(point.WorldX + halfWidth), (int)System.Math.Round(y2));
        if (!IsVisible(bounds))
        {
            return;
        }
        var rect = new SKRect((float)(point.WorldX - halfWidth), (float)y1, (float)(point.WorldX + halfWidth), (float)y2);
        SKColor color = series.FillColor ?? series.StrokeColor;
        var opacity = Effects.OpacityOf(new ChartDatumKey(seriesIndex, 0));
        var save = canvas.Save();
        canvas.Translate((float)Camera.OffsetX, (float)Camera.OffsetY);
        canvas.Scale((float)Camera.Scale);
        // The shared fill paint may still carry a series gradient, so its shader is cleared before
        // drawing a solid bar.
        _fillPaint.Shader = null;
        _fillPaint.Color = WithOpacity(color, opacity);
        canvas.DrawRect(rect, _fillPaint);
        canvas.RestoreToCount(save);
    }

    /// <summary>
    /// An opacity of 0.999 or more counts as fully opaque, so a tiny shortfall does not turn off
    /// the cached picture.
    /// </summary>
    private bool HasSeriesOpacityEffects()
    {
        for (var i = 0; i < _series.Count; i++)
        {
            if (Effects.OpacityOf(new ChartDatumKey(i, 0)) < 0.999)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Same layering as the effect path in DrawSeriesCurves, but at opacity 1. The two must stay in
    /// step, or the chart would change look when effects start or stop.
    /// </summary>
    private void RecordStaticSeries(SKCanvas canvas)
    {
        DrawSeriesGapBand(canvas);
        var firstSeries = _primarySeriesAboveMarkers ? 1 : 0;
        if (_mark == LineMark.StackedArea)
        {
            for (var i = firstSeries; i < _series.Count; i++)
            {
                DrawStaticSeriesFill(canvas, _series[i], 1);
            }
            for (var i = firstSeries; i < _series.Count; i++)
            {
                DrawStaticSeriesStroke(canvas, _series[i], 1);
            }
        }
        else
        {
            for (var i = firstSeries; i < _series.Count; i++)
            {
                DrawStaticSeriesPath(canvas, _series[i], 1);
            }
        }
    }

    private void DrawStaticSeriesPath(SKCanvas canvas, CachedSeries series, double opacity)
    {
        DrawStaticSeriesFill(canvas, series, opacity);
        DrawStaticSeriesStroke(canvas, series, opacity);
    }

    /// <summary>
    /// A fill needs both a path and a fill color, even when a gradient shader is present.
    /// </summary>
    private void DrawStaticSeriesFill(SKCanvas canvas, CachedSeries series, double opacity)
    {
        if (series.FillPath == null || series.FillColor is not { } color)
        {
            return;
        }
        if (series.FillShader != null)
        {
            _fillPaint.Shader = series.FillShader;
            // With a shader, the white paint color only adds its alpha, which scales the gradient
            // by the series opacity.
            _fillPaint.Color = WithOpacity(SKColors.White, opacity);
            canvas.DrawPath(series.FillPath, _fillPaint);
            // The fill paint is shared with solid fills and single-point bars, so the shader is
            // removed right away.
            _fillPaint.Shader = null;
        }
        else
        {
            _fillPaint.Color = WithOpacity(color, opacity);
            canvas.DrawPath(series.FillPath, _fillPaint);
        }
    }

    private void DrawStaticSeriesStroke(SKCanvas canvas, CachedSeries series, double opacity)
    {
        if (series.StrokePath == null)
        {
            return;
        }
        _strokePaint.Color = WithOpacity(series.StrokeColor, opacity);
        // The stroke is drawn under the camera transform, so the batch's line thickness is in
        // world units and grows with zoom.
        _strokePaint.StrokeWidth = (float)_lineThickness;
        _strokePaint.PathEffect = series.Dashed ? OverlayDash : null;
        canvas.DrawPath(series.StrokePath, _strokePaint);
        // Removed so the next series, and other users of this paint, start without the dash.
        _strokePaint.PathEffect = null;
    }

    /// <summary>
    /// Dots are drawn in screen space, so their radius is the marker radius times the scale. Valued
    /// points with ShowMarker get a filled dot. Points without a value get an outline ring only
    /// when the series shows gap markers. Each dot is wrapped in the effect hooks for its key.
    /// </summary>
    private void DrawDots(SKCanvas canvas, int seriesIndex, CachedSeries series, long nowTicks)
    {
        var scale = (float)Camera.Scale;
        var radius = (float)_markerRadius * scale;
        var hasEffects = Effects.HasTargets;

        for (var pointIndex = 0; pointIndex < series.Points.Length; pointIndex++)
        {
            PointGeometry p = series.Points[pointIndex];
            if (!p.HasValue && !series.ShowGapMarkers)
            {
                continue;
            }
            if (p.HasValue && !p.ShowMarker)
            {
                continue;
            }

            // Culling margin in world units. Example: a marker radius of 4 gives a 24-unit-wide
            // box around the point.
            double marginWorld = _markerRadius + 8;
            var bounds = new Rect(
                (int)System.Math.Round(p.WorldX - marginWorld),
                (int)System.Math.Round(p.WorldY - marginWorld),
                (int)System.Math.Round(p.WorldX + marginWorld),
                (int)System.Math.Round(p.WorldY + marginWorld));
            if (!IsVisible(bounds))
            {
                continue;
            }

            SKPoint screen = WorldToScreen(new PointD(p.WorldX, p.WorldY));
            var dotRect = SKRect.Empty;

            // Effects are drawn in screen space around the dot, slightly enlarged.
            if (hasEffects)
            {
                // Example: a 4-pixel dot gives an inset of 6.5, so the effects get a 13-pixel
                // square centered on the dot.
                var highlightInset = radius + 2.5f;
                dotRect = new SKRect(
                    screen.X - highlightInset,
                    screen.Y - highlightInset,
                    screen.X + highlightInset,
                    screen.Y + highlightInset);
                Effects.DrawBelow(canvas, p.Key, dotRect, nowTicks);
            }

            var opacity = hasEffects ? Effects.OpacityOf(p.Key) : 1;
            if (p.HasValue)
            {
                // A per-point marker color overrides the series stroke color.
                SKColor fill = p.MarkerColor is { } pointColor ? ToSkColor(pointColor) : series.StrokeColor;
                _dotFillPaint.Color = WithOpacity(fill, opacity);
                canvas.DrawCircle(screen.X, screen.Y, radius, _dotFillPaint);
                if (_markerStroke)
                {
                    // The optional outline uses the label color at alpha 220 and is not scaled by
                    // the effect opacity.
                    _dotStrokePaint.Color = WithAlpha(LabelColor, 220);
                    canvas.DrawCircle(screen.X, screen.Y, radius, _dotStrokePaint);
                }
            }
            else
            {
                // A ring marking a point without a value. Its own marker color is used if set,
                // otherwise the label color at alpha 220.
                SKColor stroke = p.MarkerColor is { } outlineColor ? ToSkColor(outlineColor) : WithAlpha(LabelColor, 220);
                _dotStrokePaint.Color = WithOpacity(stroke, opacity);
                canvas.DrawCircle(screen.X, screen.Y, radius, _dotStrokePaint);
            }

            if (hasEffects)
            {
                Effects.DrawAbove(canvas, p.Key, dotRect, nowTicks);
            }
        }
    }

    /// <summary>
    /// Draws each vertical marker as a line from 16 units below its badge center down to the bottom
    /// of the given rectangle. RenderContent passes the axis frame, so the lines stop at the frame.
    /// Example: plot top 0 gives a badge at 16 and a line from 32.
    /// </summary>
    protected override void DrawMarkers(SKCanvas canvas, Rect worldPlotRect)
    {
        if (_markers.Count == 0)
        {
            return;
        }

        var bottomWorldY = worldPlotRect.Bottom;

        foreach (CachedMarker marker in _markers)
        {
            double leaderStartWorldY = marker.BadgeCenterWorldY + 16;
            _markerLinePaint.Color = marker.Color;
            SKPoint start = WorldToScreen(new PointD(marker.WorldX, leaderStartWorldY));
            SKPoint end = WorldToScreen(new PointD(marker.WorldX, bottomWorldY));
            canvas.DrawLine(start, end, _markerLinePaint);
        }
    }

    /// <summary>
    /// Draws each group as a bracket: a horizontal line between its start and end X, with 4-unit
    /// ticks pointing down at both ends and its label centered below. Line width follows zoom but
    /// never drops below 1 pixel.
    /// </summary>
    private void DrawXAxisGroups(SKCanvas canvas)
    {
        if (_xAxisGroups.Count == 0 || _pointWorldXs.Length == 0)
        {
            return;
        }

        _xAxisGroupPaint.Color = ThemedAxisColor;
        _xAxisGroupPaint.StrokeWidth = System.Math.Max(1f, (float)Camera.Scale);
        _labelPaint.Color = ThemedLabelColor;

        // Group rows sit below the x-axis labels, or close to the axis when labels are hidden.
        double axisRowBelow = _showXAxisLabels ? 38.2 - (2 - _xAxisLabelMaximumLineCount) * 13.2 : 12;
        var baseRowWorldY = AxisFrameRect().Bottom + axisRowBelow;
        for (var i = 0; i < _xAxisGroups.Count; i++)
        {
            CachedXAxisGroup group = _xAxisGroups[i];
            // Each deeper rank moves the row down another 28 world units.
            double y = baseRowWorldY + group.RowRank * 28;
            // Fractional indices are mapped with the same interpolation as the points.
            double xStart = WorldXForIndex(group.StartIndex);
            double xEnd = WorldXForIndex(group.EndIndex);
            // Brackets less than one world unit wide are skipped.
            if (xEnd - xStart < 1)
            {
                continue;
            }

            DrawWorldLine(canvas, xStart, y + 4, xStart, y, _xAxisGroupPaint);
            DrawWorldLine(canvas, xStart, y, xEnd, y, _xAxisGroupPaint);
            DrawWorldLine(canvas, xEnd, y, xEnd, y + 4, _xAxisGroupPaint);
            DrawLabel(canvas, group.Label, (float)((xStart + xEnd) * 0.5), (float)(y + 18.2), 10.5f, _labelPaint, SKTextAlign.Center, false);
        }
    }

    private void DrawXAxisLabels(SKCanvas canvas, Rect axisFrameRect)
    {
        if (_xAxisLabels.Count == 0 || _pointWorldXs.Length == 0)
        {
            return;
        }

        _labelPaint.Color = ThemedLabelColor;

        // The first label line sits 17 world units below the frame bottom; each further line is
        // 13.2 lower.
        var firstLineWorldY = axisFrameRect.Bottom + 4d + 11d + 2d;

        for (var i = 0; i < _xAxisLabels.Count; i++)
        {
            CachedXAxisLabel label = _xAxisLabels[i];
            // A label's integer index goes through the same mapping as the groups, so indices
            // beyond the ends clamp to the first or last point.
            double x = WorldXForIndex(label.Index);
            for (var line = 0; line < label.Lines.Count; line++)
            {
                DrawLabel(canvas, label.Lines[line], (float)x, (float)(firstLineWorldY + line * 13.2), 11f, _labelPaint, SKTextAlign.Center, false);
            }
        }
    }

    /// <summary>
    /// Draws only the frame's bottom edge, in the unthemed axis color.
    /// </summary>
    private void DrawCompactXAxis(SKCanvas canvas, Rect axisFrameRect)
    {
        _xAxisGroupPaint.Color = AxisColor;
        _xAxisGroupPaint.StrokeWidth = System.Math.Max(1f, (float)Camera.Scale);
        DrawWorldLine(canvas, axisFrameRect.Left, axisFrameRect.Bottom, axisFrameRect.Right, axisFrameRect.Bottom, _xAxisGroupPaint);
    }

    private void DrawSummaryLabel(SKCanvas canvas)
    {
        if (string.IsNullOrWhiteSpace(_summaryLabel))
        {
            return;
        }

        _labelPaint.Color = LabelColor;
        // Drawn at a fixed world position of (4, 13), left-aligned.
        DrawLabel(canvas, _summaryLabel, 4, 13, 11, _labelPaint, SKTextAlign.Left, true);
    }

    /// <summary>
    /// Linearly interpolates between neighbouring point X values after clamping the index to the
    /// valid range. Example: X values [10, 30, 70] give 50 for index 1.5, 10 for -2 and 70 for 5. A
    /// single point always returns its X.
    /// </summary>
    private double WorldXForIndex(double index)
    {
        if (_pointWorldXs.Length == 0)
        {
            return _worldPlotRect.Left;
        }

        if (_pointWorldXs.Length == 1)
        {
            return _pointWorldXs[0];
        }

        double position = System.Math.Clamp(index, 0, _pointWorldXs.Length - 1);
        var lower = (int)System.Math.Floor(position);
        var upper = System.Math.Min(_pointWorldXs.Length - 1, lower + 1);
        double fraction = position - lower;
        return _pointWorldXs[lower] + (_pointWorldXs[upper] - _pointWorldXs[lower]) * fraction;
    }

    /// <summary>
    /// Converts both ends to screen space and draws on the untransformed canvas, so the paint's
    /// stroke width counts in screen pixels.
    /// </summary>
    private void DrawWorldLine(SKCanvas canvas, double x0, double y0, double x1, double y1, SKPaint paint)
    {
        SKPoint p0 = WorldToScreen(new PointD(x0, y0));
        SKPoint p1 = WorldToScreen(new PointD(x1, y1));
        canvas.DrawLine(p0, p1, paint);
    }

    /// <summary>
    /// Releases the native series paths, gap quads and every paint the chart created, and
    /// invalidates the picture cache. The static dash effect belongs to the type and is not
    /// disposed here.
    /// </summary>
    protected override void DisposeCartesianResources()
    {
        foreach (CachedSeries series in _series)
        {
            series.DisposePaths();
        }

        foreach (CachedGapQuad q in _gapBand)
        {
            q.Path.Dispose();
        }

        _gapBand.Clear();

        _staticSeries.Invalidate();
        _chipBgPaint.Dispose();
        _gapBandPaint.Dispose();
        _chipBorderPaint.Dispose();
        _crosshairPaint.Dispose();
        _crosshairRingPaint.Dispose();
        _dotFillPaint.Dispose();
        _dotStrokePaint.Dispose();
        _fillPaint.Dispose();
        _iconGlyphPaint.Dispose();
        _labelPaint.Dispose();
        _leaderPaint.Dispose();
        _markerLinePaint.Dispose();
        _strokePaint.Dispose();
        _xAxisGroupPaint.Dispose();
    }

    private void DrawMarkerBadges(SKCanvas canvas)
    {
        if (_markers.Count == 0)
        {
            return;
        }

        // The badge radius in screen pixels comes from ChartSpacing from the current scale; the
        // icon takes 70% of that radius.
        var badgeRadius = (float)ChartSpacing.ClampedBadgeScreenRadius(
            9,
            4,
            12,
            Camera.Scale);
        var iconRadius = badgeRadius * 0.7f;

        foreach (CachedMarker marker in _markers)
        {
            SKPoint center = WorldToScreen(new PointD(marker.WorldX, marker.BadgeCenterWorldY));

            _dotFillPaint.Color = marker.Color;
            canvas.DrawCircle(center.X, center.Y, badgeRadius, _dotFillPaint);

            // An asset image is used first, then a glyph. A marker with neither is drawn as a
            // plain colored disk.
            SKImage image = marker.Icon.AssetImage;
            if (image != null)
            {
                var rect = new SKRect(
                    center.X - iconRadius,
                    center.Y - iconRadius,
                    center.X + iconRadius,
                    center.Y + iconRadius);
                canvas.DrawImage(image, rect, new SKSamplingOptions(SKFilterMode.Linear), null);
            }
            else
            {
                var glyph = marker.Icon.Glyph;
                if (glyph != null)
                {
                    DrawGlyphIcon(
                        canvas,
                        glyph,
                        marker.Icon.GlyphWeight,
                        ToSkColor(marker.Icon.Tint),
                        center.X,
                        center.Y,
                        iconRadius * 2f,
                        _iconGlyphPaint);
                }
            }
        }
    }

    /// <summary>
    /// Shows the hovered point's label 18 world units above the point, kept within the plot's
    /// horizontal bounds. Nothing is drawn with no series, while any point is pinned, or when the
    /// first hovered key does not resolve to a point with a label.
    /// </summary>
    private void DrawHoverTitle(SKCanvas canvas)
    {
        if (_series.Count == 0)
        {
            return;
        }

        Effects.IdsOn("pin", _pinIdsBuffer);
        if (_pinIdsBuffer.Count > 0)
        {
            // A pinned point shows the crosshair label instead.
            return;
        }

        Effects.IdsOn("hover", _hoverIdsBuffer);
        if (_hoverIdsBuffer.Count == 0)
        {
            return;
        }

        ChartDatumKey key = _hoverIdsBuffer[0];
        if (!TryGetPoint(key, out PointGeometry point) || string.IsNullOrEmpty(point.Label))
        {
            return;
        }

        (string text, double x) fitted = FitAxisAttachedLabel(
            point.Label,
            13,
            point.WorldX,
            _worldPlotRect,
            ref _axisLabelMemoKey,
            ref _axisLabelMemoResult);
        _labelPaint.Color = LabelColor;
        DrawLabel(canvas, fitted.text, (float)fitted.x, (float)(point.WorldY - 18), 13f, _labelPaint, SKTextAlign.Center);
    }

    /// <summary>
    /// Draws every cached chip with its leader and label, then the callout for the active point.
    /// Hover takes priority over pin when choosing the active point.
    /// </summary>
    private void DrawBeatCallouts(SKCanvas canvas)
    {
        _chipBgPaint.Color = WithAlpha(GridColor, 40);
        _chipBorderPaint.Color = WithAlpha(AxisColor, 150);
        _leaderPaint.Color = LabelColor;
        _labelPaint.Color = LabelColor;

        Effects.IdsOn("hover", _hoverIdsBuffer);
        Effects.IdsOn("pin", _pinIdsBuffer);
        ChartDatumKey? hover = _hoverIdsBuffer.Count > 0 ? _hoverIdsBuffer[0] : null;
        ChartDatumKey? pinned = _pinIdsBuffer.Count > 0 ? _pinIdsBuffer[0] : null;
        ChartDatumKey? activeKey = hover ?? pinned;
        // Counts as pinned only when nothing is hovered, which makes the ring larger.
        var activeIsPinned = hover == null && pinned != null;

        foreach (LineCalloutChipSpec spec in _chips)
        {
            // Only chips matching a series-0 active key are hidden; an active point in another
            // series leaves every chip visible.
            if (activeKey is { } key && key.Series == 0 && spec.Index == key.Index)
            {
                continue; // suppressed: the callout renders at the focus point instead
            }
            SKRect chipRect = WorldToScreen(spec.ChipWorldRect);
            canvas.DrawRoundRect(chipRect, 4, 4, _chipBgPaint);
            canvas.DrawRoundRect(chipRect, 4, 4, _chipBorderPaint);

            SKPoint leaderStart = WorldToScreen(new PointD(spec.LeaderStartX, spec.LeaderStartY));
            SKPoint leaderEnd = WorldToScreen(new PointD(spec.LeaderEndX, spec.LeaderEndY));
            canvas.DrawLine(leaderStart, leaderEnd, _leaderPaint);
            DrawLabel(canvas, spec.Label, (float)(spec.ChipWorldRect.Left + 4), (float)(spec.ChipWorldRect.Top + 11.5), 11.5f, _labelPaint, SKTextAlign.Left);
        }

        DrawActiveCallout(canvas, activeKey, activeIsPinned);
    }

    /// <summary>
    /// Circles the active point with a ring 2.5 pixels larger than the marker when hovered and 4.5
    /// when pinned. If the point has detail text, it draws a chip that fits the text, placed above
    /// the point, or below it if the chip would cross the plot top. The chip is kept inside the
    /// view horizontally and joined to the point by a leader.
    /// </summary>
    private void DrawActiveCallout(SKCanvas canvas, ChartDatumKey? activeKey, bool activeIsPinned)
    {
        if (!activeKey.HasValue || !TryGetPoint(activeKey.Value, out PointGeometry point))
        {
            return;
        }

        SKPoint mark = WorldToScreen(new PointD(point.WorldX, point.WorldY));
        var extra = activeIsPinned
            ? 4.5
            : 2.5;
        var highlightRadius = (float)(_markerRadius * Camera.Scale + extra);
        _crosshairRingPaint.Color = WithAlpha(LabelColor, 220);
        canvas.DrawCircle(mark.X, mark.Y, highlightRadius, _crosshairRingPaint);

        if (string.IsNullOrEmpty(point.DetailLabel))
        {
            return;
        }

        // The detail text is shown in a chip attached to the active point.
        IReadOnlyList<string> lines = WrapCalloutLines(point.DetailLabel);
        if (lines.Count == 0)
        {
            return;
        }

        const float lineHeight = 12.5f;
        const float lineAdvance = lineHeight * 1.25f;
        const float horizontalPadding = 6f;
        const float verticalPadding = 5f;
        const float cornerRadius = 6f;

        float maximumLineWidth = 0f;
        var labelFont = GetFont(lineHeight);

        foreach (var line in lines)
        {
            maximumLineWidth = System.Math.Max(maximumLineWidth, labelFont.MeasureText(line));
        }

        // Width is the widest line plus 12 of padding, capped at 240. Example: a 100-wide line
        // gives 112, and a 300-wide line gives 240.
        var width = System.Math.Min(240f, maximumLineWidth + 12);
        // Each line advances 15.625. Example: two lines give 31.25 plus 10 of padding, so 41.25.
        var height = lines.Count * lineAdvance + verticalPadding * 2;
        var chipLeftWorld = (float)(point.WorldX - width / 2);
        var chipTopWorld = (float)(point.WorldY - _markerRadius - 28 - height);
        // If the chip would start above the plot top, it flips below the point with the same
        // 28-unit gap.
        var placedBelow = chipTopWorld < _worldPlotRect.Top;
        if (placedBelow)
        {
            chipTopWorld = (float)(point.WorldY + _markerRadius + 28);
        }
        var placedChipRect = new Rect(
            (int)System.Math.Round(chipLeftWorld),
            (int)System.Math.Round(chipTopWorld),
            (int)System.Math.Round(chipLeftWorld + width),
            (int)System.Math.Round(chipTopWorld + height));

        SKRect chipRect = WorldToScreen(placedChipRect);
        // Keep the chip horizontally inside the view.
        const float calloutScreenMargin = 8f;
        var leftLimit = calloutScreenMargin;
        // rightLimit never falls below leftLimit, so Clamp stays valid when the chip is wider than
        // the view; such a chip is pinned to the left margin.
        var rightLimit = System.Math.Max(leftLimit, (float)Width - chipRect.Width - calloutScreenMargin);
        var chipLeftScreen = System.Math.Clamp(chipRect.Left, leftLimit, rightLimit);
        // The screen shift is divided by the scale to get a world shift. Example: 20 pixels at
        // scale 2 moves the chip 10 world units.
        chipLeftWorld += (chipLeftScreen - chipRect.Left) / (float)System.Math.Max(0.0001, Camera.Scale);

        placedChipRect = new Rect(
            (int)System.Math.Round(chipLeftWorld),
            (int)System.Math.Round(chipTopWorld),
            (int)System.Math.Round(chipLeftWorld + width),
            (int)System.Math.Round(chipTopWorld + height));

        chipRect = WorldToScreen(placedChipRect);
        canvas.DrawRoundRect(chipRect, cornerRadius, cornerRadius, _chipBgPaint);
        canvas.DrawRoundRect(chipRect, cornerRadius, cornerRadius, _chipBorderPaint);
        var markerRadiusScreen = (float)(_markerRadius * Camera.Scale);
        // The leader starts at the marker's edge nearest the chip: the bottom edge when the chip
        // is below, otherwise the top edge.
        var datumY = placedBelow ? mark.Y + markerRadiusScreen : mark.Y - markerRadiusScreen;
        // Clamping keeps the leader end on the straight part of the chip edge, clear of the
        // rounded corners.
        var targetX = System.Math.Clamp(mark.X, chipRect.Left + cornerRadius, chipRect.Right - cornerRadius);
        var targetY = placedBelow ? chipRect.Top : chipRect.Bottom;
        var dx = targetX - mark.X;
        var dy = targetY - datumY;

        // A leader shorter than one pixel is skipped.
        if (dx * dx + dy * dy > 1f)
        {
            canvas.DrawLine(mark.X, datumY, targetX, targetY, _leaderPaint);
        }

        for (var i = 0; i < lines.Count; i++)
        {
            DrawLabel(canvas, lines[i], chipLeftWorld + horizontalPadding, chipTopWorld + lineHeight + i * lineAdvance, lineHeight, _labelPaint, SKTextAlign.Left);
        }
    }

    /// <summary>
    /// Returns the previous result when the text is unchanged, so the same detail label is not
    /// wrapped again on every frame.
    /// </summary>
    private IReadOnlyList<string> WrapCalloutLines(string text)
    {
        const float lineHeight = 12.5f;
        const float maximumTextWidth = 228f;
        const int maximumLines = 3;

        if (text == _lastWrappedDetailText)
        {
            return _lastWrappedLines;
        }

        _lastWrappedDetailText = text;
        _lastWrappedLines = WrapLines(GetFont(lineHeight), text, maximumTextWidth, maximumLines);
        return _lastWrappedLines;
    }

    /// <summary>
    /// Greedy word wrap on spaces. Each word joins the current line while the line fits maxWidth,
    /// and at most maxLines lines are kept. Leftover words end the last line with an ellipsis.
    /// Blank text or a non-positive line limit gives an empty list.
    /// </summary>
    private static List<string> WrapLines(SKFont font, string text, float maxWidth, int maxLines)
    {
        var lines = new List<string>();

        if (string.IsNullOrWhiteSpace(text) || maxLines <= 0)
        {
            return lines;
        }

        var offset = 0;
        var words = text.Split(new[] { ' ' }, System.StringSplitOptions.RemoveEmptyEntries);
        var current = string.Empty;

        while (offset < words.Length && lines.Count < maxLines)
        {
            var candidate = current.Length == 0 ? words[offset] : current + " " + words[offset];

            // The first word of a line is always accepted, even when it alone is too wide, so the
            // loop always moves forward.
            if (current.Length == 0 || font.MeasureText(candidate) <= maxWidth)
            {
                current = candidate;
                offset++;
            }
            else
            {
                // The line is closed without consuming the word, which is tried again on the next,
                // empty line.
                lines.Add(current);
                current = "";
            }
        }

        // Any word the loop did not reach means the text was cut.
        var overflow = offset < words.Length;

        if (current.Length > 0)
        {
            if (lines.Count < maxLines)
            {
                lines.Add(current);
            }
            else
            {
                overflow = true;
            }
        }

        if (overflow && lines.Count > 0)
        {
            // Text that does not fit ends with an ellipsis.
            lines[lines.Count - 1] = EllipsizeLine(font, lines[lines.Count - 1], maxWidth);
        }

        return lines;
    }

    /// <summary>
    /// Appends an ellipsis if it fits. Otherwise characters are removed from the end until text
    /// plus ellipsis fits, and trailing spaces are trimmed before the ellipsis. A line where
    /// nothing fits becomes the ellipsis alone.
    /// </summary>
    private static string EllipsizeLine(SKFont font, string line, float maxWidth)
    {
        if (font.MeasureText(line + "…") <= maxWidth)
        {
            return line + "…";
        }

        var trimmed = line;

        while (trimmed.Length > 0 && font.MeasureText(trimmed + "…") > maxWidth)
        {
            trimmed = trimmed[..^1];
        }

        return trimmed.TrimEnd() + "…";
    }

    private void DrawOverlayLabel(SKCanvas canvas)
    {
        if (string.IsNullOrEmpty(_overlayLabel))
        {
            return;
        }

        // The loop keeps overwriting, so the last dashed series in the list carries the overlay
        // label.
        CachedSeries overlay = null;

        foreach (CachedSeries series in _series)
        {
            if (series.Dashed)
            {
                overlay = series;
            }
        }

        if (overlay == null || overlay.Points.Length == 0)
        {
            return;
        }

        PointGeometry last = overlay.Points[overlay.Points.Length - 1];
        SKFont font = GetFont(10.5f);
        // Wants the label's left edge 6 units to the right of the series' last point, which is
        // taken whether or not it has a value, so its center sits half the text width further
        // right.
        var preferredCenter = last.WorldX + 6 + font.MeasureText(_overlayLabel) / 2;
        var fitted = FitAxisAttachedLabel(
            _overlayLabel,
            10.5,
            preferredCenter,
            _worldPlotRect,
            ref _overlayLabelMemoKey,
            ref _overlayLabelMemoResult);
        _labelPaint.Color = overlay.StrokeColor;
        // Drawn at the last point's height, in the series' stroke color.
        DrawLabel(canvas, fitted.Text, (float)fitted.Center, (float)last.WorldY, 10.5f, _labelPaint, SKTextAlign.Center);
    }

    /// <summary>
    /// For the first pinned key, draws a vertical line across the plot at the point's X, a 6-pixel
    /// ring on the point and its label 4 units above the plot top. Nothing is drawn when no point
    /// is pinned or the key does not resolve.
    /// </summary>
    protected override void DrawCrosshair(SKCanvas canvas, Rect worldPlotRect)
    {
        Effects.IdsOn("pin", _pinIdsBuffer);
        ChartDatumKey key = _pinIdsBuffer.Count > 0 ? _pinIdsBuffer[0] : default;
        if (_pinIdsBuffer.Count == 0 || !TryGetPoint(key, out PointGeometry point))
        {
            return;
        }

        SKPoint top = WorldToScreen(new PointD(point.WorldX, worldPlotRect.Top));
        SKPoint bottom = WorldToScreen(new PointD(point.WorldX, worldPlotRect.Bottom));
        _crosshairPaint.Color = WithAlpha(LabelColor, 220);
        canvas.DrawLine(top, bottom, _crosshairPaint);

        SKPoint mark = WorldToScreen(new PointD(point.WorldX, point.WorldY));
        _crosshairRingPaint.Color = WithAlpha(LabelColor, 220);
        canvas.DrawCircle(mark.X, mark.Y, 6f, _crosshairRingPaint);

        if (!string.IsNullOrEmpty(point.Label))
        {
            (string text, double x) fitted = FitAxisAttachedLabel(
                point.Label,
                11,
                point.WorldX,
                worldPlotRect,
                ref _axisLabelMemoKey,
                ref _axisLabelMemoResult);
            _labelPaint.Color = LabelColor;
            DrawLabel(canvas, fitted.text, (float)fitted.x, (float)(worldPlotRect.Top - 4), 11f, _labelPaint, SKTextAlign.Center);
        }
    }

    /// <summary>
    /// MarkerLabelLayoutMath.Clamp, with an 8-unit margin, gives a center and a maximum width
    /// inside the plot bounds. FitLabel then shortens the text to that width, and a null result
    /// becomes an empty string. Each caller passes its own memo fields by reference.
    /// </summary>
    private (string Text, double Center) FitAxisAttachedLabel(
        string text,
        double fontSize,
        double preferredCenter,
        Rect plotRect,
        ref (string Text, double FontSize, double Center, double Left, double Right)? memoKey,
        ref (string Text, double Center) memoResult)
    {
        // The result depends only on text, font size, center and bounds, so the last one is memoized.
        var key = (text, fontSize, preferredCenter, (double)plotRect.Left, (double)plotRect.Right);
        if (memoKey is { } cached && cached == key)
        {
            return memoResult;
        }
        SKFont font = GetFont((float)fontSize);
        MarkerLabelPlacement placement = MarkerLabelLayoutMath.Clamp(
            preferredCenter,
            font.MeasureText(text),
            plotRect.Left,
            plotRect.Right,
            8);
        var result = (ChartFrameModelBase.FitLabel(font, text, placement.MaximumWidth) ?? string.Empty, placement.Center);
        memoKey = key;
        memoResult = result;
        return result;
    }

    /// <summary>
    /// Checks both the series index and the point index against the cached arrays before reading,
    /// so stale or foreign keys give false.
    /// </summary>
    private bool TryGetPoint(ChartDatumKey key, out PointGeometry point)
    {
        point = default;

        if (key.Series < 0 || key.Series >= _series.Count)
        {
            return false;
        }

        PointGeometry[] points = _series[key.Series].Points;
        if (key.Index < 0 || key.Index >= points.Length)
        {
            return false;
        }

        point = points[key.Index];
        return true;
    }

    /// <summary>
    /// Scales the existing alpha and truncates the result. Example: alpha 200 at opacity 0.5 gives
    /// 100. An opacity of 1 or more returns the color unchanged.
    /// </summary>
    private static SKColor WithOpacity(SKColor color, double opacity) =>
        opacity >= 1 ? color : new SKColor(color.Red, color.Green, color.Blue, (byte)(color.Alpha * opacity));

    /// <summary>
    /// Replaces the alpha outright, ignoring the color's existing alpha.
    /// </summary>
    private static SKColor WithAlpha(SKColor color, byte alpha) =>
        new SKColor(color.Red, color.Green, color.Blue, alpha);

    /// <summary>
    /// Per-series render cache. It owns native SkiaSharp objects that only DisposePaths releases.
    /// </summary>
    private sealed class CachedSeries
    {
        public SKColor? FillColor;
        public SKPath FillPath;
        public SKShader FillShader;
        public SKColor? FillToColor;
        public bool Dashed;
        public bool ShowLine;
        public bool ShowMarkers;
        public bool ShowGapMarkers;

        public PointGeometry[] Points = System.Array.Empty<PointGeometry>();
        public SKColor StrokeColor;
        public SKPath StrokePath;
        /// <summary>
        /// Both single-point fields are set only when the series has exactly one valued point, a
        /// visible solid line and a mark other than Arc.
        /// </summary>
        public double SingleValuedBaselineWorldY;
        public PointGeometry? SingleValuedPoint;

        /// <summary>
        /// Fields are nulled after disposal, so a second call does nothing.
        /// </summary>
        public void DisposePaths()
        {
            StrokePath?.Dispose();
            FillPath?.Dispose();
            FillShader?.Dispose();
            StrokePath = null;
            FillPath = null;
            FillShader = null;
        }
    }

    /// <summary>
    /// The path is native and owned by the chart. It is disposed when the band is rebuilt and in
    /// DisposeCartesianResources.
    /// </summary>
    private readonly record struct CachedGapQuad(SKPath Path, SKColor Fill);

    private readonly record struct CachedMarker(SKColor Color, double WorldX, double BadgeCenterWorldY, MarkerIcon Icon);

    /// <summary>
    /// Start and end are fractional point indices mapped through WorldXForIndex; RowRank picks the
    /// row below the axis.
    /// </summary>
    private readonly record struct CachedXAxisGroup(
        string Label,
        double StartIndex,
        double EndIndex,
        int Depth,
        int RowRank);

    /// <summary>
    /// Holds the wrapped lines for one label, at most two, drawn centered on the point at Index.
    /// </summary>
    private readonly record struct CachedXAxisLabel(int Index, IReadOnlyList<string> Lines);
}
