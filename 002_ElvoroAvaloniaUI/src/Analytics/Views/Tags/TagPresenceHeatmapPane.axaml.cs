/*
 * Draws a tag-presence heatmap: view model rows become a presence grid batch, and the layout
 * computed from that batch drives hit testing for hover, tooltips, clicks and camera fitting.
 * BuildBatch runs when Rows changes, sends the batch to ContentVisual and stores _layout.
 * HandleHover and DispatchLeftPress both read that stored layout. A left press records the tag row
 * or column that was hit and arms a click, and OnChartClicked later consumes that record and calls
 * the view model. Highlights go out as named "hover" and "label-hover" effect messages, and
 * _hoveredKey and _hoveredRowLabelIndex remember what is lit so unchanged hovers send nothing.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Elvoro.AvaloniaUI.Analytics.Canvas;
using Elvoro.AvaloniaUI.Analytics.Canvas.Composition.Charts;
using Elvoro.AvaloniaUI.Analytics.Canvas.Composition.Messages;
using Elvoro.AvaloniaUI.Analytics.Canvas.Composition.Support;
using Elvoro.AvaloniaUI.Analytics.ViewModels.Presence;
using ElvoroColor = Elvoro.VisualCore.Color.RgbaColor;

namespace Elvoro.AvaloniaUI.Analytics.Views.Tags;

public partial class TagPresenceHeatmapPane : ChartPaneControl<HeatmapPaneViewModel>
{
    /// <summary>
    /// Hover highlight for a cell: a white border of width 2 with corner radius 2, at unchanged
    /// scale and opacity.
    /// </summary>
    private static readonly Elvoro.Rendering.Canvas.Composition.Support.ItemEffectSpec HoverSpec = new(
        ScaleFromCenter: 1.0,
        ItemOpacity: 1.0,
        Overlay: null,
        BorderColor: new ElvoroColor?(Elvoro.AvaloniaUI.Shared.Media.RgbaColorAdapter.ToRgbaColor(Colors.White)),
        BorderFill: null,
        BorderWidth: 2.0,
        CornerRadius: 2.0);

    /// <summary>
    /// Label highlight spec with every visual setting neutral; it is sent with the key (row, -1)
    /// for the hovered row label.
    /// </summary>
    private static readonly Elvoro.Rendering.Canvas.Composition.Support.ItemEffectSpec LabelHoverSpec = new(
        ScaleFromCenter: 1.0,
        ItemOpacity: 1.0,
        Overlay: null,
        BorderColor: null,
        BorderFill: null,
        BorderWidth: 0.0,
        CornerRadius: 0.0);

    /// <summary>
    /// Null when no cell is hovered; it is compared against each new hit so effect messages go out
    /// only on change.
    /// </summary>
    private ChartDatumKey? _hoveredKey;
    /// <summary>
    /// Starts empty, so hit tests before the first build find nothing.
    /// </summary>
    private GridChartGeometry.Layout _layout = GridChartGeometry.Layout.Empty;
    /// <summary>
    /// The three indices use -1 to mean none.
    /// </summary>
    private int _hoveredRowLabelIndex = -1;
    private int _pressedColumnIndex = -1;
    private int _pressedTagRowIndex = -1;

    public TagPresenceHeatmapPane()
        : base(chartFactory: () => new GridChart(), true)
    {
        // InitializeComponent must run first, because BuildLayers looks up RootCanvas from the
        // loaded markup.
        InitializeComponent();
        BuildLayers();
    }

    private void BuildLayers()
    {
        var root = this.FindControl<Avalonia.Controls.Canvas>("RootCanvas")!;
        ComposeChartLayers(root);
    }

    protected override void OnProducerAttached(HeatmapPaneViewModel vm)
    {
        // Both handlers capture the attached view model, so they act on the one that was attached.
        Hover = (worldX, worldY) => HandleHover(vm, worldX, worldY);
        ContentLayer.Click = () => OnChartClicked(vm);
        CameraOverlay.ViewCommands = StandardViewCommands(FitToContent);
    }

    protected override void OnProducerDetached(HeatmapPaneViewModel vm)
    {
        // Detaching clears the view commands and any pending press and label-hover state.
        CameraOverlay.ViewCommands = null;
        _hoveredRowLabelIndex = -1;
        _pressedColumnIndex = -1;
        _pressedTagRowIndex = -1;
    }

    protected override bool ShouldRebuild(PropertyChangedEventArgs e)
        => e.PropertyName == nameof(HeatmapPaneViewModel.Rows);

    protected override void BuildBatch(HeatmapPaneViewModel vm)
    {
        var source = vm.Rows;
        // With no rows, ClearGrid empties the layout, so later hit tests and fits see no cells.
        if (source.Length == 0)
        {
            ClearGrid();
            return;
        }

        var columnTitles = vm.ColumnTitles;
        var showBeatCount = vm.ShowBeatCount;
        // The column count is read from the first row, so the rows are expected to share its
        // length.
        var columnCount = source[0].ColumnCounts.Length;
        var palette = CreatePaletteMessage();

        // Each row's badge total is TotalBeatCount when beats are shown and PresentColumnCount
        // otherwise. A colour that cannot be parsed falls back to the palette's TagFallback.
        var batch = PresenceGridBatchBuilder.Build(
            rows: source.Select(row => new PresenceGridBatchRow(
                row.TagName,
                ElvoroColor.ParseOr(row.ColorHex, palette.TagFallback),
                row.ColumnCounts,
                showBeatCount ? row.TotalBeatCount : row.PresentColumnCount)).ToArray(),
            columnCount: columnCount,
            badgeLabel: showBeatCount ? "BEATS" : "SCENES",
            maximumCount: vm.MaxCount,
            emptyCell: palette.EmptyCell);

        // The layout is computed from the same batch parts that are sent, so the hit rectangles
        // match what is drawn.
        _layout = GridChartGeometry.Compute(
            batch.RowLabels,
            batch.ColumnLabels,
            batch.Cells,
            batch.HeaderCaption,
            batch.Metrics);
        ContentVisual.Send(batch);

        // After a rebuild the hovered cell may be gone; in that case its effect and tooltip are
        // cleared.
        if (_hoveredKey is { } hovered && !ContainsKey(_layout.Cells, hovered))
        {
            _hoveredKey = null;
            ContentVisual.Send(new ChartEffectsMsg("hover", null, null));
            ToolTip.SetTip(this, null);
        }

        // A stale label highlight is dropped when its index is no longer a tag row, for example
        // after rows shrink.
        if (!IsTagRow(vm, _hoveredRowLabelIndex))
            UpdateRowLabelHover(-1);

        // Theme resyncs skip the deferred fit, so the camera stays where it is.
        if (!IsThemeResync)
            RequestDeferredFit(FitToContent);
    }

    /// <summary>
    /// Looks up the focus row by subject id and collects the cells in that row whose column scene
    /// id was requested. It then frames the union of their rects, padded by 8. For example, cells
    /// at (0,0,10,10) and (20,0,10,10) give (0,0,30,10), which is framed as (-8,-8,46,26).
    /// </summary>
    protected override void ApplySceneFocus(HeatmapPaneViewModel vm)
    {
        var sceneIds = vm.RequestedFocusSceneIds;
        var rowIndex = vm.RequestedFocusSubjectId is { } subjectId
            ? Array.FindIndex(vm.Rows, row => row.SubjectId == subjectId)
            : -1;
        if (sceneIds.Count == 0 || rowIndex < 0 || _layout.Cells.Count == 0)
        {
            // No scenes, no matching row or an empty grid clears the focus marks with an empty key
            // list.
            MarkAndFrameSceneFocus(Array.Empty<ChartDatumKey>(), default, 2.0);
            return;
        }

        var wanted = sceneIds.ToHashSet();
        var columnIds = vm.ColumnSceneIds;
        var matches = new List<ChartDatumKey>();
        var bounds = default(Avalonia.Rect);
        // ToDictionary throws if two cells share a key, so cell keys must be unique.
        var cellsByKey = _layout.Cells.ToDictionary(cell => cell.Key);
        for (var index = 0; index < columnIds.Length; index++)
        {
            if (!wanted.Contains(columnIds[index]))
                continue;

            var key = new ChartDatumKey(rowIndex, index);
            if (!cellsByKey.TryGetValue(key, out var cell))
                continue;

            matches.Add(key);
            var rect = new Avalonia.Rect(cell.WorldRect.Left, cell.WorldRect.Top, cell.WorldRect.Right - cell.WorldRect.Left, cell.WorldRect.Bottom - cell.WorldRect.Top);
            // The first rect replaces the default bounds, because a union with the zero rect would
            // stretch the bounds to the origin.
            bounds = bounds.Width > 0 || bounds.Height > 0 ? bounds.Union(rect) : rect;
        }

        // With no matches the bounds stay at their default and only the padding is added.
        MarkAndFrameSceneFocus(matches, bounds.Inflate(8.0), 2.0);
    }

    private static bool ContainsKey(IReadOnlyList<GridChartGeometry.CellGeometry> cells, ChartDatumKey key)
    {
        for (var i = 0; i < cells.Count; i++)
            if (cells[i].Key.Equals(key))
                return true;
        return false;
    }

    private void ClearGrid()
    {
        // Computing with no labels, cells, caption or metrics yields a layout with nothing to hit.
        _layout = GridChartGeometry.Compute([], [], [], null, null);
        ContentVisual.Send(new Elvoro.Rendering.Canvas.Composition.Messages.ResetMsg());
        _hoveredRowLabelIndex = -1;
        _pressedTagRowIndex = -1;
        // The hover clear message is sent only if a cell was actually hovered.
        if (_hoveredKey is not null)
        {
            _hoveredKey = null;
            ContentVisual.Send(new ChartEffectsMsg("hover", null, null));
            ToolTip.SetTip(this, null);
        }
    }

    /// <summary>
    /// Hit tests in order: column headers, then row labels, then cells, using rounded world
    /// coordinates. Math.Round rounds halves to even, so 12.5 tests as 12.
    /// </summary>
    private void HandleHover(HeatmapPaneViewModel vm, double worldX, double worldY)
    {
        ChartDatumKey? next = default;
        var renderedX = (int)Math.Round(worldX);
        var renderedY = (int)Math.Round(worldY);

        var columnHeaders = _layout.ColumnHeaders;
        for (var i = 0; i < columnHeaders.Count; i++)
        {
            var header = columnHeaders[i];
            var rect = header.WorldRect;
            if (!rect.Contains(renderedX, renderedY))
                continue;
            // A header with empty text ends the header scan, and the point is then tested against
            // row labels and cells.
            if (string.IsNullOrEmpty(header.Text))
                break;

            UpdateRowLabelHover(-1);
            _hoveredKey = null;
            Cursor = Cursor.Default;
            ContentVisual.Send(new ChartEffectsMsg("hover", null, null));
            var trailingHeader = i == columnHeaders.Count - 1;
            // The last header shows no tooltip; the others show their text.
            ToolTip.SetTip(this, trailingHeader ? null : header.Text);
            return;
        }

        var rowLabels = _layout.RowLabels;
        for (var i = 0; i < rowLabels.Count; i++)
        {
            var label = rowLabels[i];
            if (!label.WorldRect.Contains(renderedX, renderedY))
                continue;

            var isTagRow = IsTagRow(vm, i);
            UpdateRowLabelHover(isTagRow ? i : -1);
            _hoveredKey = null;
            // The hand cursor appears only over tag rows; other labels still get their tooltip.
            Cursor = isTagRow ? new Cursor(StandardCursorType.Hand) : Cursor.Default;
            ContentVisual.Send(new ChartEffectsMsg("hover", null, null));
            ToolTip.SetTip(this, rowLabels[i].Text);
            return;
        }

        UpdateRowLabelHover(-1);

        var cells = _layout.Cells;
        for (var i = 0; i < cells.Count; i++)
        {
            var entry = cells[i];
            if (entry.WorldRect.Contains(renderedX, renderedY))
            {
                next = cells[i].Key;
                break;
            }
        }

        // The cursor is updated on every move, even when the hovered key is unchanged.
        Cursor = next is { } hoverCandidate && IsClickableCell(vm, hoverCandidate)
            ? new Cursor(StandardCursorType.Hand)
            : Cursor.Default;

        if (next == _hoveredKey) return;

        _hoveredKey = next;
        if (next is { } hovered)
        {
            ContentVisual.Send(new ChartEffectsMsg("hover", HoverSpec, [hovered]));
            ToolTip.SetTip(this, BuildTooltip(vm, hovered));
        }
        else
        {
            ContentVisual.Send(new ChartEffectsMsg("hover", null, null));
            ToolTip.SetTip(this, null);
        }
    }

    /// <summary>
    /// True when <paramref name="rowIndex"/> names a row of the current grid that stands for a
    /// tag; note-reference rows and indices outside the grid are not tag rows.
    /// </summary>
    private static bool IsTagRow(HeatmapPaneViewModel vm, int rowIndex) =>
        (uint)rowIndex < (uint)vm.Rows.Length && vm.Rows[rowIndex].TagId is not null;

    /// <summary>
    /// Clickable cells lie inside the row range and the row's column counts. The extra total cell
    /// at Index equal to the column count, as BuildTooltip reads it, is therefore not clickable.
    /// </summary>
    private static bool IsClickableCell(HeatmapPaneViewModel vm, ChartDatumKey key)
    {
        var source = vm.Rows;
        return key.Series >= 0
            && key.Series < source.Length
            && key.Index >= 0
            && key.Index < source[key.Series].ColumnCounts.Length;
    }

    private void UpdateRowLabelHover(int rowIndex)
    {
        if (_hoveredRowLabelIndex == rowIndex)
            return;
        _hoveredRowLabelIndex = rowIndex;
        ContentVisual.Send(rowIndex >= 0
            ? new ChartEffectsMsg("label-hover", LabelHoverSpec, [new ChartDatumKey(rowIndex, -1)])
            : new ChartEffectsMsg("label-hover", null, null));
    }

    /// <summary>
    /// Example: row "Fog" with counts [0,2] and titles ["Opening"] gives "Fog · Opening: absent"
    /// for index 0 and "Fog · Column 2: 2 beats" for index 1.
    /// </summary>
    private static string BuildTooltip(HeatmapPaneViewModel vm, ChartDatumKey key)
    {
        var source = vm.Rows;
        if (key.Series < 0 || key.Series >= source.Length) return string.Empty;

        var row = source[key.Series];
        var columnCount = row.ColumnCounts.Length;
        // The index one past the last column is the row total, worded in beats or scenes to match
        // the badge.
        if (key.Index == columnCount)
        {
            var total = vm.ShowBeatCount ? row.TotalBeatCount : row.PresentColumnCount;
            var unit = vm.ShowBeatCount ? (total == 1 ? "beat" : "beats") : (total == 1 ? "scene" : "scenes");
            return $"{row.TagName} · {total.ToString(System.Globalization.CultureInfo.InvariantCulture)} {unit}";
        }
        // Any other out-of-range index falls back to the tag name alone.
        if (key.Index < 0 || key.Index >= columnCount) return row.TagName;

        var count = row.ColumnCounts[key.Index];
        var titles = vm.ColumnTitles;
        var columnTitle = key.Index < titles.Length ? titles[key.Index] : $"Column {key.Index + 1}";
        if (count <= 0)
            return row.TagName + " · " + columnTitle + ": absent";

        var beatWord = count == 1 ? "beat" : "beats";
        return $"{row.TagName} · {columnTitle}: {count.ToString(System.Globalization.CultureInfo.InvariantCulture)} {beatWord}";
    }

    // Tag row labels open the tag peek on click; column cells open the
    // column's scene. Other left presses return false.
    protected override bool DispatchLeftPress(Avalonia.Input.PointerPressedEventArgs e, double worldX, double worldY)
    {
        // With no attached view model the press is left unhandled.
        if (PaneViewModel is not { } vm)
            return false;

        var renderedX = (int)Math.Round(worldX);
        var renderedY = (int)Math.Round(worldY);

        var rowLabels = _layout.RowLabels;
        for (var i = 0; i < rowLabels.Count; i++)
        {
            if (!rowLabels[i].WorldRect.Contains(renderedX, renderedY))
                continue;
            // A press on a label that is not a tag row is refused outright; cells are not tested.
            if (!IsTagRow(vm, i))
                return false;

            _pressedTagRowIndex = i;
            _pressedColumnIndex = -1;
            // Arms the content layer's click at the press point. Its Click callback, set in
            // OnProducerAttached, leads to OnChartClicked.
            ContentLayer.ArmClick(worldX, worldY, 4.0);
            return true;
        }

        ChartDatumKey? target = null;
        var cells = _layout.Cells;
        for (var i = 0; i < cells.Count; i++)
        {
            if (cells[i].WorldRect.Contains(renderedX, renderedY))
            {
                target = cells[i].Key;
                break;
            }
        }
        if (target is not { } cell || !IsClickableCell(vm, cell))
            return false;

        _pressedTagRowIndex = -1;
        // Only the column index is kept, so the click opens the column's scene whichever row was
        // pressed.
        _pressedColumnIndex = cell.Index;
        ContentLayer.ArmClick(worldX, worldY, 4.0);
        return true;
    }

    private void OnChartClicked(HeatmapPaneViewModel vm)
    {
        // A pending tag row takes precedence. Each pending index is reset before the view model
        // call, so a click without a new press does nothing.
        if (_pressedTagRowIndex >= 0)
        {
            var tagRow = _pressedTagRowIndex;
            _pressedTagRowIndex = -1;
            vm.OpenTagPeek(tagRow);
            return;
        }

        if (_pressedColumnIndex < 0)
            return;

        var index = _pressedColumnIndex;
        _pressedColumnIndex = -1;
        vm.OpenSceneForColumn(index);
    }

    /// <summary>
    /// Frames the plot rect at 85% fill, and does nothing while there is no camera.
    /// </summary>
    private void FitToContent()
    {
        var camera = Camera;
        if (camera is null) return;
        var plot = _layout.WorldPlotRect;
        camera.AnimateToBounds(
            new Avalonia.Rect(plot.Left, plot.Top, plot.Width, plot.Height),
            fillFraction: 0.85);
    }

    /// <summary>
    /// Leaving always resets the cursor, the label highlight and the tooltip; the cell hover
    /// message is sent only if a cell was hovered.
    /// </summary>
    protected override void OnHoverExit()
    {
        Cursor = Cursor.Default;
        UpdateRowLabelHover(-1);
        if (_hoveredKey is null)
        {
            ToolTip.SetTip(this, null);
            return;
        }
        _hoveredKey = null;
        ContentVisual.Send(new ChartEffectsMsg("hover", null, null));
        ToolTip.SetTip(this, null);
    }
}
