/*
 * Turns rows of signed integer outcomes into a grid message. Each value becomes a cell tinted with
 * the palette's positive or negative color, with alpha scaled by its magnitude against the largest
 * magnitude in the grid, and labelled with its signed value. Row labels and colors go into
 * parallel arrays indexed by row, and every grid shares one fixed set of cell metrics.
 */
using System.Globalization;
using Elvoro.AvaloniaUI.Analytics.Canvas.Composition.Messages;
using VisualRgbaColor = Elvoro.VisualCore.Color.RgbaColor;

namespace Elvoro.AvaloniaUI.Analytics.Canvas.Composition.Support;

internal sealed record OutcomeGridBatchRow(
    string Label,
    VisualRgbaColor? Color,
    IReadOnlyList<int> Values);

internal static class OutcomeGridBatchBuilder
{
    private const byte MinimumCellAlpha = 55;
    private static readonly GridCellMetrics Metrics = new(
        LabelWidth: 220,
        HeaderHeight: 54,
        CellWidth: 184,
        CellHeight: 39,
        CellGap: 4,
        TrailingCellWidth: 0,
        HeaderMaxLines: 2,
        HeaderLineHeight: 12,
        CornerCaptionFontSize: 11,
        HeaderFontSize: 15);

    internal static GridBatchMsg Build(
        IReadOnlyList<OutcomeGridBatchRow> rows,
        IReadOnlyList<string> columnLabels,
        string headerCaption,
        ChartPaletteMsg palette)
    {
        ArgumentNullException.ThrowIfNull(rows);
        ArgumentNullException.ThrowIfNull(columnLabels);
        ArgumentNullException.ThrowIfNull(headerCaption);
        ArgumentNullException.ThrowIfNull(palette);

        // Largest absolute value over all rows, floored at 1 so an empty or all-zero grid never
        // divides by zero in OutcomeFill. Math.Abs throws OverflowException for int.MinValue.
        var maximum = Math.Max(1, rows
            .SelectMany(row => row.Values)
            .Select(Math.Abs)
            .DefaultIfEmpty()
            .Max());

        var labels = new string[rows.Count];
        var colors = new VisualRgbaColor?[rows.Count];
        // Capacity assumes one value per column label, but cells are emitted for exactly the
        // values each row holds, so a short row yields fewer cells.
        var cells = new List<GridCellSpec>(rows.Count * columnLabels.Count);

        for (var row = 0; row < rows.Count; row++)
        {
            var item = rows[row];
            labels[row] = item.Label;
            colors[row] = item.Color;
            for (var column = 0; column < item.Values.Count; column++)
            {
                var value = item.Values[column];
                cells.Add(new GridCellSpec(
                    row,
                    column,
                    value,
                    OutcomeFill(value, maximum, palette),
                    SignedValue(value),
                    IsBadge: false));
            }
        }

        return new GridBatchMsg(
            labels,
            columnLabels,
            cells,
            headerCaption,
            Metrics,
            colors);
    }

    private static VisualRgbaColor OutcomeFill(
        int value,
        int maximumMagnitude,
        ChartPaletteMsg palette)
    {
        // Zero gets the palette's empty color rather than a faint positive or negative tint.
        if (value == 0)
            return palette.EmptyCell;

        // Example: maximum 8 and value -2 give strength 0.25 and alpha 55 + 200 * 0.25 = 105 on
        // the negative color; the largest magnitude reaches 255, and the byte cast drops
        // fractions.
        var strength = Math.Min(1d, Math.Abs(value) / (double)maximumMagnitude);
        var alpha = (byte)(MinimumCellAlpha + (255 - MinimumCellAlpha) * strength);
        var color = value > 0 ? palette.Positive : palette.Negative;
        return Alpha(color, alpha);
    }

    /// <summary>
    /// Zero gets no text, positives get an explicit plus sign, and negatives keep their minus from
    /// invariant formatting.
    /// </summary>
    private static string? SignedValue(int value)
        => value == 0 ? null
        : value > 0 ? $"+{value}"
        : value.ToString(CultureInfo.InvariantCulture);

    private static VisualRgbaColor Alpha(VisualRgbaColor color, byte alpha)
        => VisualRgbaColor.FromArgb(alpha, color.R, color.G, color.B);
}
