/*
 * Draws a chart where each entry is a line joining a point on a left vertical axis to a point on a
 * right vertical axis, with a scene label at both ends and bracketed, labelled groups beside the
 * left axis. A batch message stores the line specs and the layout computed from them, and a reset
 * message clears both. The static parts are recorded once into a picture cache at the current
 * camera scale and theme colours. They are recorded again only when the data, the scale or those
 * colours change. On each frame, selection halos are drawn beneath that cached picture, and
 * emphasized lines and hovered-label underlines are drawn over it in world-to-screen coordinates.
 * Lines are matched to their specs by position, so the layout's line list and the stored spec list
 * share one order.
 */
using System;
using System.Collections.Generic;
using Elvoro.AvaloniaUI.Analytics.Canvas.Composition.Messages;
using Elvoro.AvaloniaUI.Analytics.Canvas.Composition.Support;
using Elvoro.Rendering.Canvas.Composition.Messages;
using Elvoro.VisualCore.Charts;
using Elvoro.VisualCore.Geometry;
using SkiaSharp;
using Elvoro.AvaloniaUI.Analytics.Canvas.Rendering.Support;

namespace Elvoro.AvaloniaUI.Analytics.Canvas.Composition.Charts;

/// <summary>
/// Diagram-local two-axis ordinal correspondence chart.
/// </summary>
public sealed class DualAxisCrossingChart : CartesianChartBase
{
    /// <summary>
    /// The paint is shared by axis, group, base, halo and emphasis drawing, so each step sets its
    /// colour and stroke width before drawing.
    /// </summary>
    private readonly SKPaint _linePaint = new() { IsAntialias = true, Style = SKPaintStyle.Stroke, StrokeCap = SKStrokeCap.Round };
    private readonly SKPaint _labelPaint = new() { IsAntialias = true };
    private readonly SKPaint _labelHoverUnderlinePaint = new() { IsAntialias = true, Style = SKPaintStyle.Stroke, StrokeWidth = 1.5f };
    /// <summary>
    /// Built once in the constructor so every frame hands the cache the same delegate instead of
    /// creating a new one from the method group.
    /// </summary>
    private readonly Action<SKCanvas> _recordSettledBase;
    private readonly StaticPictureCache _settledBase = new();
    /// <summary>
    /// These three lists are reused and refilled on each frame from the effect channels, so
    /// rendering does not allocate new lists.
    /// </summary>
    private readonly List<ChartDatumKey> _labelHoverIds = new();
    private readonly List<ChartDatumKey> _selectionIds = new();
    private readonly List<ChartDatumKey> _hoverIds = new();
    private IReadOnlyList<DualAxisCrossingLineSpec> _lines = Array.Empty<DualAxisCrossingLineSpec>();
    private DualAxisCrossingChartLayout? _layout;
    private Rect _settledBaseBounds;
    private SKColor _settledAxisColor;
    private SKColor _settledLabelColor;
    /// <summary>
    /// NaN means no base picture fits the current data, which forces EnsureSettledBase to record
    /// the picture again on the next render.
    /// </summary>
    private double _settledBaseScale = double.NaN;

    public DualAxisCrossingChart()
    {
        _recordSettledBase = RecordSettledBase;
    }

    /// <summary>Number of correspondence lines in the live batch.</summary>
    public override int ItemCount => _lines.Count;

    protected override bool HandleCore(object message)
    {
        switch (message)
        {
            case DualAxisCrossingBatchMsg batch:
                // The axes get a fixed two-point X range and a 0 to 1 Y domain whatever the batch
                // holds.
                ConfigureContinuousXAxis(pointCount: 2);
                ConfigureContinuousYAxis(new ChartRangeFold.AxisDomain(0, 1, null));
                _layout = DualAxisCrossingChartGeometry.Compute(batch);
                _lines = batch.Lines;
                // New lines change the static picture, so the cached recording is dropped.
                InvalidateSettledBase();
                return true;

            case ResetMsg:
                _layout = null;
                _lines = Array.Empty<DualAxisCrossingLineSpec>();
                InvalidateSettledBase();
                return true;

            default:
                return false;
        }
    }

