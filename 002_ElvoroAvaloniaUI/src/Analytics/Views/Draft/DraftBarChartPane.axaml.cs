/*
 * Draws the draft points as a bar chart and manages hover, click-to-pin and scene focus over it.
 * BuildBatch turns each point into a bar spec and sends the built batch to the content visual. It
 * also stores the resulting layout in _layout, which every hit test, focus frame and fit reads, so
 * all of them reflect the most recent build. Hover checks vertical markers first and only then
 * bars. A left press on a bar records a candidate key and arms a click, and the click then toggles
 * the pin. Hover and pin are sent as separately named effects ("hover", "pin"), each with its own
 * spec.
 */
using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Elvoro.AvaloniaUI.Analytics.Canvas;
using Elvoro.AvaloniaUI.Analytics.Canvas.Composition.Charts;
using Elvoro.AvaloniaUI.Analytics.Canvas.Composition.Messages;
using Elvoro.AvaloniaUI.Analytics.Canvas.Composition.Support;
using static Elvoro.AvaloniaUI.Analytics.Canvas.Composition.Support.BarChartGeometry;
using Elvoro.AvaloniaUI.Analytics.Controls.Arcs;
using Elvoro.AvaloniaUI.Analytics.Controls.Framework;
using Elvoro.AvaloniaUI.Analytics.ViewModels.Draft;
using Elvoro.AvaloniaUI.Canvas;
using Elvoro.AvaloniaUI.Shared.Media;
using Elvoro.AvaloniaUI.Analytics.Views.Shared;
using Color = Avalonia.Media.Color;
using Colors = Avalonia.Media.Colors;
using Rect = Avalonia.Rect;

namespace Elvoro.AvaloniaUI.Analytics.Views.Draft;

public partial class DraftBarChartPane : ChartPaneControl<DraftOverviewPaneViewModel>
{
    /// <summary>
    /// World-unit slop handed to ContentLayer.ArmClick when a press lands on a bar.
    /// </summary>
    const double ClickSlopWorldPx = 4;

    static readonly Elvoro.Rendering.Canvas.Composition.Support.ItemEffectSpec HoverSpec = new(
        1, 1,
        null,
        RgbaColorAdapter.ToRgbaColor(Colors.White),
        null,
        2, 3,
        null, 0, 0, 0, true);

    /// <summary>
    /// Differs from HoverSpec only in its sixth argument and in its last five arguments, including
    /// a translucent white colour at alpha 140.
    /// </summary>
    static readonly Elvoro.Rendering.Canvas.Composition.Support.ItemEffectSpec PinSpec = new(
        1, 1,
        null,
        RgbaColorAdapter.ToRgbaColor(Colors.White),
        null,
        3, 3,
        RgbaColorAdapter.ToRgbaColor(Color.FromArgb(140, 255, 255, 255)),
        6, 2, 0, true);

    /// <summary>
    /// -1 means nothing is pinned; otherwise this is a bar/point index. SetPinned keeps it in step
    /// with the pin effect and the view model's selection.
    /// </summary>
    int _pinnedIndex = -1;
    /// <summary>
    /// Bar currently under the pointer, compared in HandleHover so the hover effect is not resent
    /// for the same bar.
    /// </summary>
    Elvoro.AvaloniaUI.Analytics.Canvas.Composition.Messages.ChartDatumKey? _hoveredKey;
    /// <summary>
    /// Index into LineVerticalMarkers of the marker under the pointer, or null.
    /// </summary>
    int? _hoveredMarkerIndex;
    /// <summary>
    /// Set by DispatchLeftPress and consumed by HandleClick, so only a press that started on a bar
    /// can pin.
    /// </summary>
    Elvoro.AvaloniaUI.Analytics.Canvas.Composition.Messages.ChartDatumKey? _pressCandidateKey;
    /// <summary>
    /// Layout from the last BuildBatch; it stays default until the first build.
    /// </summary>
    Elvoro.AvaloniaUI.Analytics.Canvas.Composition.Support.BarChartGeometry.Layout _layout;

    public DraftBarChartPane()
        : base(() => new BarChart(), interactive: true)
    {
        InitializeComponent();

        // The XAML must define a Canvas named RootCanvas, into which the chart layers are
        // composed.
        var root = this.FindControl<Avalonia.Controls.Canvas>("RootCanvas")!;
        ComposeChartLayers(root);
    }

    protected override void OnProducerAttached(DraftOverviewPaneViewModel vm)
    {
        Hover = HandleHover;
        ContentLayer.Click = HandleClick;
    }

    /// <summary>
    /// Resets pin and press state without sending a pin effect or notifying the view model.
    /// </summary>
    protected override void OnProducerDetached(DraftOverviewPaneViewModel vm)
    {
        _pinnedIndex = -1;
        _pressCandidateKey = null;
        _hoveredMarkerIndex = null;
    }

    protected override void RefreshThemeDerivedData(DraftOverviewPaneViewModel viewModel)
    {
        viewModel.RefreshThemeColors();
    }

