/*
 * Reads a paragraph's structural, list and alignment formatting from a flat list of format runs.
 * Each query returns the kind of the first run, in list order, that is of that category and
 * intersects the paragraph, so earlier runs win over later overlapping ones.
 */
using System.Collections.Generic;

namespace Elvoro.VisualCore.Text;

public static class ParagraphAxes
{
    public static FormatKind? Structural(IReadOnlyList<FormatRun> runs, ParagraphRange paragraph)
    {
        ArgumentNullException.ThrowIfNull(runs);

        foreach (FormatRun run in runs)
        {
            if (FormatKinds.IsStructuralParagraph(run.Kind) && Intersects(run, paragraph))
            {
                return run.Kind;
            }
        }

        return null;
    }

    public static (FormatKind? ListKind, int Depth) List(
        IReadOnlyList<FormatRun> runs,
        ParagraphRange paragraph)
    {
        ArgumentNullException.ThrowIfNull(runs);

        foreach (FormatRun run in runs)
        {
            if (FormatKinds.IsList(run.Kind) && Intersects(run, paragraph))
            {
                // Negative indent levels are reported as depth 0.
                return (run.Kind, Math.Max(0, run.IndentLevel));
            }
        }

        return (null, 0);
    }

    public static FormatKind? Alignment(IReadOnlyList<FormatRun> runs, ParagraphRange paragraph)
    {
        ArgumentNullException.ThrowIfNull(runs);

        foreach (FormatRun run in runs)
        {
            if (FormatKinds.IsAlignment(run.Kind) && Intersects(run, paragraph))
            {
                return run.Kind;
            }
        }

        return null;
    }

    /// <summary>
    /// Positive-length runs use half-open intervals, while
    /// zero-length runs are caret metadata anchored only at <see cref="FormatRun.Start"/>.
    /// </summary>
    public static bool Intersects(FormatRun run, ParagraphRange paragraph)
    {
        if (run.Length == 0)
        {
            // Both ends inclusive, so a caret marker at the paragraph's end still belongs to it.
            return run.Start >= paragraph.Start && run.Start <= paragraph.End;
        }

        if (paragraph.Length == 0)
        {
            // An empty paragraph at 10 matches a run [5,10), since the run's end counts as
            // inclusive here.
            return run.Start <= paragraph.Start && run.End >= paragraph.Start;
        }

        // Ordinary overlap: run [5,10) and paragraph [10,15) do not intersect.
        return run.Start < paragraph.End && run.End > paragraph.Start;
    }
}