    protected override void RenderContent(SKCanvas canvas)
    {
        DualAxisCrossingChartLayout? layout = _layout;
        // Nothing is drawn before the first batch, after a reset, or while the chart's world
        // bounds are off screen.
        if (layout == null || !IsVisible(layout.WorldBounds))
            return;

        // This must run before the cache is drawn so that the recorded scale, bounds and colours
        // match this frame.
        EnsureSettledBase(layout);
        _selectionIds.Clear();
        Effects.IdsOn("selection", _selectionIds);
        _hoverIds.Clear();
        Effects.IdsOn("hover", _hoverIds);
        _labelHoverIds.Clear();
        Effects.IdsOn("label-hover", _labelHoverIds);
        // Halos are drawn first so the base lines in the cached picture sit on top of them.
        DrawEmphasisHalos(canvas, layout);
        // The scale argument is 1.0 because the recorded content is already multiplied by the
        // camera scale, so only the camera offset is applied here.
        _settledBase.Draw(
            canvas,
            _settledBaseBounds,
            Camera.OffsetX,
            Camera.OffsetY,
            1.0,
            _recordSettledBase);
        // Emphasized lines are drawn after the base so they cover the thinner base strokes.
        DrawEmphasizedLines(canvas, layout);
        DrawHoveredLabelUnderlines(canvas, layout);
    }

    private void EnsureSettledBase(DualAxisCrossingChartLayout layout)
    {
        SKColor axisColor = ThemedAxisColor;
        SKColor labelColor = ThemedLabelColor;
        // Scale changes within 1e-4 reuse the cached picture; for example, 1.00005 against a
        // recorded 1.0 keeps it, while 1.001 records it again.
        if (!double.IsNaN(_settledBaseScale) &&
            Math.Abs(Camera.Scale - _settledBaseScale) <= 1e-4 &&
            axisColor == _settledAxisColor &&
            labelColor == _settledLabelColor)
        {
            return;
        }

        _settledBaseScale = Camera.Scale;
        _settledAxisColor = axisColor;
        _settledLabelColor = labelColor;
        // The bounds are kept in scaled pixels, matching the coordinates RecordSettledBase draws
        // in.
        _settledBaseBounds = ScaleBounds(layout.WorldBounds, Camera.Scale);
        _settledBase.Invalidate();
    }

    private void InvalidateSettledBase()
    {
        _settledBaseScale = double.NaN;
        _settledBase.Invalidate();
    }

    private void RecordSettledBase(SKCanvas canvas)
    {
        DualAxisCrossingChartLayout? layout = _layout;
        if (layout == null)
            return;

        // This uses the scale stored by EnsureSettledBase rather than the live camera value, so
        // the drawing matches _settledBaseBounds.
        double scale = _settledBaseScale;

        _linePaint.Color = ThemedAxisColor;
        _linePaint.StrokeWidth = 1f;
        DrawScaledLine(
            canvas,
            layout.WorldPlotRect.Left,
            layout.WorldPlotRect.Top,
            layout.WorldPlotRect.Left,
            layout.WorldPlotRect.Bottom,
            scale,
            _linePaint);
        DrawScaledLine(
            canvas,
            layout.WorldPlotRect.Right,
            layout.WorldPlotRect.Top,
            layout.WorldPlotRect.Right,
            layout.WorldPlotRect.Bottom,
            scale,
            _linePaint);

        _labelPaint.Color = ThemedLabelColor;
        // Each group gets a vertical bracket with two 5-unit ticks pointing right. Its label is
        // right-aligned 8 units to the left of the bracket, with the baseline 4 units below the
        // vertical midpoint.
        foreach (DualAxisCrossingGroupGeometry group in layout.NarrativeGroups)
        {
            DrawScaledLine(canvas, group.BracketX, group.TopY, group.BracketX, group.BottomY, scale, _linePaint);
            DrawScaledLine(canvas, group.BracketX, group.TopY, group.BracketX + 5, group.TopY, scale, _linePaint);
            DrawScaledLine(canvas, group.BracketX, group.BottomY, group.BracketX + 5, group.BottomY, scale, _linePaint);
            DrawScaledLabel(
                canvas,
                group.Label,
                group.BracketX - 8,
                (group.TopY + group.BottomY) / 2.0 + 4.0,
                fontSize: 10.5,
                scale,
                SKTextAlign.Right);
        }

        // The two axis titles are centred over the left and right plot edges at world y 28.
        DrawScaledLabel(canvas, layout.ToldAxisLabel, layout.WorldPlotRect.Left, 28.0, 15.0, scale, SKTextAlign.Center);
        DrawScaledLabel(canvas, layout.StoryTimeAxisLabel, layout.WorldPlotRect.Right, 28.0, 15.0, scale, SKTextAlign.Center);

        for (int i = 0; i < layout.Lines.Count; ++i)
        {
            DualAxisCrossingLineGeometry line = layout.Lines[i];
            // The colour is read from _lines by the same index, which requires _lines to hold at
            // least as many entries as layout.Lines, in the same order.
            _linePaint.Color = ChartFrameModelBase.ToSkColor(_lines[i].LineColor);
            _linePaint.StrokeWidth = 1.5f;
            DrawScaledLine(canvas, line.LeftX, line.LeftY, line.RightX, line.RightY, scale, _linePaint);

            // The scene label is drawn at both ends, 10 units outside each axis, with the baseline
            // 4 units below the end point. DrawHoveredLabelUnderlines repeats these offsets.
            DrawScaledLabel(
                canvas,
                line.SceneLabel,
                line.LeftX - 10,
                line.LeftY + 4,
                fontSize: 12,
                scale,
                SKTextAlign.Right);
            DrawScaledLabel(
                canvas,
                line.SceneLabel,
                line.RightX + 10,
                line.RightY + 4,
                fontSize: 12,
                scale,
                SKTextAlign.Left);
        }
    }

