namespace Elvoro.AvaloniaUI.Analytics.Canvas.Composition.Messages;

/// <summary>
/// Renders a complete matrix / contingency / cross-tab grid: a header label
/// space (top-left corner), a column header row, a row label column, and a
/// rectangular interior of cells with fill colors and numeric text.
/// </summary>
///
/// <remarks>
/// Pure visual primitive — knows nothing about Bayesian networks, frequency
/// tables, or any analytical concept. Any modality that needs a labeled grid
/// (matrix viewer, frequency table, decision table, correlation grid) ships
/// this same message.
///
/// Layout contract:
/// - <see cref="Metrics"/>.LabelWidth defines the width of the row label
///   column from X=0 to X=LabelWidth.
/// - <see cref="Metrics"/>.HeaderHeight defines the height of the column
///   header row from Y=0 to Y=HeaderHeight.
/// - Cells occupy the region (LabelWidth, HeaderHeight) → CellWidth × CellHeight
///   per cell, CellHeight × RowCount total. Cell (row, col) starts at
///   X = LabelWidth + col × (CellWidth + CellGap), Y = HeaderHeight +
///   row × (CellHeight + CellGap). Cells are drawn iff their index falls
///   within the supplied <see cref="Cells"/> list; missing cells are left
///   transparent so consumers can ship sparse matrices without padding.
///
/// Theme contract:
/// - <see cref="HeaderCaption"/> renders the caption in the upper-left corner.
/// - <see cref="RowLabels"/> renders one label per row, right-aligned in the
///   row label column.
/// - <see cref="ColumnLabels"/> renders one label per column, centre-aligned
///   above its cell column.
/// - Color-blind-friendly path: when consumers can't show color (or per the
///   <see cref="Messages.ColorConventions"/> root-cause nuance), the renderer
///   substitutes <see cref="Messages.Glyphs.ColorDot"/> at the cell center
///   instead of (or in addition to) the fill color; the text label still
///   prints. The renderer is responsible for choosing when to substitute;
///   consumers just supply <see cref="GridCellSpec.Color"/>.
/// </remarks>
///
/// <param name="RowLabels">
/// One label per grid row, in row-major order. Empty entries are allowed
/// (rendered blank). Length must be non-negative.
/// </param>
/// <param name="ColumnLabels">
/// One label per grid column, in column-major order. Empty entries allowed.
/// Length must be non-negative.
/// </param>
/// <param name="Cells">
/// Cell values to draw. Missing cells (no matching row+column pair) render
/// transparent. Cells whose row+column lie outside the grid dimensions are
/// clipped.
/// </param>
/// <param name="HeaderCaption">
/// Optional caption rendered in the upper-left corner above the row labels.
/// </param>
/// <param name="Metrics">
/// Sizing constants. When null, the renderer falls back to its defaults.
/// </param>
/// <param name="RowColors">
/// Optional per-row brushes for the row-label cell backgrounds. When the
/// list is provided, its length should equal <see cref="RowLabels"/>.Count
/// (or the renderer's computed row count); entries may be null, in which case
/// that row's label cell is filled with the default header band. Used by the
/// probability matrix to color-code each row by state: each row's colored
/// label cell establishes the color convention used everywhere else that
/// state appears in the matrix (column headers, table headers, cell tints).
/// When a renderer cannot or should not show color (print, accessibility),
/// it falls back per the existing
/// <see cref="Messages.ColorConventions"/> root-cause substitution nuance.
/// </param>
public sealed record GridBatchMsg(
    IReadOnlyList<string> RowLabels,
    IReadOnlyList<string> ColumnLabels,
    IReadOnlyList<GridCellSpec> Cells,
    string? HeaderCaption = null,
    GridCellMetrics? Metrics = null,
    IReadOnlyList<Elvoro.VisualCore.Color.RgbaColor?>? RowColors = null,
    IReadOnlyList<GridRowLabelLinkPairSpec>? RowLabelLinkPairs = null);
