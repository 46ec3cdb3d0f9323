/*
 * Clips format runs to one text range and rebases them so their offsets count from the range
 * start.
 */
namespace Elvoro.VisualCore.Text;

public static class FormatRunRangeMath
{
    public static IReadOnlyList<FormatRun> ClipAndRebase(IReadOnlyList<FormatRun> runs, int start, int end)
    {
        ArgumentNullException.ThrowIfNull(runs);

        // Bounds may arrive in either order, so (8, 3) is handled as the range 3..8.
        int from = Math.Min(start, end);
        int to = Math.Max(start, end);
        var result = new List<FormatRun>(runs.Count);

        foreach (var run in runs)
        {
            if (run.Length == 0)
            {
                // A zero-length run is kept only when it is a paragraph-structural run starting within the range.
                if (FormatKinds.IsParagraph(run.Kind) && run.Start >= from && run.Start <= to)
                {
                    result.Add(run with { Start = run.Start - from });
                }

                continue;
            }

            int s = Math.Max(run.Start, from);
            int e = Math.Min(run.End, to);
            // A run that only touches or misses the range has no overlap and is dropped.
            if (e <= s)
            {
                continue;
            }

            // Example: run 2..10 with range 5..8 gives s=5 and e=8, so the result is Start 0,
            // Length 3.
            result.Add(run with { Start = s - from, Length = e - s });
        }

        return result;
    }
}
