/*
 * Finds a longest common subsequence between two ranges of string lists, comparing strings by
 * ordinal equality, and appends each matched (left, right) index pair to the caller's list. It
 * follows Hirschberg's divide-and-conquer scheme. The left range is halved, LcsLengths scores
 * every split of the right range from both ends in linear space, and both halves recurse on the
 * best split. Left halves are processed before right halves, so pairs arrive in ascending order on
 * both indices.
 */
namespace Elvoro.Core.Text;

internal static class LcsMatcher
{
    public static void FindMatches(
        IReadOnlyList<string> left,
        int leftStart,
        int leftEnd,
        IReadOnlyList<string> right,
        int rightStart,
        int rightEnd,
        List<(int LeftIndex, int RightIndex)> matches)
    {
        if (leftStart >= leftEnd || rightStart >= rightEnd)
        {
            return;
        }

        // With one left element, it is matched to the first equal right element, if any.
        if (leftEnd - leftStart == 1)
        {
            for (var rightIndex = rightStart; rightIndex < rightEnd; rightIndex++)
            {
                if (string.Equals(left[leftStart], right[rightIndex], StringComparison.Ordinal))
                {
                    matches.Add((leftStart, rightIndex));
                    return;
                }
            }

            return;
        }

        var middle = leftStart + ((leftEnd - leftStart) / 2);
        // lengths[c] is the LCS of the first left half against the first c right items, and
        // suffixLengths[k] is the LCS of the second half against the last k right items.
        var lengths = LcsLengths(left, leftStart, middle, right, rightStart, rightEnd, reverse: false);
        var suffixLengths = LcsLengths(left, middle, leftEnd, right, rightStart, rightEnd, reverse: true);
        var rightLength = rightEnd - rightStart;
        var split = 0;
        var best = -1;

        for (var candidate = 0; candidate <= rightLength; candidate++)
        {
            var score = lengths[candidate] + suffixLengths[rightLength - candidate];
            // The strict comparison keeps the earliest split among ties. Example: left [a,b] and
            // right [b,a] score 1, 0, 1, so the split is 0 and only (1,0) is matched.
            if (score <= best)
            {
                continue;
            }

            best = score;
            split = candidate;
        }

        var midpoint = rightStart + split;
        FindMatches(left, leftStart, middle, right, rightStart, midpoint, matches);
        FindMatches(left, middle, leftEnd, right, midpoint, rightEnd, matches);
    }

    /// <summary>
    /// Uses two rolling rows instead of a full table. When reverse is set, both ranges are walked
    /// from their ends, so the result holds suffix scores. An empty left range returns all zeros.
    /// </summary>
    private static int[] LcsLengths(
        IReadOnlyList<string> left,
        int leftStart,
        int leftEnd,
        IReadOnlyList<string> right,
        int rightStart,
        int rightEnd,
        bool reverse)
    {
        var width = rightEnd - rightStart;
        var previous = new int[width + 1];
        var current = new int[width + 1];

        for (var row = 1; row <= leftEnd - leftStart; row++)
        {
            for (var column = 1; column <= width; column++)
            {
                var leftIndex = reverse ? leftEnd - row : leftStart + row - 1;
                var rightIndex = reverse ? rightEnd - column : rightStart + column - 1;
                current[column] = string.Equals(left[leftIndex], right[rightIndex], StringComparison.Ordinal)
                    ? previous[column - 1] + 1
                    : Math.Max(previous[column], current[column - 1]);
            }

            (previous, current) = (current, previous);
            Array.Clear(current);
        }

        // After the final swap, previous holds the last row computed.
        return previous;
    }
}