    /// <summary>
    /// A point with no value becomes a zero bar whose detail reads "0 words". A point with no
    /// MarkerColor takes the primary series colour. With a value of 1500 the detail reads "1,500
    /// words" under an English culture.
    /// </summary>
    protected override void BuildBatch(DraftOverviewPaneViewModel vm)
    {
        var points = vm.DraftPoints ?? Array.Empty<LineDatumSpec>();
        var palette = AnalyticsPalette.SeriesPrimary();
        var bars = new BarDatumSpec[points.Count];
        for (var i = 0; i < points.Count; i++)
        {
            var point = points[i];
            var value = point.Value ?? 0;
            var tone = point.MarkerColor ?? RgbaColorAdapter.ToRgbaColor(palette);
            bars[i] = new BarDatumSpec(
                point.Label ?? string.Empty,
                value,
                tone,
                Detail: $"{value:N0} words");
        }

        var xAxisSpans = LineXAxisSpanSpecs.From(vm.DraftXAxisGroups);
        var (buildResult, _) =
            DraftBatchBuilder.Build(
                points,
                bars,
                CreatePaletteMessage(),
                vm.LineVerticalMarkers,
                xAxisSpans,
                vm.DraftXStretch,
                vm.ShowBarCategoryLabels,
                CanvasFontFamily);

        // Stored before the range check below, so hit tests and focus use the new bar list.
        _layout = buildResult.Layout;
        ContentVisual.Send(buildResult.Batch);

        // Drops a pin the new data no longer covers. For example, pin 7 with 5 points unpins and
        // tells the view model -1.
        if (_pinnedIndex >= 0 && (points.Count == 0 || _pinnedIndex >= points.Count))
            SetPinned(-1);

        // Auto-fit is only requested in bar style and when there is something to show.
        if (vm.ChartStyle == ChartStyle.Bar && points.Count > 0)
            RequestInitialAutoFit(FitToContent);
    }

    /// <summary>
    /// Keys and the horizontal extent come only from bars matched by the requested scenes. The
    /// unsigned compare skips negative and too-large indices alike. No match clears the focus with
    /// an empty key list.
    /// </summary>
    protected override void ApplySceneFocus(DraftOverviewPaneViewModel vm)
    {
        IReadOnlyList<Guid> focus = vm.RequestedFocusSceneIds;
        IReadOnlyList<BarGeometry> bars = _layout.Bars;
        var keys = new List<ChartDatumKey>();
        var minX = double.MaxValue;
        var maxX = double.MinValue;
        if (focus.Count > 0 && bars.Count > 0)
        {
            foreach (var pointIndex in vm.PointIndicesForScenes(focus))
            {
                if ((uint)pointIndex >= (uint)bars.Count)
                    continue;
                keys.Add(bars[pointIndex].Key);
                minX = Math.Min(minX, bars[pointIndex].WorldRect.Left);
                maxX = Math.Max(maxX, bars[pointIndex].WorldRect.Right);
            }
        }

        if (keys.Count == 0)
        {
            MarkAndFrameSceneFocus(Array.Empty<ChartDatumKey>(), default, cornerRadius: 3);
            return;
        }

        var plot = _layout.WorldPlotRect;
        // Example: matched bars spanning x 100..228 give a frame at x 68 with width 192, covering
        // the full plot height.
        const double frameAround = 32;
        MarkAndFrameSceneFocus(
            keys,
            new Rect(minX - frameAround, plot.Top, maxX - minX + frameAround * 2, plot.Height),
            cornerRadius: 3);
    }

    /// <summary>
    /// A newly hovered marker sets its name as the tooltip and skips bar hover. A marker that is
    /// still hovered returns early. Only when no marker is hit does the bar test run.
    /// </summary>
    void HandleHover(double worldX, double worldY)
    {
        var markerIndex = MarkerHitTest(worldX, worldY);
        if (markerIndex != _hoveredMarkerIndex)
        {
            _hoveredMarkerIndex = markerIndex;
            if (markerIndex is { } markerValue)
            {
                Avalonia.Controls.ToolTip.SetTip(this, PaneViewModel?.LineVerticalMarkers?[markerValue].Name);
                return;
            }
        }
        else if (markerIndex is not null)
        {
            return;
        }

        var key = HitTest(worldX, worldY);
        // The same bar (or still no bar) needs no new effect.
        if (key == _hoveredKey) return;

        if (key is not { } hitKey) { ClearHover(); return; }

        _hoveredKey = hitKey;
        ContentVisual.Send(new ChartEffectsMsg(
            "hover", HoverSpec,
            new[] { hitKey }));

        var pt = PaneViewModel?.DraftPoints is { } pts && hitKey.Index < pts.Count
            ? pts[hitKey.Index] : default;
        Avalonia.Controls.ToolTip.SetTip(this, $"{pt.Label} · {pt.Value:N0} words");
    }

