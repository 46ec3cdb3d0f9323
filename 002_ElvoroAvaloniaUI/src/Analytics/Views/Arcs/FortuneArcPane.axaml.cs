using System;
using System.Collections.Generic;
using System.ComponentModel;
using Avalonia;
using Avalonia.Controls;
using Elvoro.AvaloniaUI.Analytics.Canvas;
using Elvoro.AvaloniaUI.Analytics.Canvas.Composition.Messages;
using Elvoro.AvaloniaUI.Analytics.Canvas.Composition.Support;
using Elvoro.AvaloniaUI.Analytics.Controls.Arcs;
using Elvoro.AvaloniaUI.Analytics.Views.Shared;
using Elvoro.AvaloniaUI.Analytics.ViewModels.StoryArcs;
using Elvoro.AvaloniaUI.Canvas;

namespace Elvoro.AvaloniaUI.Analytics.Views.Arcs;

/// <summary>
/// Fortune — story emotional state as a line across beats, drawn on the shared
/// <see cref="LineAreaChartPaneControl{TPane}"/> chart canvas.
/// </summary>
public partial class FortuneArcPane : LineAreaChartPaneControl<FortunePaneViewModel>
{
    /// <summary>
    /// An interactive pane: hover and pins follow the pointer.
    /// </summary>
    public FortuneArcPane() : base(interactive: true) { InitializeComponent(); BuildLayers(); }

    /// <summary>
    /// Only these properties force a batch rebuild; marker rules, scene grouping and x-stretch all
    /// change the built layout and geometry.
    /// </summary>
    protected override bool ShouldRebuild(PropertyChangedEventArgs e) => e.PropertyName is
        nameof(FortunePaneViewModel.LineVerticalMarkers)
        or nameof(FortunePaneViewModel.FortuneXAxisGroups)
        or nameof(FortunePaneViewModel.FortuneXStretch);

    private void BuildLayers()
    {
        var host = this.FindControl<Avalonia.Controls.Canvas>("RootCanvas")!;
        ComposeChartLayers(host);
    }

    protected override void OnLineAttached(FortunePaneViewModel vm)
    {
        // View commands are bound only while a line is attached and removed on detach, so the
        // frame toolbar never drives a fit against a detached pane.
        if (Frame is not null) Frame.ViewCommands = StandardViewCommands(FitToContent);
    }

    protected override void OnLineDetached(FortunePaneViewModel vm)
    {
        if (Frame is not null) Frame.ViewCommands = null;
    }

    protected override void RefreshThemeDerivedData(FortunePaneViewModel viewModel) => viewModel.RefreshThemeColors();

    /// <summary>
    /// An absent point list is treated as empty, which clears any pin or hover and skips auto-fit.
    /// </summary>
    protected override void BuildBatch(FortunePaneViewModel vm)
    {
        IReadOnlyList<LineDatumSpec> points = vm.LinePoints ?? [];
        // Set before the build so hit-testing and drawing use the same marker radius as the new
        // batch.
        MarkerRadius = 9.5;
        var built = ArcLineBatchBuilder.Build(points, vm.OverlayLinePoints, CreatePaletteMessage(), vm.LineVerticalMarkers, vm.LineExtraYRangeValues, vm.OverlayLabel, vm.FortuneXStretch, LineXAxisSpanSpecs.From(vm.FortuneXAxisGroups));
        Layout = built.Layout;
        ContentVisual.Send(built.Batch);

        // Drop a pin or hover whose datum went away; otherwise refresh the pin position after the build.
        if ((PinnedIndex >= 0 && (points.Count == 0 || PinnedIndex >= points.Count))) SetPinned(-1); else RefreshPinPosition();
        // A hover keyed to an index past the new point list would point at a datum that no longer
        // exists, so it is cleared rather than kept.
        if (HoveredKey is { } hovered && (points.Count == 0 || hovered.Index >= points.Count)) ClearHover();

        // Auto-frame on a line load; later rebuilds keep the user's zoom/pan.
        if (points.Count > 0) RequestInitialAutoFit(FitToContent);
    }

    protected override void OnHoverActive(int index, double worldX, double worldY)
    {
        ReportHoverPosition(worldX, worldY);
        PaneViewModel?.SetFortuneHover(index);
    }

    protected override void OnHoverInactive()
    {
        ClearHoverPosition();
        PaneViewModel?.SetFortuneHover(-1);
    }

    protected override void OnSelectionCommitted(int index) => PaneViewModel?.SetFortuneSelected(index);

    /// <summary>Fit the camera to the layout's <c>WorldPlotRect</c>, animated.</summary>
    private void FitToContent()
    {
        Camera? cam = Camera;
        if (cam is null) return;
        var r = Layout.WorldPlotRect;
        // Animates to the plot rectangle of the current layout, so it reflects the latest build.
        cam.AnimateToBounds(new Avalonia.Rect(r.Left, r.Top, r.Width, r.Height), 0.85);
    }
}
