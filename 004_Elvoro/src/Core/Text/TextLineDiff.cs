/*
 * Builds a side-by-side line diff. It splits both texts into lines, and LcsMatcher.FindMatches
 * fills a list of matched line index pairs. Each match becomes an Unchanged row, and the gap
 * before it becomes Changed, Removed or Added rows. Row line numbers are 1-based.
 */
namespace Elvoro.Core.Text;

public sealed record TextLineDiffRow(
    int? LeftLineNumber,
    string? LeftText,
    int? RightLineNumber,
    string? RightText,
    TextLineDiffKind Kind)
{
    public bool IsChange => Kind != TextLineDiffKind.Unchanged;
}

public static class TextLineDiff
{
    public static IReadOnlyList<TextLineDiffRow> Compare(string? leftText, string? rightText)
    {
        var left = Lines(leftText);
        var right = Lines(rightText);
        var matches = new List<(int LeftIndex, int RightIndex)>();
        LcsMatcher.FindMatches(left, 0, left.Length, right, 0, right.Length, matches);

        var rows = new List<TextLineDiffRow>(Math.Max(left.Length, right.Length));
        var leftCursor = 0;
        var rightCursor = 0;
        // The appended sentinel (left.Length, right.Length) flushes the gap after the last real
        // match; the check below keeps it from adding an Unchanged row.
        foreach (var (leftIndex, rightIndex) in matches.Append((left.Length, right.Length)))
        {
            AddChangedRun(rows,
                left, leftCursor, leftIndex,
                right, rightCursor, rightIndex);
            if (leftIndex < left.Length)
            {
                rows.Add(new TextLineDiffRow(leftIndex + 1, left[leftIndex],
                    rightIndex + 1, right[rightIndex], TextLineDiffKind.Unchanged));
            }
            // Moving each cursor past the matched pair makes the next gap start just after it.
            leftCursor = leftIndex + 1;
            rightCursor = rightIndex + 1;
        }

        return rows;
    }

    private static string[] Lines(string? text)
    {
        // Null and empty text both give zero lines, so comparing "" with "a" yields one Added row.
        if (string.IsNullOrEmpty(text))
        {
            return [];
        }

        // CRLF is replaced before a lone CR, so that CRLF is not split into two breaks; a trailing
        // newline yields a final empty line, for example "a\n" gives "a" and "".
        return text.Replace("\r\n", "\n", StringComparison.Ordinal)
            .Replace('\r', '\n')
            .Split('\n');
    }

    private static void AddChangedRun(
        List<TextLineDiffRow> rows,
        string[] left,
        int leftStart,
        int leftEnd,
        string[] right,
        int rightStart,
        int rightEnd)
    {
        // Gap lines are paired in order as Changed, and the extra lines on the longer side follow.
        // For example, left indices 3..5 against right 3..4 give two Changed rows and one Removed
        // row for left index 5.
        var pairCount = Math.Min(leftEnd - leftStart, rightEnd - rightStart);
        for (var offset = 0; offset < pairCount; offset++)
        {
            rows.Add(new TextLineDiffRow(leftStart + offset + 1, left[leftStart + offset],
                rightStart + offset + 1, right[rightStart + offset], TextLineDiffKind.Changed));
        }
        // Because pairCount is the smaller count, at most one of these two loops runs.
        for (var index = leftStart + pairCount; index < leftEnd; index++)
        {
            rows.Add(new TextLineDiffRow(index + 1, left[index], null, null, TextLineDiffKind.Removed));
        }
        for (var index = rightStart + pairCount; index < rightEnd; index++)
        {
            rows.Add(new TextLineDiffRow(null, null, index + 1, right[index], TextLineDiffKind.Added));
        }
    }
}