    /// <summary>
    /// The marker index is always cleared, but the effect and tooltip are only reset when a bar was
    /// hovered.
    /// </summary>
    void ClearHover()
    {
        _hoveredMarkerIndex = null;
        if (_hoveredKey is null) return;
        _hoveredKey = null;
        ContentVisual.Send(new ChartEffectsMsg("hover", null, null));
        Avalonia.Controls.ToolTip.SetTip(this, null);
    }

    protected override void OnHoverExit() => ClearHover();

    protected override void ClearCommittedInteraction()
    {
        if (_pinnedIndex >= 0)
            SetPinned(-1);
    }

    /// <summary>
    /// World coordinates are rounded to integers (10.4 becomes 10) and the bars are scanned in
    /// order, so the first containing bar wins.
    /// </summary>
    ChartDatumKey? HitTest(double worldX, double worldY)
    {
        var px = (int)Math.Round(worldX);
        var py = (int)Math.Round(worldY);
        var bars = _layout.Bars;
        for (var i = 0; i < bars.Count; i++)
        {
            if (bars[i].WorldRect.Contains(px, py))
                return bars[i].Key;
        }

        return null;
    }

    /// <summary>
    /// Badges sit 16 world units below the plot top, centred on their bar. The hit radius is the
    /// clamped screen radius plus 8 px, converted to world units. Example: a radius of 9 at scale 2
    /// gives (9+8)/2 = 8.5. The nearest marker inside the radius wins, and ties keep the earlier
    /// one.
    /// </summary>
    int? MarkerHitTest(double worldX, double worldY)
    {
        var markers = PaneViewModel?.LineVerticalMarkers;
        if (markers is not { Count: > 0 } || Camera is not { Scale: > 0 } camera)
            return null;

        var markerBaselineY = _layout.WorldPlotRect.Top + 16;
        var screenRadius = ChartSpacing.ClampedBadgeScreenRadius(9, 4, 12, camera.Scale);
        var hitRadiusWorld = (screenRadius + 8) / camera.Scale;
        var best = -1;
        var bestDist = hitRadiusWorld;
        for (var i = 0; i < markers.Count; i++)
        {
            var barIndex = markers[i].Index;
            if ((uint)barIndex >= (uint)_layout.Bars.Count)
                continue;
            var barCenterX = (_layout.Bars[barIndex].WorldRect.Left
                              + _layout.Bars[barIndex].WorldRect.Right) / 2;
            var dx = barCenterX - worldX;
            var dy = markerBaselineY - worldY;
            var dist = Math.Sqrt(dx * dx + dy * dy);
            if (dist < bestDist)
            {
                bestDist = dist;
                best = i;
            }
        }

        return best < 0 ? null : best;
    }

    /// <summary>
    /// Returning false when no bar is hit leaves the press to the base class.
    /// </summary>
    protected override bool DispatchLeftPress(PointerPressedEventArgs e, double worldX, double worldY)
    {
        ChartDatumKey? hit = HitTest(worldX, worldY);
        if (hit is not { } h)
            return false;

        _pressCandidateKey = h;
        ContentLayer.ArmClick(worldX, worldY, ClickSlopWorldPx);
        return true;
    }

    /// <summary>
    /// Clicking the pinned bar unpins it; clicking any other bar moves the pin there.
    /// </summary>
    void HandleClick()
    {
        if (_pressCandidateKey is not { } h)
            return;
        _pressCandidateKey = null;

        SetPinned(h.Index == _pinnedIndex ? -1 : h.Index);
    }

    /// <summary>
    /// The pin key uses 0 as its first part and the bar index as its second. An index of -1 is also
    /// passed on to SetDraftSelected.
    /// </summary>
    void SetPinned(int index)
    {
        _pinnedIndex = index;
        ContentVisual.Send(index >= 0
            ? new ChartEffectsMsg("pin", PinSpec, new[] { new ChartDatumKey(0, index) })
            : new ChartEffectsMsg("pin", null, null));
        PaneViewModel?.SetDraftSelected(index);
    }

    /// <summary>
    /// Animates the camera to the whole plot rectangle; does nothing without a camera.
    /// </summary>
    public void FitToContent()
    {
        if (Camera is not { } camera)
            return;

        var plot = _layout.WorldPlotRect;
        camera.AnimateToBounds(
            new Rect(plot.Left, plot.Top, plot.Width, plot.Height));
    }

    /// <summary>
    /// Each bar's natural slot is 64 world units. Example: 10 bars give 640; with a plot width of
    /// 800 and a stretch of 1, the extra is 160.
    /// </summary>
    public void FitHorizontalStretchToViewport(ChartFrameView frame)
    {
        if (_layout.Bars.Count == 0 || Camera is not { Scale: > 0 } camera)
            return;

        const double barSlotWorld = 64;
        var naturalWidth = _layout.Bars.Count * barSlotWorld;
        var plot = _layout.WorldPlotRect;
        var extra = plot.Width - naturalWidth * frame.XStretchValue;
        frame.FitXStretchToViewport(extra, naturalWidth, camera, plot.Left);
    }
}
