/*
 * Draws a draft's word counts as an interactive line or area chart and keeps the tooltip, pinned
 * point and selection in step with the view model. BuildBatch turns each draft point into a bar
 * spec, hands both lists to DraftBatchBuilder, then stores the returned layout and sends the batch
 * to the content visual. The stored Layout is what FitToContent later zooms to. Hover and
 * selection callbacks read or update the same view model's points by index.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.Markup.Xaml;
using Elvoro.AvaloniaUI.Analytics.Canvas.Composition.Messages;
using Elvoro.AvaloniaUI.Analytics.Canvas.Composition.Support;
using Elvoro.AvaloniaUI.Analytics.ViewModels.Draft;
using Elvoro.VisualCore.Color;

namespace Elvoro.AvaloniaUI.Analytics.Views.Draft;

public partial class DraftLineChartPane : Canvas.LineAreaChartPaneControl<DraftOverviewPaneViewModel>
{
    public DraftLineChartPane() : base(interactive: true)
    {
        // InitializeComponent must run first so that FindControl can locate the named root canvas
        // that the chart layers are built into.
        InitializeComponent();
        var contentHost = this.FindControl<Avalonia.Controls.Canvas>("RootCanvas")!;
        ComposeChartLayers(contentHost);
    }

    protected override void RefreshThemeDerivedData(DraftOverviewPaneViewModel viewModel)
    {
        viewModel.RefreshThemeColors();
    }

    protected override void BuildBatch(DraftOverviewPaneViewModel vm)
    {
        // A null point list is handled as empty, so no bars are built and any pinned index is
        // cleared below.
        var points = vm.DraftPoints ?? System.Array.Empty<Canvas.Composition.Messages.LineDatumSpec>();
        var primary = Controls.Framework.AnalyticsPalette.SeriesPrimary();
        var bars = new Canvas.Composition.Messages.BarDatumSpec[points.Count];
        for (int i = 0; i < points.Count; i++)
        {
            var point = points[i];
            // A missing value counts as zero, so 1234 shows as "1,234 words" in an English culture
            // and a null shows as "0 words".
            var value = point.Value ?? 0;
            // A missing label becomes empty and a missing marker colour falls back to the
            // palette's primary series colour.
            bars[i] = new Canvas.Composition.Messages.BarDatumSpec(
                point.Label ?? string.Empty,
                value,
                point.MarkerColor ?? Elvoro.AvaloniaUI.Shared.Media.RgbaColorAdapter.ToRgbaColor(primary),
                $"{value:N0} words");
        }

        MarkerRadius = 8.5;
        var build = DraftBatchBuilder.Build(
            points,
            bars,
            CreatePaletteMessage(),
            vm.LineVerticalMarkers,
            Controls.Arcs.LineXAxisSpanSpecs.From(vm.DraftXAxisGroups),
            vm.DraftXStretch,
            vm.ShowBarCategoryLabels,
            CanvasFontFamily);
        // Layout is stored here because FitToContent later reads its world plot rectangle.
        Layout = build.Item2.Layout;
        ContentVisual.Send(build.Item2.Batch);
        // The pin is dropped when the new data no longer holds that index; for example, a pin at 5
        // with only 3 points resets to -1.
        if (PinnedIndex >= 0 && (points.Count == 0 || PinnedIndex >= points.Count))
            SetPinned(-1);

        // Auto-fit is requested only for the line style and only when there are points to frame.
        if (vm.ChartStyle == ChartStyle.Line && points.Count > 0)
            RequestInitialAutoFit(FitToContent);
    }

    protected override IReadOnlyList<int> FocusPointIndices(
        DraftOverviewPaneViewModel vm,
        IReadOnlyList<Guid> sceneIds)
        => vm.PointIndicesForScenes(sceneIds);

    protected override void OnHoverActive(int index, double worldX, double worldY)
    {
        var points = PaneViewModel?.DraftPoints;
        // The tooltip is shown only while the index falls inside the current points, and is
        // cleared otherwise.
        ToolTip.SetTip(this, points is not null && index < points.Count
            ? $"{points[index].Label} · {points[index].Value:N0} words"
            : null);
    }

    protected override void OnHoverInactive() => ToolTip.SetTip(this, null);

    protected override void OnSelectionCommitted(int index)
        => PaneViewModel?.SetDraftSelected(index);

    /// <summary>Fits the entire draft line spine into the viewport.</summary>
    public void FitToContent()
    {
        var cam = Camera;
        // Without a camera there is no viewport to fit, so the call does nothing.
        if (cam is null)
            return;

        var wb = Layout.WorldPlotRect;
        cam.AnimateToBounds(new Avalonia.Rect(wb.Left, wb.Top, wb.Width, wb.Height), 0.85);
    }

    /// <summary>Fits the viewport's horizontal zoom to the slot stretch.</summary>
    public void FitHorizontalStretchToViewport(Views.Shared.ChartFrameView frame)
        => ApplyHorizontalStretchFit(frame);
}
