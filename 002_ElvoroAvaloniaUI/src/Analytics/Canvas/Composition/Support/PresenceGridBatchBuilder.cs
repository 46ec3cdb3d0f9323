/*
 * Builds a grid message with one row per labelled series, one cell per column, and a trailing
 * badge column. Row labels, the badge header and every cell are gathered in a single pass over the
 * rows. A cell's fill is the row colour, with alpha rising as its count nears the shared maximum.
 */
using System.Globalization;
using Elvoro.AvaloniaUI.Analytics.Canvas.Composition.Messages;
using Elvoro.VisualCore.Color;

namespace Elvoro.AvaloniaUI.Analytics.Canvas.Composition.Support;

internal sealed record PresenceGridBatchRow(
	string Label, RgbaColor Color, IReadOnlyList<int> Counts, int BadgeValue);

internal static class PresenceGridBatchBuilder
{
	private static readonly GridCellMetrics Metrics = new(120, 18, 22, 22, 1, 72, 1);

	internal static GridBatchMsg Build(
		IReadOnlyList<PresenceGridBatchRow> rows,
		int columnCount,
		string badgeLabel,
		int maximumCount,
		RgbaColor emptyCell)
	{
		ArgumentNullException.ThrowIfNull(rows);
		ArgumentNullException.ThrowIfNull(badgeLabel);
		// Clamping to at least 1 keeps the division in PresenceFill from dividing by zero, so a
		// zero or negative maximum acts as 1.
		maximumCount = Math.Max(1, maximumCount);
		var labels = new string[rows.Count];
		// Only the badge header is set, so the other column headers stay null.
		var columns = new string[columnCount + 1];
		columns[columnCount] = badgeLabel;
		var cells = new List<GridCellSpec>(rows.Count * (columnCount + 1));
		for (var row = 0; row < rows.Count; row++)
		{
			var source = rows[row];
			labels[row] = source.Label;
			for (var column = 0; column < columnCount; column++)
			{
				// Short count lists are padded with zero, and extra entries past columnCount are
				// ignored.
				var count = column < source.Counts.Count ? source.Counts[column] : 0;
				cells.Add(new(row, column, count, PresenceFill(
					count, maximumCount, source.Color, emptyCell)));
			}
			// The badge cell sits at index columnCount with a transparent fill, and its text uses
			// invariant digits so it reads the same in every culture.
			cells.Add(new GridCellSpec(row, columnCount, source.BadgeValue,
				RgbaColors.Transparent, source.BadgeValue.ToString(CultureInfo.InvariantCulture),
				true));
		}
		return new GridBatchMsg(labels, columns, cells, null, Metrics, null, null);
	}

	private static RgbaColor PresenceFill(
		int count, int maximumCount, RgbaColor tagColor, RgbaColor emptyColor)
	{
		if (count <= 0) return emptyColor;
		// Counts from 1 to the maximum map alpha from just above 70 up to 255. With a maximum of
		// 4, a count of 1 gives 70 + 46.25, which truncates to 116.
		var alpha = (byte)(70 + 185 * (count / (double)maximumCount));
		return Alpha(tagColor, alpha);
	}

	private static RgbaColor Alpha(RgbaColor color, byte alpha) =>
		RgbaColor.FromArgb(alpha, color.R, color.G, color.B);
}
