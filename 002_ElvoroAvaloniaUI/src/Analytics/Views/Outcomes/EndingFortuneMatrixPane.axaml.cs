/*
 * Draws an ending-by-row matrix in a grid chart and turns pointer input over it into highlights,
 * tooltips, tag peeks and a details flyout. When the view model's Rows or ColumnTitles change,
 * BuildBatch turns the rows into one batch, computes the grid geometry into _layout, and lays out
 * relationship name links over their row labels before sending everything to the content visual.
 * The hover and press handlers hit-test against that stored _layout and _rowLabelLinkPairs, so
 * both must describe the batch that was last sent. A left press records what was hit in the
 * _pressed fields and arms a click, and OnMatrixClicked later reads and clears them. The hover
 * fields remember what is highlighted, so effect messages go out only when that changes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Media;
using Elvoro.AvaloniaUI.Analytics.Canvas.Composition.Charts;
using Elvoro.AvaloniaUI.Analytics.Canvas.Composition.Messages;
using Elvoro.AvaloniaUI.Analytics.Canvas.Composition.Support;
using Elvoro.AvaloniaUI.Analytics.ViewModels.Outcomes;
using Elvoro.AvaloniaUI.Canvas;
using Elvoro.AvaloniaUI.Canvas.Composition.Support;
using Elvoro.AvaloniaUI.Shared.Media;
using Elvoro.AvaloniaUI.Analytics.Canvas;
using Elvoro.AvaloniaUI.Analytics.Controls.Framework;
using Elvoro.AvaloniaUI.Workspace.Rendering.Core;
using Elvoro.Core.Ids;
using Elvoro.Rendering.Canvas.Composition.Messages;
using Elvoro.Rendering.Canvas.Composition.Support;
using Elvoro.VisualCore.Color;
using Elvoro.VisualCore.Geometry;
using Point = Avalonia.Point;

namespace Elvoro.AvaloniaUI.Analytics.Views.Outcomes;

/// <summary>
/// Ending-versus-fortune matrix. Each row is a relationship or a tagged entity, and
/// each cell is its per-ending net fortune change.
/// </summary>
public partial class EndingFortuneMatrixPane : ChartPaneControl<EndingFortunePaneViewModel>
{
    /// <summary>
    /// Effect sent on the "hover" channel for the single hovered cell; its one colour argument is
    /// white.
    /// </summary>
    private static readonly ItemEffectSpec HoverSpec = new(1, 1, null, RgbaColorAdapter.ToRgbaColor(Colors.White), null, 2, 2);
    /// <summary>
    /// Keys last sent as the hover effect; empty means no hover effect is showing, which lets the
    /// clear paths skip a redundant clear message.
    /// </summary>
    private IReadOnlyList<ChartDatumKey> _hoveredKeys = Array.Empty<ChartDatumKey>();
    /// <summary>
    /// Compared against each new hit so that hovering the same cell again sends nothing.
    /// </summary>
    private (int Series, int Index)? _hoveredCell;
    /// <summary>
    /// Rebuilt on every BuildBatch and read by HitTestRelationshipLink, so the hit rectangles match
    /// the links that were drawn.
    /// </summary>
    private IReadOnlyList<GridRowLabelLinkPairSpec> _rowLabelLinkPairs = Array.Empty<GridRowLabelLinkPairSpec>();
    /// <summary>
    /// -1 in both fields means no link is hovered; the ordinal is 0 for the source name and 1 for
    /// the target name.
    /// </summary>
    private int _hoveredRelationshipRow = -1;
    private int _hoveredRelationshipLinkOrdinal = -1;
    private int? _hoveredTagRowLabel;
    /// <summary>
    /// Padding handed to the camera when fitting the plot with top alignment.
    /// </summary>
    private const double TopAlignFitPaddingWorldPx = 10;

    /// <summary>
    /// Geometry from the last build; ClearGrid replaces it with an empty layout so that every hit
    /// test then returns null.
    /// </summary>
    private GridChartGeometry.Layout _layout;
    /// <summary>
    /// A successful press sets one of the cell, tag id or row-label fields and clears the others;
    /// OnMatrixClicked consumes whichever is set.
    /// </summary>
    private (int Series, int Index)? _pressedCell;
    private TagId? _pressedTagId;
    private int _pressedRowLabelIndex = -1;
    /// <summary>
    /// Screen position captured at press time, so the cell flyout opens where the press happened.
    /// </summary>
    private Point _pressedScreenPoint;
    /// <summary>
    /// Shared by the popover anchor; setting its X and Y moves the anchor without replacing the
    /// transform.
    /// </summary>
    private readonly TranslateTransform _cellPopoverAnchorTransform = new();
    private Border? _cellPopoverAnchor;

    public EndingFortuneMatrixPane()
        : base(() => new GridChart(), interactive: true)
    {
        // Must run before BuildLayers, which looks up controls that are only present once the
        // AXAML is loaded.
        InitializeComponent();
        BuildLayers();
    }

    /// <summary>
    /// Shared analytics positive-impact palette token.
    /// </summary>
    private static Color PositiveColor => AnalyticsPalette.Positive();

    private void BuildLayers()
    {
        // The null-forgiving operator assumes RootCanvas is declared in the AXAML.
        var root = this.FindControl<Avalonia.Controls.Canvas>("RootCanvas")!;
        ComposeChartLayers(root);

        // Cell-cluster flyout anchor — assigned even if AXAML lookup misses (runtime layout edits / compile timing).
        _cellPopoverAnchor = this.FindControl<Border>("CellPopoverAnchor");
        // Attaching the shared transform here lets OnMatrixClicked reposition the flyout anchor by
        // changing only X and Y.
        _cellPopoverAnchor!.RenderTransform = _cellPopoverAnchorTransform;
    }

    protected override void OnProducerAttached(EndingFortunePaneViewModel vm)
    {
        // Each closure captures the attached view model, so hover and click act on the model that
        // was current when it was attached.
        Hover = (worldX, worldY) => HandleHover(vm, worldX, worldY);
        ContentLayer.Click = () => OnMatrixClicked(vm);
        CameraOverlay.ViewCommands = StandardViewCommands(FitToContent);
    }

    protected override void OnProducerDetached(EndingFortunePaneViewModel vm)
    {
        // Resets press and label-hover state so nothing recorded for this view model is acted on
        // after it is detached.
        CameraOverlay.ViewCommands = null;
        _pressedCell = null;
        _pressedRowLabelIndex = -1;
        _pressedTagId = null;
        _hoveredTagRowLabel = null;
        ClearRelationshipLinkHover();
    }

    /// <summary>
    /// Only a change to Rows or ColumnTitles answers true; every other property change returns
    /// false here.
    /// </summary>
    protected override bool ShouldRebuild(PropertyChangedEventArgs e) =>
        e.PropertyName is nameof(EndingFortunePaneViewModel.Rows) or nameof(EndingFortunePaneViewModel.ColumnTitles);

    protected override void BuildBatch(EndingFortunePaneViewModel vm)
    {
        var rows = vm.Rows;
        // With no rows the grid is emptied and the method returns before building or fitting
        // anything.
        if (rows.Length == 0)
        {
            ClearGrid();
            return;
        }

        var columnTitles = vm.ColumnTitles;

        var metricCaption = vm.MetricLabel;
        // Relationship rows pass an empty label because their names are drawn as link pairs. The
        // row colour is parsed from ColorHex, with PositiveColor as the fallback argument.
        var batch = OutcomeGridBatchBuilder.Build(
            rows.Select(row => new OutcomeGridBatchRow(
                row.RelationshipNames == null ? row.Label : string.Empty,
                RgbaColorAdapter.ToRgbaColor(BrushCache.ParseColor(row.ColorHex, PositiveColor)),
                row.ColumnValues)).ToArray(),
            columnTitles,
            metricCaption,
            CreatePaletteMessage());
        // The geometry comes from the same batch contents that are drawn, so the label rectangles
        // used below line up with what is on screen.
        _layout = GridChartGeometry.Compute(
            batch.RowLabels, batch.ColumnLabels, batch.Cells,
            batch.HeaderCaption, batch.Metrics);
        // Link layout needs the computed label rectangles, so it runs after Compute, and the batch
        // is then copied with the pairs attached.
        _rowLabelLinkPairs = BuildRelationshipLabelLinks(rows, _layout.RowLabels);
        batch = batch with { RowLabelLinkPairs = _rowLabelLinkPairs };

        ContentVisual.Send(batch);
        // Row indices from the previous batch may point at different rows now, so stale label and
        // link highlights are cleared.
        ClearTagRowLabelHover();
        ClearRelationshipLinkHover();

        // During a theme resync the camera is left where it is; otherwise a fit is requested after
        // the rebuild.
        if (!IsThemeResync)
            RequestDeferredFit(FitToContent);
    }

    /// <summary>
    /// Lays out the relationship's two participants inside the existing row-label
    /// pill. Long names share the available width equally, preserving the
    /// left-to-right source → target relationship order.
    /// </summary>
    private IReadOnlyList<GridRowLabelLinkPairSpec> BuildRelationshipLabelLinks(
        IReadOnlyList<EndingFortuneRowVm> rows,
        IReadOnlyList<GridChartGeometry.HeaderGeometry> labels)
    {
        // The font is disposed when the method returns. It measures with the canvas's base
        // typeface at 11.5, the size the link widths are computed for.
        using var font = new SkiaSharp.SKFont(FallbackTextDrawer.ResolveBaseTypeface(CanvasFontFamily), 11.5f, 1f, 0f);
        var pairs = new List<GridRowLabelLinkPairSpec>();
        var connectorWidth = font.MeasureText(" → ");
        // Stops at the shorter of the two lists, so rows without a laid-out label get no links.
        for (int row = 0; row < rows.Count && row < labels.Count; row++)
        {
            // Only rows that carry both a relationship id pair and its names get links; all others
            // keep their plain label.
            if (rows[row].RelationshipPair is not { } ids ||
                rows[row].RelationshipNames is not { } names) continue;
            var labelRect = labels[row].WorldRect;
            // The names start after the pill's 9-unit lead inset plus a 6-unit gap.
            var left = labelRect.Left + 9 /* pill lead insets */ + 6 /* inner gap before connector */;
            // Each name gets half of what is left after the connector, clamped at zero. Example:
            // label spans 0–215 and the connector measures 15, so left is 15 and each side gets
            // (215−15−15)/2 = 92.5.
            var available = Math.Max(0, labelRect.Right - left - connectorWidth) / 2;
            var sourceWidth = available;
            var targetWidth = available;
            var sourcePrimary = font.MeasureText(names.From);
            var targetPrimary = font.MeasureText(names.To);
            // A source shorter than its half gives its slack to the target; otherwise a short
            // target gives its slack to the source. Example: available 92.5 and source 40 gives
            // source 40 and target 145.
            if (sourcePrimary < available)
            {
                sourceWidth = sourcePrimary;
                targetWidth += available - sourcePrimary;
            }
            else if (targetPrimary < available)
            {
                targetWidth = targetPrimary;
                sourceWidth += available - targetPrimary;
            }
            // Names are trimmed to their allotted widths, and the hit rectangles use the trimmed
            // widths. Positions still use the allotted width, so the connector starts right after
            // the source's share.
            var sourceText = FitMeasuredText(font, names.From, sourceWidth);
            var targetText = FitMeasuredText(font, names.To, targetWidth);
            var sourceFittedWidth = font.MeasureText(sourceText);
            var targetFittedWidth = font.MeasureText(targetText);
            var connectorLeft = left + sourceWidth;
            var targetLeft = connectorLeft + connectorWidth;
            pairs.Add(new GridRowLabelLinkPairSpec(
                row,
                ids.From.Value,
                sourceText,
                LinkRect(left, sourceFittedWidth, labelRect),
                " → ",
                LinkRect(connectorLeft, connectorWidth, labelRect),
                ids.To.Value,
                targetText,
                LinkRect(targetLeft, targetFittedWidth, labelRect)));
        }
        return pairs;
    }

    private static string FitMeasuredText(
        SkiaSharp.SKFont font, string text, double availableWidth)
    {
        // A zero or negative width, or one too narrow even for the ellipsis, yields an empty
        // string.
        if (availableWidth <= 0) return string.Empty;
        if (font.MeasureText(text) <= availableWidth) return text;
        if (font.MeasureText("…") > availableWidth) return string.Empty;

        // Binary search for the longest prefix that still fits with the ellipsis appended. Length
        // 0 is known to fit, because the ellipsis alone fit above.
        var low = 0;
        var high = text.Length;
        while (low < high)
        {
            // Rounding middle up makes low = middle advance every time, so the loop ends. Example
            // with length 8: the first probe is 4, and if it fits low becomes 4.
            var middle = (low + high + 1) / 2;
            if (font.MeasureText(text[..middle] + "…") <= availableWidth)
                low = middle;
            else
                high = middle - 1;
        }
        return text[..low] + "…";
    }

    /// <summary>
    /// Rounds the left edge down and left+width up so the integer rectangle covers the whole
    /// measured text, and gives it the row label's top and bottom.
    /// </summary>
    private static Rect LinkRect(double left, double width, Rect rowRect) =>
        new(
            (int)Math.Floor(left), rowRect.Top,
            (int)Math.Ceiling(left + width), rowRect.Bottom);

    private void ClearGrid()
    {
        // An empty layout makes every hit test miss and leaves an empty plot for FitToContent.
        _layout = GridChartGeometry.Compute(Array.Empty<string>(), Array.Empty<string>(), Array.Empty<GridCellSpec>(), null, null);
        ContentVisual.Send(new ResetMsg());
        _hoveredCell = null;
        _rowLabelLinkPairs = Array.Empty<GridRowLabelLinkPairSpec>();
        // The hover clear is sent only if a hover effect was actually sent.
        if (_hoveredKeys.Count > 0)
        {
            _hoveredKeys = Array.Empty<ChartDatumKey>();
            ContentVisual.Send(new ChartEffectsMsg("hover", null, null));
        }
        ClearTagRowLabelHover();
        ClearRelationshipLinkHover();
        ToolTip.SetTip(this, null);
    }

    /// <summary>
    /// Hit-tests the world-space point against the laid-out cell rectangles.
    /// Returns null outside every cell.
    /// </summary>
    private (int Series, int Index)? HitTestCell(double worldX, double worldY)
    {
        // The point is rounded to integers to use the integer Contains check; the first cell whose
        // rectangle contains it wins.
        var x = (int)Math.Round(worldX);
        var y = (int)Math.Round(worldY);
        var cells = _layout.Cells;
        for (int i = 0; i < cells.Count; i++)
        {
            if (cells[i].WorldRect.Contains(x, y))
                return (cells[i].Key.Series, cells[i].Key.Index);
        }
        return null;
    }

    /// <summary>
    /// Hit-tests the row labels and returns the index of the label under the point.
    /// </summary>
    private int? HitTestRowLabel(double worldX, double worldY)
    {
        var x = (int)Math.Round(worldX);
        var y = (int)Math.Round(worldY);
        var labels = _layout.RowLabels;
        for (int i = 0; i < labels.Count; i++)
            if (labels[i].WorldRect.Contains(x, y)) return i;
        return null;
    }

    /// <summary>
    /// Finds the source or target link of a composed row-label pair under the pointer.
    /// </summary>
    private (int Row, int LinkOrdinal, Guid TagId)? HitTestRelationshipLink(double worldX, double worldY)
    {
        var x = (int)Math.Round(worldX);
        var y = (int)Math.Round(worldY);
        // Scans the pairs from last to first, so a later pair wins where two overlap. The
        // connector rectangle is never tested, so only the two names respond.
        for (int i = _rowLabelLinkPairs.Count - 1; i >= 0; i--)
        {
            var pair = _rowLabelLinkPairs[i];
            if (pair.SourceRect.Contains(x, y))
                return (pair.Row, 0, pair.SourceId);
            if (pair.TargetRect.Contains(x, y))
                return (pair.Row, 1, pair.TargetId);
        }
        return null;
    }

    private void ClearCellHover()
    {
        _hoveredCell = null;
        // Nothing to clear on the content visual if no hover keys were sent.
        if (_hoveredKeys.Count == 0) return;
        _hoveredKeys = Array.Empty<ChartDatumKey>();
        ContentVisual.Send(new ChartEffectsMsg("hover", null, null));
    }

    private void SetTagRowLabelHover(int? rowIndex)
    {
        // Repeated hovers over the same label return here, so no message is sent.
        if (_hoveredTagRowLabel == rowIndex) return;
        _hoveredTagRowLabel = rowIndex;
        // The label highlight uses the row with index -1, where cell keys carry a column index.
        ContentVisual.Send(rowIndex is { } row
            ? new ChartEffectsMsg("label-hover", new ItemEffectSpec(BorderWidth: 1, GlowBlur: 1),
                [new ChartDatumKey(row, -1)])
            : new ChartEffectsMsg("label-hover", null, null));
    }

    private void ClearTagRowLabelHover() => SetTagRowLabelHover(null);

    private void SetRelationshipLinkHover(int row, int linkOrdinal)
    {
        // The same link hovered again sends nothing.
        if (_hoveredRelationshipRow == row && _hoveredRelationshipLinkOrdinal == linkOrdinal) return;
        _hoveredRelationshipRow = row;
        _hoveredRelationshipLinkOrdinal = linkOrdinal;
        ContentVisual.Send(new GridRowLabelLinkHoverMsg(row, linkOrdinal));
    }

    private void ClearRelationshipLinkHover()
    {
        // Already clear, so no reset message is needed.
        if (_hoveredRelationshipRow < 0 && _hoveredRelationshipLinkOrdinal < 0) return;
        _hoveredRelationshipRow = -1;
        _hoveredRelationshipLinkOrdinal = -1;
        ContentVisual.Send(new GridRowLabelLinkHoverMsg(-1, -1));
    }

    /// <summary>
    /// Tracks the pointer over the matrix. A relationship link wins over its row label, and a tag
    /// row label over the cells: the thing under the pointer is highlighted, the others are
    /// cleared, the hand cursor marks what a click opens, and a hovered cell shows its value.
    /// </summary>
    private void HandleHover(EndingFortunePaneViewModel vm, double worldX, double worldY)
    {
        if (HitTestRelationshipLink(worldX, worldY) is { } link)
        {
            ClearCellHover();
            ClearTagRowLabelHover();
            SetRelationshipLinkHover(link.Row, link.LinkOrdinal);
            Cursor = new Cursor(StandardCursorType.Hand);
            ToolTip.SetTip(this, null);
            return;
        }

        ClearRelationshipLinkHover();
        // The unsigned casts reject negative and too-large indices in one comparison. Only rows
        // with an EntityTagId react as clickable labels.
        if (HitTestRowLabel(worldX, worldY) is { } rowIndex
            && (uint)rowIndex < (uint)vm.Rows.Length
            && vm.Rows[rowIndex].EntityTagId is not null)
        {
            ClearCellHover();
            SetTagRowLabelHover(rowIndex);
            Cursor = new Cursor(StandardCursorType.Hand);
            ToolTip.SetTip(this, vm.Rows[rowIndex].Label);
            return;
        }

        ClearTagRowLabelHover();
        var cell = HitTestCell(worldX, worldY);
        // The cursor is updated before the same-cell early return, so it stays right even when no
        // effect is resent.
        Cursor = cell is null ? Cursor.Default : new Cursor(StandardCursorType.Hand);
        // The same cell hovered again sends nothing.
        if (cell == _hoveredCell) return;
        if (cell is not { } hit)
        {
            ClearCellHover();
            ToolTip.SetTip(this, null);
            return;
        }

        _hoveredCell = hit;
        _hoveredKeys = [new ChartDatumKey(hit.Series, hit.Index)];
        ContentVisual.Send(new ChartEffectsMsg("hover", HoverSpec, _hoveredKeys));
        ToolTip.SetTip(this, BuildTooltip(vm, hit.Series, hit.Index));
    }

    /// <summary>
    /// row is the cell key's series and col its index. A missing title falls back to a 1-based
    /// "Ending n". Example: value 3 shows "+3", −2 shows "-2" and 0 shows "0".
    /// </summary>
    private string? BuildTooltip(EndingFortunePaneViewModel vm, int row, int col)
    {
        var rows = vm.Rows;
        if (row < 0 || row >= rows.Length) return null;
        var r = rows[row];
        if (col < 0 || col >= r.ColumnValues.Length) return null;
        var titles = vm.ColumnTitles;
        var colTitle = col < titles.Length ? titles[col] : $"Ending {col + 1}";
        var value = r.ColumnValues[col];
        var sign = value > 0 ? $"+{value}" : value.ToString(CultureInfo.InvariantCulture);
        return $"{r.Label} · {colTitle}: {sign}";
    }

    /// <summary>
    /// Checks relationship links first, then tag row labels, then cells, the same precedence hover
    /// uses. Returns false only when none of them was hit, and then no click is armed.
    /// </summary>
    protected override bool DispatchLeftPress(PointerPressedEventArgs e, double worldX, double worldY)
    {
        // Cleared first so that a tag recorded by an earlier press cannot fire on this click.
        _pressedTagId = null;
        if (HitTestRelationshipLink(worldX, worldY) is { } relationship)
        {
            _pressedCell = null;
            _pressedRowLabelIndex = -1;
            _pressedTagId = new TagId(relationship.TagId);
            // No screen point is stored here, because only the cell flyout needs one. The 4-unit
            // slop is how far the pointer may move in world units while the click stays armed.
            ContentLayer.ArmClick(worldX, worldY, slopWorldPx: 4);
            return true;
        }
        if (HitTestRowLabel(worldX, worldY) is { } rowIndex &&
            PaneViewModel is { } labelVm &&
            (uint)rowIndex < (uint)labelVm.Rows.Length &&
            labelVm.Rows[rowIndex].EntityTagId is { } tagId)
        {
            _pressedCell = null;
            _pressedRowLabelIndex = rowIndex;
            // With no camera, the world point is used as the screen point.
            _pressedScreenPoint = Camera?.WorldToScreen(new Point(worldX, worldY)) ?? new Point(worldX, worldY);
            ContentLayer.ArmClick(worldX, worldY, slopWorldPx: 4);
            return true;
        }

        var hit = HitTestCell(worldX, worldY);
        if (hit is null) return false;
        _pressedRowLabelIndex = -1;
        _pressedCell = hit;
        _pressedScreenPoint = Camera?.WorldToScreen(new Point(worldX, worldY)) ?? new Point(worldX, worldY);
        ContentLayer.ArmClick(worldX, worldY, slopWorldPx: 4);
        return true;
    }

    /// <summary>
    /// On commit, opens the tag peek for a pressed relationship link or row label, or the
    /// ViewModel-assembled per-(relationship, ending) details popover at the pointer for a
    /// pressed cell.
    /// </summary>
    private void OnMatrixClicked(EndingFortunePaneViewModel vm)
    {
        // Handled in the same order as presses are recorded, and each branch clears its field
        // before acting.
        if (_pressedTagId is { } tagId)
        {
            _pressedTagId = null;
            vm.OpenTagPeek(tagId);
            return;
        }
        if (_pressedRowLabelIndex >= 0)
        {
            var rowIndex = _pressedRowLabelIndex;
            _pressedRowLabelIndex = -1;
            // Rows may have changed between press and click, so the index is range-checked again.
            if ((uint)rowIndex >= (uint)vm.Rows.Length) return;
            if (vm.Rows[rowIndex].EntityTagId is { } entityTagId)
                vm.OpenRowTagPeek(rowIndex);
            return;
        }
        if (_pressedCell is not { } cell) return;
        _pressedCell = null;
        vm.PopulateCellScenes(cell.Series, cell.Index);
        // No flyout is shown when the view model found no scenes for the cell or the anchor is
        // missing.
        if (vm.CellScenes.Count == 0 || _cellPopoverAnchor == null) return;
        // Moves the anchor to the point recorded at press time before attaching the flyout to it.
        _cellPopoverAnchorTransform.X = _pressedScreenPoint.X;
        _cellPopoverAnchorTransform.Y = _pressedScreenPoint.Y;
        FlyoutBase.ShowAttachedFlyout(_cellPopoverAnchor);
    }

    private void FitToContent()
    {
        // Without a camera there is nothing to animate.
        if (Camera is not { } cam) return;
        var plot = _layout.WorldPlotRect;
        // Frames the plot rectangle from the last layout at a 0.85 fill fraction, top-aligned with
        // the fixed padding.
        cam.AnimateToBounds(new Avalonia.Rect(plot.Left, plot.Top, plot.Width, plot.Height), fillFraction: 0.85,
            topAlignPaddingWorld: TopAlignFitPaddingWorldPx);
    }

    protected override void OnHoverExit()
    {
        // Leaving the pane resets the cursor, tooltip and all three kinds of highlight at once.
        Cursor = Cursor.Default;
        ClearCellHover();
        ClearTagRowLabelHover();
        ClearRelationshipLinkHover();
        ToolTip.SetTip(this, null);
    }
}