    private void DrawEmphasisHalos(SKCanvas canvas, DualAxisCrossingChartLayout layout)
    {
        for (int i = 0; i < _selectionIds.Count; ++i)
            DrawEmphasisHalo(canvas, layout, _selectionIds[i], selected: true);
        for (int i = 0; i < _hoverIds.Count; ++i)
        {
            // A key that is both hovered and selected gets only the selected halo.
            if (!_selectionIds.Contains(_hoverIds[i]))
                DrawEmphasisHalo(canvas, layout, _hoverIds[i], selected: false);
        }
    }

    private void DrawEmphasisHalo(
        SKCanvas canvas,
        DualAxisCrossingChartLayout layout,
        ChartDatumKey key,
        bool selected)
    {
        if (!TryGetLine(layout, key, out DualAxisCrossingLineGeometry line, out _))
            return;

        SKColor colour = ThemedSelectionRingColor;
        _linePaint.Color = colour;
        // The halo is 3 wider than the matching emphasized stroke (7 for selected, 5.5 for
        // hovered), so it shows 1.5 on each side of the line.
        _linePaint.StrokeWidth = (float)((selected ? 4.0 : 2.5) + 3.0);
        DrawWorldLine(canvas, line.LeftX, line.LeftY, line.RightX, line.RightY, _linePaint);
    }

    private void DrawEmphasizedLines(SKCanvas canvas, DualAxisCrossingChartLayout layout)
    {
        for (int i = 0; i < _selectionIds.Count; ++i)
            DrawEmphasizedLine(canvas, layout, _selectionIds[i], selected: true);
        for (int i = 0; i < _hoverIds.Count; ++i)
        {
            if (!_selectionIds.Contains(_hoverIds[i]))
                DrawEmphasizedLine(canvas, layout, _hoverIds[i], selected: false);
        }
    }

    private void DrawEmphasizedLine(
        SKCanvas canvas,
        DualAxisCrossingChartLayout layout,
        ChartDatumKey key,
        bool selected)
    {
        if (!TryGetLine(layout, key, out DualAxisCrossingLineGeometry line, out DualAxisCrossingLineSpec spec))
            return;

        _linePaint.Color = ChartFrameModelBase.ToSkColor(spec.LineColor);
        _linePaint.StrokeWidth = selected ? 4f : 2.5f;
        DrawWorldLine(canvas, line.LeftX, line.LeftY, line.RightX, line.RightY, _linePaint);
    }

