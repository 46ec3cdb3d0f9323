/*
 * Splits a text range into back-to-back segments at each point where an inline run starts or
 * stops, so each segment has one fixed set of inline kinds and colours.
 */
namespace Elvoro.VisualCore.Text;

public static class FormatSegmentMath
{
    public readonly record struct InlineSegment(
        int Start,
        int End,
        IReadOnlyList<FormatKind> Kinds,
        string? TextColorHex = null,
        string? HighlightColorHex = null)
    {
        public int Length => End - Start;
    }

    public static IReadOnlyList<InlineSegment> SegmentInline(IReadOnlyList<FormatRun> runs, int start, int end)
    {
        ArgumentNullException.ThrowIfNull(runs);

        if (end <= start)
        {
            return Array.Empty<InlineSegment>();
        }

        var candidates = new List<(int Start, int End, FormatKind Kind, string? Color)>();
        foreach (var run in runs)
        {
            // Non-inline runs are skipped, and inline runs are clipped to the range before they
            // are used.
            if (!FormatKinds.IsInline(run.Kind))
            {
                continue;
            }

            int s = Math.Max(run.Start, start);
            int e = Math.Min(run.End, end);
            if (e > s)
            {
                candidates.Add((s, e, run.Kind, run.ColorHex));
            }
        }

        // The range ends are always cut points, so the segments cover start..end with no gaps even
        // where no run applies, and the set merges duplicate cuts.
        var boundaries = new SortedSet<int> { start, end };
        foreach (var c in candidates)
        {
            boundaries.Add(c.Start);
            boundaries.Add(c.End);
        }

        var sorted = boundaries.ToList();
        var result = new List<InlineSegment>(sorted.Count - 1);
        for (int i = 0; i < sorted.Count - 1; i++)
        {
            int segStart = sorted[i];
            int segEnd = sorted[i + 1];
            // Each candidate's ends are cut points, so a candidate either covers a whole segment
            // or misses it; for example, Bold 0..4 and Italic 2..6 give 0..2 {Bold}, 2..4 {Bold,
            // Italic} and 4..6 {Italic}.
            var covering = candidates.Where(c => c.Start <= segStart && c.End >= segEnd).ToList();
            var kinds = covering.Select(c => c.Kind).Distinct().OrderBy(k => (int)k).ToList();
            // If several colour runs cover a segment, the first in input order wins, and if none
            // does the colour is null.
            string? textColor = covering.FirstOrDefault(c => c.Kind == FormatKind.TextColor).Color;
            string? highlightColor = covering.FirstOrDefault(c => c.Kind == FormatKind.Highlight).Color;
            result.Add(new InlineSegment(segStart, segEnd, kinds, textColor, highlightColor));
        }

        return result;
    }
}
