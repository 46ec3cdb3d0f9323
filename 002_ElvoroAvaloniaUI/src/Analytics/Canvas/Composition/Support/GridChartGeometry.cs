using Elvoro.AvaloniaUI.Analytics.Canvas.Composition.Messages;
using Elvoro.VisualCore.Color;
using Elvoro.VisualCore.Geometry;

namespace Elvoro.AvaloniaUI.Analytics.Canvas.Composition.Support;

/// <summary>
/// Pure world-geometry for <see cref="Messages.GridChartSceneMessage"/>: cells laid tightly in a grid
/// left-to-right, top-to-bottom, sized by the metrics (<see cref="GridCellMetrics"/>) derived from
/// the payload.
///
/// <para>The column pitch is <c>CellWidth + CellGap</c> and the row pitch is
/// <c>CellHeight + CellGap</c>; the final column is narrowed to <c>TrailingCellWidth</c> when that
/// measured extent is non-zero. Overlap is impossible by construction when
/// <c>CellGap >= 0</c>.</para>
///
/// <para>The column header zone starts at <c>WorldPlotRect.Top + HeaderPad</c>, the row-label zone
/// starts at <c>WorldPlotRect.Left + HeaderPad</c>, and the corner caption rect is
/// <c>[HeaderPad, HeaderPad + LabelWidth] x [HeaderPad, HeaderPad + HeaderHeight]</c> in world
/// coordinates, with <c>HeaderPad = 8</c>.</para>
/// </summary>
internal static class GridChartGeometry
{
    /// <summary>Pure draw-list entry: world rect + fill + optional badge, keyed for stable ordering.</summary>
    public readonly record struct CellGeometry(
        ChartDatumKey Key,
        Rect WorldRect,
        RgbaColor Fill,
        string? Badge,
        bool IsBadge = false);

    public readonly record struct HeaderGeometry(string Text, Rect WorldRect);

    /// <summary>World bounding rect plus per-cell geometry, column headers, row labels, and corner caption.</summary>
    public readonly record struct Layout(
        Rect WorldPlotRect,
        IReadOnlyList<CellGeometry> Cells,
        IReadOnlyList<HeaderGeometry> ColumnHeaders,
        IReadOnlyList<HeaderGeometry> RowLabels,
        Rect? CornerCaptionRect)
    {
        /// <summary>The layout of an empty grid: no cells, headers or labels.</summary>
        public static Layout Empty { get; } = new(default, [], [], [], null);
    }

    public static Layout Compute(
        IReadOnlyList<string> rowLabels,
        IReadOnlyList<string> columnLabels,
        IReadOnlyList<GridCellSpec> cells,
        string? headerCaption,
        GridCellMetrics? metrics = null)
    {
        // Fallback metrics; their positional order must match the GridCellMetrics constructor.
        var resolvedMetrics = metrics ?? new GridCellMetrics(
            120,
            18,
            22,
            22,
            1,
            0,
            1, 0, 0, 0);

        // X cell-step; Y gap is honest too now that wide cells are adequately tall.
        var cellStepX = resolvedMetrics.CellWidth + resolvedMetrics.CellGap;
        var cellStepY = resolvedMetrics.CellHeight + resolvedMetrics.CellGap;
        const float headerPad = 8;
        var gridLeft = headerPad + resolvedMetrics.LabelWidth;
        var gridTop = headerPad + resolvedMetrics.HeaderHeight;

        var rowCount = rowLabels.Count;
        var columnCount = columnLabels.Count;
        // With no columns there is no trailing column, and trailingColumn would be -1.
        var hasTrailingColumn = columnCount > 0 && resolvedMetrics.TrailingCellWidth > 0;
        var trailingColumn = columnCount - 1;
        // Columns advance by the regular pitch even after a narrowed trailing column, because only
        // its width changes.
        double ColumnLeft(int col)
        {
            return gridLeft + (col * cellStepX);
        }
        double ColumnWidth(int col)
        {
            // Only the last column uses the trailing width, and only when that width is positive.
            return hasTrailingColumn && col == trailingColumn
                ? resolvedMetrics.TrailingCellWidth
                : resolvedMetrics.CellWidth;
        }

        var cellGeometries = new List<CellGeometry>(cells.Count);
        for (var i = 0; i < cells.Count; i++)
        {
            var cell = cells[i];
            // Cell positions come from each spec's Row and Col, not from its index in the list, so
            // out-of-range or duplicate positions are laid out as given.
            var left = ColumnLeft(cell.Col);
            var top = gridTop + (cell.Row * cellStepY);
            // Right and bottom are inclusive pixel edges, hence the -1: a 120 dip cell at x 8
            // spans 8 to 127.
            var rect = new Rect(
                (int)Math.Round(left),
                (int)Math.Round(top),
                (int)Math.Round(left + ColumnWidth(cell.Col)) - 1,
                (int)Math.Round(top + resolvedMetrics.CellHeight) - 1);
            cellGeometries.Add(new CellGeometry(new ChartDatumKey(cell.Row, cell.Col), rect, cell.Fill, cell.Badge, cell.IsBadge));
        }

        var columnHeaders = new List<HeaderGeometry>(columnCount);
        for (var col = 0; col < columnCount; col++)
        {
            var left = ColumnLeft(col);
            var rect = new Rect(
                (int)Math.Round(left),
                (int)Math.Round(headerPad),
                (int)Math.Round(left + ColumnWidth(col)) - 1,
                (int)Math.Round(headerPad + resolvedMetrics.HeaderHeight) - 1);
            columnHeaders.Add(new HeaderGeometry(columnLabels[col], rect));
        }

        var rowLabelsOut = new List<HeaderGeometry>(rowCount);
        for (var row = 0; row < rowCount; row++)
        {
            var top = gridTop + (row * cellStepY);
            var rect = new Rect(
                (int)Math.Round(headerPad),
                (int)Math.Round(top),
                (int)Math.Round(headerPad + resolvedMetrics.LabelWidth) - 1,
                (int)Math.Round(top + resolvedMetrics.CellHeight) - 1);
            rowLabelsOut.Add(new HeaderGeometry(rowLabels[row], rect));
        }

        // The corner caption fills the top-left area where the label column meets the header row,
        // and exists only when a caption is given.
        var cornerCaption = headerCaption is null
            ? (Rect?)null
            : new Rect(
                (int)Math.Round(headerPad),
                (int)Math.Round(headerPad),
                (int)Math.Round(headerPad + resolvedMetrics.LabelWidth) - 1,
                (int)Math.Round(headerPad + resolvedMetrics.HeaderHeight) - 1);

        // With zero columns the plot ends at the grid's left edge, so only the padding and labels
        // remain.
        var plotRight = columnCount == 0
            ? gridLeft
            : ColumnLeft(trailingColumn) + ColumnWidth(trailingColumn);
        // The bottom includes a trailing gap after the last row, so the plot is one CellGap taller
        // than the last cell.
        var plotBottom = gridTop + (rowCount * cellStepY);
        // Ceiling plus an 8 dip pad on the right and bottom mirrors the left and top padding; -1
        // keeps the edges inclusive.
        var plotRect = new Rect(
            0,
            0,
            (int)Math.Ceiling(plotRight + headerPad) - 1,
            (int)Math.Ceiling(plotBottom + headerPad) - 1);
        return new Layout(plotRect, cellGeometries, columnHeaders, rowLabelsOut, cornerCaption);
    }
}