    private void DrawHoveredLabelUnderlines(
        SKCanvas canvas,
        DualAxisCrossingChartLayout layout)
    {
        for (int i = 0; i < _labelHoverIds.Count; ++i)
        {
            if (!TryGetLine(layout, _labelHoverIds[i], out DualAxisCrossingLineGeometry line, out _))
                continue;

            // These offsets repeat the label placement in RecordSettledBase, so each underline
            // sits under the label drawn there.
            double leftLabelX = line.LeftX - 10.0;
            double rightLabelX = line.RightX + 10.0;
            double leftLabelY = line.LeftY + 4.0;
            double rightLabelY = line.RightY + 4.0;
            DrawLabelUnderline(canvas, line.SceneLabel, leftLabelX, leftLabelY, alignRight: true);
            DrawLabelUnderline(canvas, line.SceneLabel, rightLabelX, rightLabelY, alignRight: false);
        }
    }

    private bool TryGetLine(
        DualAxisCrossingChartLayout layout,
        ChartDatumKey key,
        out DualAxisCrossingLineGeometry line,
        out DualAxisCrossingLineSpec spec)
    {
        // A key maps to a line only when its Index is 0 and its Series is a valid index into both
        // the layout lines and the specs; any other key is ignored by every caller.
        if (key.Index == 0 && key.Series >= 0 &&
            key.Series < layout.Lines.Count && key.Series < _lines.Count)
        {
            line = layout.Lines[key.Series];
            spec = _lines[key.Series];
            return true;
        }

        line = default;
        spec = default;
        return false;
    }

    private void DrawScaledLabel(
        SKCanvas canvas,
        string text,
        double x,
        double baseline,
        double fontSize,
        double scale,
        SKTextAlign align)
    {
        // The position and font size are multiplied by the recording scale, so the text matches
        // the scaled lines in the cached picture.
        DrawLabel(canvas, text, (float)(x * scale), (float)(baseline * scale), (float)(fontSize * scale), _labelPaint, align);
    }

    private static void DrawScaledLine(
        SKCanvas canvas,
        double leftX,
        double leftY,
        double rightX,
        double rightY,
        double scale,
        SKPaint paint)
    {
        canvas.DrawLine(
            new SKPoint((float)(leftX * scale), (float)(leftY * scale)),
            new SKPoint((float)(rightX * scale), (float)(rightY * scale)),
            paint);
    }

    /// <summary>
    /// The left and top products are rounded down and the right and bottom products up, so partly
    /// covered pixels stay inside. For example, at scale 1.5, 10.4 becomes 15 and 20.2 becomes 31.
    /// </summary>
    private static Rect ScaleBounds(Rect bounds, double scale)
    {
        return new Rect(
            (int)Math.Floor(bounds.Left * scale),
            (int)Math.Floor(bounds.Top * scale),
            (int)Math.Ceiling(bounds.Right * scale),
            (int)Math.Ceiling(bounds.Bottom * scale));
    }

    private void DrawLabelUnderline(
        SKCanvas canvas,
        string text,
        double anchorX,
        double baseline,
        bool alignRight)
    {
        // The width is measured at the same 12-unit font size used for scene labels. For a
        // right-aligned label anchored at 100 with width 40, the underline runs from 60 to 100.
        float labelWidth = GetFont(12f).MeasureText(text);
        double leftX = alignRight ? anchorX - labelWidth : anchorX;
        double rightX = alignRight ? anchorX : anchorX + labelWidth;
        // The underline sits 2 world units below the text baseline.
        double lineY = baseline + 2.0;
        _labelHoverUnderlinePaint.Color = ThemedLabelColor;
        DrawWorldLine(
            canvas,
            leftX,
            lineY,
            rightX,
            lineY,
            _labelHoverUnderlinePaint);
    }

    private void DrawWorldLine(
        SKCanvas canvas,
        double leftX,
        double leftY,
        double rightX,
        double rightY,
        SKPaint paint)
    {
        canvas.DrawLine(
            WorldToScreen(new PointD(leftX, leftY)),
            WorldToScreen(new PointD(rightX, rightY)),
            paint);
    }

    /// <summary>
    /// The cached picture is released and all three paints are disposed; no drawing may follow
    /// this.
    /// </summary>
    protected override void DisposeCartesianResources()
    {
        _settledBase.Invalidate();
        _linePaint.Dispose();
        _labelPaint.Dispose();
        _labelHoverUnderlinePaint.Dispose();
    }
}
