/*
 * Draws a bar chart of the view model's frequency rows and turns pointer hover and presses into
 * chart effect messages, tooltips and tag peeks. BuildBatch runs when Rows changes. It stores the
 * layout and bar specs that the hit tests read, and drops any hover that no longer matches a bar.
 * Hover checks the row-label band first and then the bars, and a label hit clears bar hover. A
 * left press on a tag row's label or bar records that row and arms a click, and the click handler
 * opens the peek for it once.
 */
using System.Collections.Generic;
using System.ComponentModel;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Elvoro.AvaloniaUI.Analytics.Canvas;
using Elvoro.AvaloniaUI.Analytics.Canvas.Composition.Charts;
using Elvoro.AvaloniaUI.Analytics.Canvas.Composition.Messages;
using Elvoro.AvaloniaUI.Analytics.Canvas.Composition.Support;
using Elvoro.AvaloniaUI.Analytics.ViewModels.Presence;
using Elvoro.AvaloniaUI.Canvas;
using Elvoro.AvaloniaUI.Shared.Media;
using Elvoro.Rendering.Canvas.Composition.Support;
using Elvoro.VisualCore.Color;

namespace Elvoro.AvaloniaUI.Analytics.Views.Tags;

/// Horizontal frequency bars for the tag / referenced-note rows. Rebuilds on row data;
/// theme palette on resync.
public partial class TagFrequencyBarsPane : ChartPaneControl<FrequencyBarsPaneViewModel>
{
    /// <summary>
    /// Bar hover effect: a white 2-unit border with rounded corners, promoted, sent on the "hover"
    /// channel for the single bar under the cursor.
    /// </summary>
    private static readonly ItemEffectSpec HoverSpec = new(
        ScaleFromCenter: 1.0, ItemOpacity: 1.0, Overlay: null, BorderColor: RgbaColorAdapter.ToRgbaColor(Avalonia.Media.Colors.White),
        BorderFill: null, BorderWidth: 2.0, CornerRadius: 3.0, GlowColor: null, GlowBlur: 0.0,
        GlowSpread: 0.0, FadeInMs: 0, Promote: true);

    /// <summary>
    /// Label hover effect has no border or glow and only promotes the item; it is sent on the
    /// "label-hover" channel with key column -1.
    /// </summary>
    private static readonly ItemEffectSpec LabelHoverSpec = new(
        ScaleFromCenter: 1.0, ItemOpacity: 1.0, Overlay: null, BorderColor: null,
        BorderFill: null, BorderWidth: 0.0, CornerRadius: 0.0, GlowColor: null, GlowBlur: 0.0,
        GlowSpread: 0.0, FadeInMs: 0, Promote: true);

    /// <summary>
    /// -1 means no label is highlighted; UpdateLabelHover compares against it so an unchanged
    /// target sends no message.
    /// </summary>
    private int _hoveredLabelIndex = -1;

    /// <summary>
    /// Bar specs from the last build, indexed by ChartDatumKey.Index to build tooltip text.
    /// </summary>
    private IReadOnlyList<BarDatumSpec> _bars = [];
    private ChartDatumKey? _hoveredKey;
    private BarChartGeometry.Layout _layout;
    /// <summary>
    /// Row captured by DispatchLeftPress and consumed by OnBarClicked; -1 means no click is armed.
    /// </summary>
    private int _pressedRowIndex = -1;

    public TagFrequencyBarsPane() : base(static () => new BarChart(), interactive: true)
    {
        InitializeComponent();
        BuildLayers();
    }

    private void BuildLayers()
    {
        var canvas = this.FindControl<Avalonia.Controls.Canvas>("RootCanvas")!;
        ComposeChartLayers(canvas);
    }

    protected override void OnProducerAttached(FrequencyBarsPaneViewModel vm)
    {
        // The handlers capture vm, so they act on the producer attached at this point.
        Hover = (worldX, worldY) => HandleHover(vm, worldX, worldY);
        ContentLayer.Click = () => OnBarClicked(vm);
        CameraOverlay.ViewCommands = StandardViewCommands(FitToContent);
    }

