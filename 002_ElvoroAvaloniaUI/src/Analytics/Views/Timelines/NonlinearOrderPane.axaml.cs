/*
 * Connects a dual-axis crossing chart to its view model. BuildBatch takes a render message from
 * the view model, computes hit-test geometry from it, sends it to the composition visual,
 * reapplies the current selection and requests an initial fit. A left press records a candidate
 * scene index and whether a label was hit, then arms a click. When the click completes, a label
 * press opens that scene and any other press selects it and pushes a selection effect. Hover,
 * clicks and fitting all read _layout, so it must be recomputed before they run.
 */
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Input;
using Elvoro.AvaloniaUI.Analytics.Canvas;
using Elvoro.AvaloniaUI.Analytics.Canvas.Composition.Charts;
using Elvoro.AvaloniaUI.Analytics.Canvas.Composition.Messages;
using Elvoro.AvaloniaUI.Analytics.Canvas.Composition.Support;
using Elvoro.AvaloniaUI.Analytics.Controls.Framework;
using Elvoro.AvaloniaUI.Analytics.ViewModels.Timelines;
using Elvoro.AvaloniaUI.Canvas;
using Elvoro.AvaloniaUI.Canvas.Composition.Support;
using Elvoro.AvaloniaUI.Shared.Media;
using Elvoro.Rendering.Canvas.Composition.Support;

namespace Elvoro.AvaloniaUI.Analytics.Views.Timelines;

/// <summary>
/// Composition-backed Narrative-vs-Chronological comparison. The two ranks
/// draw sibling shafts and each scene is one connected line between them.
/// </summary>
public partial class NonlinearOrderPane : ChartPaneControl<NonlinearOrderPaneViewModel>
{
    /// <summary>
    /// Each spec keeps ScaleFromCenter at 1.0. The specs are sent on separate effect channels:
    /// "selection", "hover" and "label-hover".
    /// </summary>
    private static readonly ItemEffectSpec SelectionSpec = new(ScaleFromCenter: 1.0);
    private static readonly ItemEffectSpec HoverSpec = new(ScaleFromCenter: 1.0);
    private static readonly ItemEffectSpec LabelHoverSpec = new(ScaleFromCenter: 1.0);

    /// <summary>
    /// Placeholder with default bounds and empty lists, replaced in BuildBatch by geometry computed
    /// from the first message.
    /// </summary>
    private DualAxisCrossingChartLayout _layout =
        new(default, default, [], [], "Narrative", "Chronological");
    /// <summary>
    /// -1 means no press is armed, and HandleClick ignores clicks while it is negative. The flag
    /// below decides between opening and selecting.
    /// </summary>
    private int _pressCandidate = -1;
    private bool _pressWasLabel;

    public NonlinearOrderPane()
        : base(() => new DualAxisCrossingChart(), true)
    {
        InitializeComponent();
        ComposeChartLayers(RootCanvas);
    }

    protected override void BuildBatch(NonlinearOrderPaneViewModel viewModel)
    {
        var msg = viewModel.BuildBatch(AnalyticsPalette.SeriesPrimary().ToRgbaColor());
        // The geometry comes from the same message sent to the visual, so hit tests line up with
        // what is drawn.
        _layout = DualAxisCrossingChartGeometry.Compute(msg);
        ContentVisual.Send(msg);
        // Reapplies the view model's current selection to the newly sent content.
        PushSelection(viewModel);
        RequestInitialAutoFit(FitToContent);
    }

    protected override void OnProducerAttached(NonlinearOrderPaneViewModel viewModel)
    {
        Hover = HandleHover;
        ContentLayer.Click = HandleClick;
    }

    protected override void OnProducerDetached(NonlinearOrderPaneViewModel viewModel)
    {
        // Resets press state and the cursor, detaches the click handler, and clears the
        // label-hover and selection effects.
        _pressCandidate = -1;
        _pressWasLabel = false;
        Cursor = Cursor.Default;
        ContentLayer.Click = null;
        ContentVisual.Send(new ChartEffectsMsg("label-hover", null));
        ContentVisual.Send(new ChartEffectsMsg("selection", null));
    }

