namespace Elvoro.AvaloniaUI.Analytics.Canvas.Composition.Messages;

/// <summary>
/// Layout constants for <see cref="GridBatchMsg"/>: the widths of the row
/// label column and the column header row, plus per-cell width / height /
/// gap. All values are in the renderer's coordinate space (logical pixels).
/// </summary>
/// <param name="LabelWidth">
/// Width of the row label column. Includes left and right content padding.
/// </param>
/// <param name="HeaderHeight">
/// Height of the column header row. Includes top and bottom content padding.
/// </param>
/// <param name="CellWidth">
/// Width of each data cell. Includes left and right content padding inside
/// the cell. The cell's drawable inner area is CellWidth − 2 × padding.
/// </param>
/// <param name="CellHeight">
/// Height of each data cell. Includes top and bottom content padding.
/// </param>
/// <param name="CellGap">
/// Spacing between adjacent cells (horizontal and vertical). The colored
/// area carries through this gap.
/// </param>
/// <param name="TrailingCellWidth">
/// Width of the trailing "All" column when the grid has one; 0 when the
/// last column is a regular state column. When > 0, cells at the last
/// column index use this width and column-X computations account for the
/// narrower cells BEFORE it.
/// </param>
/// <param name="HeaderMaxLines">
/// Total line budget for column headers — the drawn height is this many
/// <see cref="HeaderLineHeight"/> lines. Names that don't fit wrap and are
/// ellipsized on the last permitted line; the cell still shows the
/// untruncated name as a tooltip. 1 (default) keeps one-line ellipsis only.
/// </param>
/// <param name="HeaderFontSize">
/// Column-header font size; 0 uses the renderer default. The states grid
/// adapts this per column width (much narrower than the Distribution
/// matrix).
/// </param>
/// <param name="CornerCaptionFontSize">
/// Corner ("Node") caption font size; 0 uses the renderer default.
/// </param>
/// <param name="HeaderLineHeight">
/// Per-line height of the wrapped header band (drawn header height =
/// lines × this). 0 uses the renderer default.
/// </param>
public readonly record struct GridCellMetrics(
    double LabelWidth,
    double HeaderHeight,
    double CellWidth,
    double CellHeight,
    double CellGap,
    double TrailingCellWidth = 0.0,
    int HeaderMaxLines = 1,
    double HeaderFontSize = 0.0,
    double CornerCaptionFontSize = 0.0,
    double HeaderLineHeight = 0.0);