    protected override void OnProducerDetached(FrequencyBarsPaneViewModel vm)
    {
        CameraOverlay.ViewCommands = null;
        _hoveredLabelIndex = -1;
        _pressedRowIndex = -1;
    }

    protected override bool ShouldRebuild(PropertyChangedEventArgs e)
        => e.PropertyName == nameof(FrequencyBarsPaneViewModel.Rows);

    protected override void BuildBatch(FrequencyBarsPaneViewModel vm)
    {
        var built = FrequencyBarBatchBuilder.Build(vm.Rows, vm.UseBeatCount, CreatePaletteMessage(), CanvasFontFamily);
        _layout = built.Layout;
        // Only the first series is kept; a batch with no series leaves an empty list, so tooltip
        // lookups find nothing.
        _bars = built.Batch.Series.Count > 0 ? built.Batch.Series[0].Bars : [];
        ContentVisual.Send(built.Batch);
        // If the rows shrank and the hovered bar is gone, its effect and tooltip are cleared so
        // they don't linger on a stale key.
        if (_hoveredKey is { } hovered && !ContainsKey(_layout.Bars, hovered))
        {
            _hoveredKey = null;
            ContentVisual.Send(new ChartEffectsMsg("hover", Spec: null, Ids: null));
            ToolTip.SetTip(this, null);
        }

        if (!IsTagRow(vm, _hoveredLabelIndex)) UpdateLabelHover(-1);
        // A theme resync keeps the current camera; any other rebuild refits once the new layout
        // exists.
        if (!IsThemeResync) RequestDeferredFit(FitToContent);
    }

    /// <summary>
    /// True when <paramref name="rowIndex"/> names a row of the current list that stands for a
    /// tag; note-reference rows and indices outside the list are not tag rows.
    /// </summary>
    private static bool IsTagRow(FrequencyBarsPaneViewModel vm, int rowIndex) =>
        (uint)rowIndex < (uint)vm.Rows.Length && vm.Rows[rowIndex].TagId is not null;

    private static bool ContainsKey(IReadOnlyList<BarChartGeometry.BarGeometry> bars, ChartDatumKey key)
    {
        for (var i = 0; i < bars.Count; i++)
            if (bars[i].Key.Equals(key)) return true;

        return false;
    }

    private void HandleHover(FrequencyBarsPaneViewModel vm, double worldX, double worldY)
    {
        var tagRow = HitTestRowLabel(worldX, worldY);
        var key = HitTestBar(worldX, worldY);
        var labelTarget = IsTagRow(vm, tagRow) ? tagRow : -1;
        // A bar shows the hand cursor only when its row is a tag row.
        var isPeekable = key is { } t && IsTagRow(vm, t.Index);
        Cursor = labelTarget >= 0 || isPeekable ? new Cursor(StandardCursorType.Hand) : Cursor.Default;
        UpdateLabelHover(labelTarget);
        // This tests tagRow, not labelTarget, so a note-reference label still shows its name
        // tooltip and suppresses bar hover, even though it gets no highlight.
        if (tagRow >= 0)
        {
            if (_hoveredKey is not null)
            {
                _hoveredKey = null;
                ContentVisual.Send(new ChartEffectsMsg("hover", Spec: null, Ids: null));
            }

            ToolTip.SetTip(this, tagRow < vm.Rows.Length ? vm.Rows[tagRow].Name : null);
            return;
        }

        // Nullable equality: moving within the same bar, or staying off every bar, sends nothing.
        if (key == _hoveredKey) return;

        _hoveredKey = key;

        if (key is not null)
        {
            var k = key.Value;
            ContentVisual.Send(new ChartEffectsMsg("hover", HoverSpec, new[] { k }));
            var bars = _bars;
            // Guards against a layout key beyond the stored bar specs.
            var bar = k.Index < bars.Count ? bars[k.Index] : (BarDatumSpec?)null;
            ToolTip.SetTip(this,
                bar is { } b ? $"{b.Label} · {b.Detail}" : null);
        }
        else
        {
            ContentVisual.Send(new ChartEffectsMsg("hover", Spec: null, Ids: null));
            ToolTip.SetTip(this, null);
        }
    }