    protected override bool DispatchLeftPress(PointerPressedEventArgs e, double worldX, double worldY)
    {
        // Labels are tested before items, so a press on a label opens the scene instead of
        // selecting it.
        var label = DualAxisCrossingChartGeometry.HitTestLabel(_layout, worldX, worldY);
        if (label is { } labelKey)
        {
            _pressCandidate = labelKey.Series;
            _pressWasLabel = true;
            ContentLayer.ArmClick(worldX, worldY, 8d);
            return true;
        }

        // When nothing is hit, the method returns false and does not claim the press.
        if (HitTest(worldX, worldY) is not { } hit)
            return false;

        _pressCandidate = hit.Series;
        _pressWasLabel = false;
        ContentLayer.ArmClick(worldX, worldY, 8d);
        return true;
    }

    protected override void ClearCommittedInteraction()
    {
        ClearCrossingSelection();
    }

    private void HandleClick()
    {
        if (_pressCandidate < 0 ||
            PaneViewModel is not { } viewModel)
        {
            return;
        }

        // Copies the pending values and resets them first, so a later click cannot reuse this
        // candidate.
        var index = _pressCandidate;
        var wasLabel = _pressWasLabel;
        _pressCandidate = -1;
        _pressWasLabel = false;
        if (wasLabel)
            viewModel.OpenSceneAt(index);
        else
        {
            viewModel.SelectScene(index);
            PushSelection(viewModel);
        }
    }

    private void ClearCrossingSelection()
    {
        // Only acts when something is selected. Selecting index -1 clears the selection in the
        // view model.
        if (PaneViewModel is not { HasSelection: true } viewModel)
            return;
        viewModel.SelectScene(-1);
        PushSelection(viewModel);
    }

    private void HandleHover(double worldX, double worldY)
    {
        var label = DualAxisCrossingChartGeometry.HitTestLabel(_layout, worldX, worldY);
        // A hand cursor shows only while the pointer is over a label.
        Cursor = label is null ? Cursor.Default : new Cursor(StandardCursorType.Hand);
        ContentVisual.Send(new ChartEffectsMsg(
            "label-hover",
            label is null ? null : LabelHoverSpec,
            label is null ? null : [label.Value]));
        if (label is not null)
        {
            // Item hover is cleared while over a label, so the two highlights never show together.
            ContentVisual.Send(new ChartEffectsMsg("hover", null));
            return;
        }

        var key = HitTest(worldX, worldY);
        ContentVisual.Send(new ChartEffectsMsg(
            "hover",
            key is null ? null : HoverSpec,
            key is null ? null : [key.Value]));
    }

    private void PushSelection(NonlinearOrderPaneViewModel viewModel)
    {
        // The selected index becomes the series with datum 0. For example, SelectedIndex 3 gives
        // key (3, 0), while a negative index falls through to the clearing branch.
        IReadOnlyList<ChartDatumKey>? keys = viewModel.HasSelection
            ? [new ChartDatumKey(viewModel.SelectedIndex, 0)]
            : null;
        if (keys is { Count: > 0 } && keys[0].Series >= 0)
            ContentVisual.Send(new ChartEffectsMsg("selection", SelectionSpec, keys));
        else
            ContentVisual.Send(new ChartEffectsMsg("selection", null));
    }

    private ChartDatumKey? HitTest(double worldX, double worldY)
        => DualAxisCrossingChartGeometry.HitTest(_layout, worldX, worldY, 8d);

    private void FitToContent()
    {
        var bounds = _layout.WorldBounds;
        // Does nothing when there is no camera. Otherwise it converts the layout's world bounds
        // into an Avalonia Rect and passes 0.85 to the animation.
        Camera?.AnimateToBounds(
            new Avalonia.Rect(bounds.Left, bounds.Top, bounds.Width, bounds.Height),
            0.85);
    }
}
