/*
 * Renders the relationship arc as a line area chart, drawing into the RootCanvas layers composed
 * at construction. Each rebuild turns the view model's points, overlay, markers and axis groups
 * into one batch sent to the content visual, and keeps that batch's layout for camera fitting.
 * Hover and committed selection reach the view model only as point indices, with -1 meaning none.
 */
using System.Collections.Generic;
using System.ComponentModel;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Media;
using Elvoro.AvaloniaUI.Analytics.Canvas;
using Elvoro.AvaloniaUI.Analytics.Canvas.Composition.Messages;
using Elvoro.AvaloniaUI.Analytics.Canvas.Composition.Support;
using Elvoro.AvaloniaUI.Analytics.Controls.Arcs;
using Elvoro.AvaloniaUI.Analytics.ViewModels.StoryArcs;
using Elvoro.AvaloniaUI.Canvas;

namespace Elvoro.AvaloniaUI.Analytics.Views.Arcs;

/// <summary>
/// Peek view for the Relationship Arc: a line area chart for the pair of characters
/// picked in the toolbar.
/// </summary>
public partial class RelationshipPane : LineAreaChartPaneControl<RelationshipPaneViewModel>
{
    // InitializeComponent is emitted by the Avalonia name generator from the
    // x:Name="Frame" / x:Name="RootCanvas" declarations.

    public RelationshipPane() : base(interactive: true)
    {
        InitializeComponent();
        // Needs InitializeComponent first so that RootCanvas exists when the layers are composed.
        BuildLayers();
    }

    /// <summary>
    /// Only these three property names count as needing a rebuild here.
    /// </summary>
    protected override bool ShouldRebuild(PropertyChangedEventArgs e) => e.PropertyName is
        nameof(RelationshipPaneViewModel.LineVerticalMarkers) or
        nameof(RelationshipPaneViewModel.RelationshipXAxisGroups) or
        nameof(RelationshipPaneViewModel.RelationshipXStretch);

    private void BuildLayers()
    {
        var canvas = this.FindControl<Avalonia.Controls.Canvas>("RootCanvas")!;
        ComposeChartLayers(canvas);
    }

    protected override void OnLineAttached(RelationshipPaneViewModel vm)
    {
        // The standard view commands are bound to FitToContent only while a view model is
        // attached.
        if (Frame is { } f) f.ViewCommands = StandardViewCommands(FitToContent);
    }

    protected override void OnLineDetached(RelationshipPaneViewModel vm)
    {
        if (Frame is { } f) f.ViewCommands = null;
    }

    protected override void RefreshThemeDerivedData(RelationshipPaneViewModel viewModel) =>
        viewModel.RefreshThemeColors();

    protected override void BuildBatch(RelationshipPaneViewModel vm)
    {
        // A null point list is handled as empty, so no auto-fit is requested and any pin or hover
        // is dropped.
        IReadOnlyList<LineDatumSpec> points = vm.LinePoints ?? [];

        MarkerRadius = 9.5;
        var batch = ArcLineBatchBuilder.Build(points, vm.OverlayLinePoints, CreatePaletteMessage(),
            vm.LineVerticalMarkers, vm.LineExtraYRangeValues, vm.OverlayLabel,
            vm.RelationshipXStretch, LineXAxisSpanSpecs.From(vm.RelationshipXAxisGroups));
        // Stored before sending because FitToContent reads Layout.WorldPlotRect.
        Layout = batch.Layout;
        ContentVisual.Send(batch.Batch);

        // Drop the pinned / hovered keys when a rebuild leaves them out of range.
        if (PinnedIndex >= 0 && (points.Count == 0 || PinnedIndex >= points.Count))
            SetPinned(-1);
        // With 5 points, a hover on index 5 is past the last index (4) and is cleared.
        if (HoveredKey is { } hk && (points.Count == 0 || hk.Index >= points.Count))
            ClearHover();

        if (points.Count > 0) RequestInitialAutoFit(FitToContent);
    }

    protected override void OnHoverActive(int index, double worldX, double worldY)
    {
        ReportHoverPosition(worldX, worldY);
        // Pointer position goes to the base first, then the view model gets the point index.
        PaneViewModel?.SetRelationshipHover(index);
    }

    protected override void OnHoverInactive()
    {
        ClearHoverPosition();
        // -1 tells the view model that no point is hovered.
        PaneViewModel?.SetRelationshipHover(-1);
    }

    protected override void OnSelectionCommitted(int index) =>
        PaneViewModel?.SetRelationshipSelected(index);

    private void FitToContent()
    {
        // Without a camera there is nothing to move, so fitting does nothing.
        if (Camera is not { } camera) return;
        var r = Layout.WorldPlotRect;
        // The camera is moved over 0.85 to the world plot rectangle from the last batch.
        camera.AnimateToBounds(new Rect(r.Left, r.Top, r.Width, r.Height), 0.85);
    }
}