    /// The row index whose tag-name label band covers the cursor, or -1; each row gets one
    /// whole-line target.
    private int HitTestRowLabel(double worldX, double worldY)
    {
        // The label band spans world x 14 to 170, independent of the bar geometry.
        const double bandLeft = 14;
        const double bandRight = bandLeft + 156;
        if (worldX < bandLeft || worldX > bandRight) return -1;

        var bars = _layout.Bars;
        for (var i = 0; i < bars.Count; i++)
        {
            var rect = bars[i].WorldRect;
            var centerY = (rect.Top + rect.Bottom) / 2.0;
            // Each row's target is 26 units tall around its bar's centre, e.g. a bar from y 40 to
            // 60 is hit for y 37 to 63; the first matching bar wins.
            if (worldY < centerY - 13 || worldY > centerY + 13) continue;

            return bars[i].Key.Index;
        }

        return -1;
    }

    private void UpdateLabelHover(int rowIndex)
    {
        if (_hoveredLabelIndex == rowIndex) return;

        _hoveredLabelIndex = rowIndex;
        ContentVisual.Send(rowIndex >= 0
            ? new ChartEffectsMsg("label-hover", LabelHoverSpec, new[] { new ChartDatumKey(-1, rowIndex) })
            : new ChartEffectsMsg("label-hover", Spec: null, Ids: null));
    }

    private ChartDatumKey? HitTestBar(double worldX, double worldY)
    {
        // Math.Round rounds midpoints to even, e.g. 10.5 becomes 10 and 11.5 becomes 12, before
        // the integer Contains test.
        var x = (int)System.Math.Round(worldX);
        var y = (int)System.Math.Round(worldY);
        var bars = _layout.Bars;
        for (var i = 0; i < bars.Count; i++)
            if (bars[i].WorldRect.Contains(x, y))
                return bars[i].Key;

        return null;
    }

    // A row's name (or its bar) is the press target; the press arms a click.
    protected override bool DispatchLeftPress(PointerPressedEventArgs e, double worldX, double worldY)
    {
        if (PaneViewModel is not { } vm) return false;

        var rowIndex = HitTestRowLabel(worldX, worldY);
        // A label hit takes precedence; the bar is tested only outside the label band.
        if (rowIndex < 0)
        {
            if (HitTestBar(worldX, worldY) is not { } key) return false;
            rowIndex = key.Index;
        }

        // Presses on note-reference rows are not consumed.
        if (!IsTagRow(vm, rowIndex)) return false;

        _pressedRowIndex = rowIndex;
        ContentLayer.ArmClick(worldX, worldY, 4.0);
        return true;
    }

    private void OnBarClicked(FrequencyBarsPaneViewModel vm)
    {
        // A click that arrives without an armed press does nothing.
        if (_pressedRowIndex < 0) return;

        var index = _pressedRowIndex;
        // Resetting before the call means a repeated click cannot reopen the peek.
        _pressedRowIndex = -1;
        vm.OpenTagPeek(index);
    }

    private void FitToContent()
    {
        // With no camera attached, the fit is skipped.
        if (Camera is not { } camera) return;
        var plot = _layout.WorldPlotRect;
        camera.AnimateToBounds(new Rect(plot.Left, plot.Top, plot.Width, plot.Height));
    }

    protected override void OnHoverExit()
    {
        Cursor = Cursor.Default;
        UpdateLabelHover(-1);
        // The tooltip is cleared in both cases; the hover effect message is sent only if a bar was
        // hovered.
        if (_hoveredKey is null)
        {
            ToolTip.SetTip(this, null);
            return;
        }

        _hoveredKey = null;
        ContentVisual.Send(new ChartEffectsMsg("hover", Spec: null, Ids: null));
        ToolTip.SetTip(this, null);
    }
}
