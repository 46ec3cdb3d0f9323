/*
 * Computes new formatting-run lists for a text buffer: toggling, coloring and clearing inline
 * ranges, and setting, clearing or re-indenting paragraph-level structure, list and alignment
 * formats. Every edit returns a new list and never changes the input list itself. Paragraph edits
 * first snap existing paragraph runs to whole paragraphs through SnapParagraphRuns. Each edit ends
 * in Normalize, which clamps runs to the text, merges inline runs, keeps one paragraph run per
 * start in each of three groups, and sorts by start and kind. The query methods use the same
 * snapping and coverage rules, so their answers match what the edit methods would do.
 */
using Elvoro.VisualCore.Text;

namespace Elvoro.Core.Text;

/// <summary>
/// Shared document/selection formatting algorithms.
/// </summary>
public static class FormatRangeMath
{
    /// <summary>
    /// Marks content that is not part of an indented paragraph.
    /// </summary>
    private const int NoIndent = 0;

    /// <summary>
    /// Defines the lowest valid indent level for an indented paragraph.
    /// </summary>
    private const int MinIndentLevel = 0;

    /// <summary>
    /// Adds the inline kind across [start, end) unless every character there already has it, in
    /// which case it removes it from that range. An unsupported kind or an empty or reversed range
    /// returns an unchanged copy.
    /// </summary>
    public static IReadOnlyList<FormatRun> ToggleInline(IReadOnlyList<FormatRun> runs, FormatKind kind, int start, int end)
    {
        ArgumentNullException.ThrowIfNull(runs);
        if (!FormatKinds.IsToggleInline(kind) || end <= start)
        {
            return runs.ToList();
        }

        // No text is passed in, so the clamp limit is the larger of the range end and the furthest
        // run end; for example, runs ending at 12 with end 8 give 12, so clamping cuts nothing.
        var textLength = MaxEnd(runs, end);
        var updated = FullyCovers(runs, kind, start, end)
            ? RemoveInline(runs, kind, start, end)
            : AddInline(runs, kind, start, end);
        return Normalize(updated, textLength);
    }

    /// <summary>
    /// Assigns a text color to a range, or clears the color when <paramref name="colorHex" /> is null.
    /// Any previous colored run in the range is replaced first, so colors never stack.
    /// </summary>
    /// <remarks>
    /// The whole range is recolored (this is not a toggle): applying a color to text that already has a
    /// different color recolors it, and applying the same color again is harmless.
    /// </remarks>
    public static IReadOnlyList<FormatRun> SetInlineColor(IReadOnlyList<FormatRun> runs, FormatKind kind, int start, int end, string? colorHex)
    {
        ArgumentNullException.ThrowIfNull(runs);
        if (!FormatKinds.IsValuedInline(kind) || end <= start)
        {
            return runs.ToList();
        }

        var textLength = MaxEnd(runs, end);
        // Drop the color in the range first (trimming any run that straddles a boundary), so two different
        // colors can never coexist with overlapping offsets.
        var updated = new List<FormatRun>(runs.Count + 1);
        foreach (var run in runs)
        {
            // Runs of another kind, or runs that only touch the range edge, pass through
            // untouched.
            if (run.Kind != kind || run.End <= start || run.Start >= end)
            {
                updated.Add(run);
                continue;
            }

            // Trims an overlapping run: a red run [2,10) recolored over 4..6 leaves red [2,4) here
            // and red [6,10) below, and the new run then fills [4,6).
            if (run.Start < start)
            {
                var leading = run;
                leading.Length = start - run.Start;
                updated.Add(leading);
            }

            if (run.End > end)
            {
                var trailing = run;
                trailing.Start = end;
                trailing.Length = run.End - end;
                updated.Add(trailing);
            }
        }

        if (colorHex is not null)
        {
            // One run covers the whole range; Normalize later merges it with neighbours that have
            // the same kind, indent and color.
            updated.Add(new FormatRun(kind, start, end - start, 0) { ColorHex = colorHex });
        }

        return Normalize(updated, textLength);
    }

    /// <summary>
    /// Sets a structural paragraph kind on every paragraph the range touches, or clears structural
    /// kinds there when kind is null. Inline and alignment runs are always kept.
    /// </summary>
    public static IReadOnlyList<FormatRun> SetParagraph(IReadOnlyList<FormatRun> runs, string text, FormatKind? kind, int start, int end)
    {
        ArgumentNullException.ThrowIfNull(runs);
        ArgumentNullException.ThrowIfNull(text);
        if (kind is { } requested && !FormatKinds.IsStructuralParagraph(requested))
        {
            return runs.ToList();
        }

        var normalized = SnapParagraphRuns(runs, text);
        var paragraphs = EnumerateParagraphs(text, start, end);
        // Only screenplay kinds and Dialogue displace lists; other structural kinds can sit on a
        // paragraph beside a list run.
        var clearsList = kind is { } kindForList && (FormatKinds.IsScreenplay(kindForList) || kindForList == FormatKind.Dialogue);
        var updated = normalized
            .Where(run =>
            {
                if (FormatKinds.IsInline(run.Kind) || FormatKinds.IsAlignment(run.Kind))
                {
                    return true;
                }

                var intersectsParagraph = paragraphs.Any(paragraph => IntersectsOrSitsIn(run, paragraph));
                // List runs survive unless they touch the range and the new kind clears lists;
                // other structural runs touching the range are always dropped so the new kind
                // replaces them.
                return FormatKinds.IsList(run.Kind)
                    ? !intersectsParagraph || !clearsList
                    : !intersectsParagraph;
            })
            .ToList();

        if (kind is { } paragraphKind)
        {
            // Each paragraph gets its own run at indent 0, so a three-paragraph selection adds
            // three runs.
            updated.AddRange(paragraphs.Select(paragraph => new FormatRun(paragraphKind, paragraph.Start, paragraph.Length, 0)));
        }

        return Normalize(updated, text.Length);
    }

    /// <summary>
    /// List formats are mutually exclusive within a paragraph. The visual list kinds remain separate values
    /// for callers, but applying one clears a different list kind rather than producing both icons together.
    /// </summary>
    public static IReadOnlyList<FormatRun> SetList(
        IReadOnlyList<FormatRun> runs,
        string text,
        FormatKind? kind,
        int start,
        int end,
        int? indentLevel = null)
    {
        ArgumentNullException.ThrowIfNull(runs);
        ArgumentNullException.ThrowIfNull(text);
        if (kind is { } requested && !FormatKinds.IsList(requested))
        {
            return runs.ToList();
        }

        // Snapping comes first so that a caret run or a run spanning several paragraphs lines up
        // with the paragraph ranges used below.
        var normalized = SnapParagraphRuns(runs, text);
        var paragraphs = EnumerateParagraphs(text, start, end);
        // A null kind only removes list runs in the range; a real list kind also removes
        // screenplay and Dialogue runs there.
        var clearsStructural = kind is not null;
        var updated = normalized
            .Where(run =>
            {
                if (FormatKinds.IsInline(run.Kind) || FormatKinds.IsAlignment(run.Kind))
                {
                    return true;
                }

                var intersectsParagraph = paragraphs.Any(paragraph => IntersectsOrSitsIn(run, paragraph));
                if (FormatKinds.IsList(run.Kind))
                {
                    return !intersectsParagraph;
                }

                // The && binds tighter than the ||s: a structural run is kept if it does not touch
                // the range, if nothing is being cleared, or if it is neither a screenplay kind
                // nor Dialogue.
                return !intersectsParagraph || !clearsStructural || !FormatKinds.IsScreenplay(run.Kind) && run.Kind != FormatKind.Dialogue;
            })
            .ToList();

        if (kind is { } listKind)
        {
            foreach (var paragraph in paragraphs)
            {
                // Without an explicit level, the list level already on the paragraph is reused: a
                // bullet at level 2 switched to another list kind stays at level 2. This reads the
                // list before old list runs were filtered out.
                var level = indentLevel ?? ExistingListIndent(normalized, paragraph);
                updated.Add(new FormatRun(listKind, paragraph.Start, paragraph.Length, Math.Max(MinIndentLevel, level)));
            }
        }

        return Normalize(updated, text.Length);
    }

    /// <summary>
    /// Replaces the alignment of every paragraph the range touches, or clears it when kind is null.
    /// Runs of any other group are left alone.
    /// </summary>
    public static IReadOnlyList<FormatRun> SetAlignment(IReadOnlyList<FormatRun> runs, string text, FormatKind? kind, int start, int end)
    {
        ArgumentNullException.ThrowIfNull(runs);
        ArgumentNullException.ThrowIfNull(text);
        if (kind is { } requested && !FormatKinds.IsAlignment(requested))
        {
            return runs.ToList();
        }

        var normalized = SnapParagraphRuns(runs, text);
        var paragraphs = EnumerateParagraphs(text, start, end);
        var updated = normalized
            .Where(run =>
            {
                return !FormatKinds.IsAlignment(run.Kind) || !paragraphs.Any(paragraph => IntersectsOrSitsIn(run, paragraph));
            })
            .ToList();

        if (kind is { } alignmentKind)
        {
            updated.AddRange(paragraphs.Select(paragraph => new FormatRun(alignmentKind, paragraph.Start, paragraph.Length, 0)));
        }

        return Normalize(updated, text.Length);
    }

    /// <summary>
    /// Shifts the indent level of list runs on paragraphs in the range by delta, with a floor of 0;
    /// level 0 with delta -1 stays 0. Non-list runs keep their level.
    /// </summary>
    public static IReadOnlyList<FormatRun> Reindent(IReadOnlyList<FormatRun> runs, string text, int start, int end, int delta)
    {
        ArgumentNullException.ThrowIfNull(runs);
        ArgumentNullException.ThrowIfNull(text);
        if (delta == 0)
        {
            // A zero delta returns a plain copy with no snapping or normalizing.
            return runs.ToList();
        }

        var paragraphs = EnumerateParagraphs(text, start, end);
        return Normalize(
            SnapParagraphRuns(runs, text)
                .Select(run =>
                {
                    if (!FormatKinds.IsList(run.Kind) || !paragraphs.Any(paragraph => IntersectsOrSitsIn(run, paragraph)))
                    {
                        return run;
                    }

                    var updated = run;
                    updated.IndentLevel = Math.Max(MinIndentLevel, run.IndentLevel + delta);
                    return updated;
                })
                .ToList(), text.Length);
    }

    /// <summary>
    /// Text-aware overload: snaps paragraph runs to the text before the length-based normalization.
    /// </summary>
    public static IReadOnlyList<FormatRun> Normalize(IReadOnlyList<FormatRun> runs, string text)
    {
        ArgumentNullException.ThrowIfNull(runs);
        ArgumentNullException.ThrowIfNull(text);
        return Normalize(SnapParagraphRuns(runs, text), text.Length);
    }

    /// <summary>
    /// Returns whether paragraph-level formats have been snapped to complete paragraph ranges.
    /// </summary>
    public static bool ParagraphRunsRespectParagraphBounds(IReadOnlyList<FormatRun> runs, string text)
    {
        ArgumentNullException.ThrowIfNull(runs);
        ArgumentNullException.ThrowIfNull(text);
        foreach (var run in runs)
        {
            // Only checks that a non-inline run ends no later than the end of the paragraph
            // holding its start. It does not check whether the run begins at that paragraph's
            // start.
            if (!FormatKinds.IsInline(run.Kind) && run.End > ParagraphEnd(text, run.Start))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Snaps multi-paragraph and caret paragraph formats to complete paragraph ranges.
    /// </summary>
    public static IReadOnlyList<FormatRun> SnapParagraphRuns(IReadOnlyList<FormatRun> runs, string text)
    {
        ArgumentNullException.ThrowIfNull(runs);
        ArgumentNullException.ThrowIfNull(text);
        var snapped = new List<FormatRun>(runs.Count);
        foreach (var run in runs)
        {
            if (FormatKinds.IsInline(run.Kind))
            {
                snapped.Add(run);
                continue;
            }

            // Math.Max keeps the range from being reversed when a run reports an end before its
            // start.
            foreach (var paragraph in EnumerateParagraphs(text, run.Start, Math.Max(run.Start, run.End)))
            {
                if (!IntersectsOrSitsIn(run, paragraph))
                {
                    continue;
                }

                var updated = run;
                updated.Start = paragraph.Start;
                updated.Length = paragraph.Length;
                snapped.Add(updated);
            }
        }

        return snapped;
    }

    /// <summary>
    /// Clamps every run to [0, textLength], then merges inline runs and dedupes paragraph runs. A
    /// run that passes neither the inline nor the paragraph predicate is not in the result.
    /// </summary>
    public static IReadOnlyList<FormatRun> Normalize(IReadOnlyList<FormatRun> runs, int textLength)
    {
        ArgumentNullException.ThrowIfNull(runs);
        var clamped = runs.Select(run => Clamp(run, textLength)).ToList();
        var inline = MergeInline(clamped.Where(run => FormatKinds.IsInline(run.Kind)));
        var paragraph = DedupeParagraphs(clamped.Where(run => FormatKinds.IsParagraph(run.Kind)));
        return inline.Concat(paragraph)
            .OrderBy(run => run.Start)
            .ThenBy(run => (int)run.Kind)
            .ToList();
    }

    /// <summary>
    /// True only when every paragraph in the range has a run of this structural kind. A
    /// non-structural kind gives false. A range yielding no paragraphs gives true, as All does on
    /// an empty sequence.
    /// </summary>
    public static bool AllParagraphsHaveKind(IReadOnlyList<FormatRun> runs, string text, FormatKind kind, int start, int end)
    {
        ArgumentNullException.ThrowIfNull(runs);
        ArgumentNullException.ThrowIfNull(text);
        if (!FormatKinds.IsStructuralParagraph(kind))
        {
            return false;
        }

        var normalized = SnapParagraphRuns(runs, text);
        return EnumerateParagraphs(text, start, end).All(paragraph => normalized.Any(run => run.Kind == kind && IntersectsOrSitsIn(run, paragraph)));
    }

    /// <summary>
    /// Checks whether every paragraph in a range already has a specific list format.
    /// </summary>
    public static bool AllParagraphsHaveList(IReadOnlyList<FormatRun> runs, string text, FormatKind kind, int start, int end)
    {
        ArgumentNullException.ThrowIfNull(runs);
        ArgumentNullException.ThrowIfNull(text);
        if (!FormatKinds.IsList(kind))
        {
            return false;
        }

        var normalized = SnapParagraphRuns(runs, text);
        return EnumerateParagraphs(text, start, end).All(paragraph => normalized.Any(run => run.Kind == kind && IntersectsOrSitsIn(run, paragraph)));
    }

    /// <summary>
    /// Checks whether every paragraph in a range already has a specific visual alignment run.
    /// </summary>
    public static bool AllParagraphsHaveAlignment(IReadOnlyList<FormatRun> runs, string text, FormatKind kind, int start, int end)
    {
        ArgumentNullException.ThrowIfNull(runs);
        ArgumentNullException.ThrowIfNull(text);
        if (!FormatKinds.IsAlignment(kind))
        {
            return false;
        }

        var normalized = SnapParagraphRuns(runs, text);
        return EnumerateParagraphs(text, start, end).All(paragraph => normalized.Any(run => run.Kind == kind && IntersectsOrSitsIn(run, paragraph)));
    }

    /// <summary>
    /// Returns whether the whole range is already covered by one inline format.
    /// </summary>
    public static bool CoversInline(IReadOnlyList<FormatRun> runs, FormatKind kind, int start, int end)
    {
        ArgumentNullException.ThrowIfNull(runs);
        // Uses the same guard as ToggleInline, so a true result means a toggle there would remove
        // the format.
        if (!FormatKinds.IsToggleInline(kind) || end <= start)
        {
            return false;
        }

        return FullyCovers(runs, kind, start, end);
    }

    /// <summary>
    /// Returns the single color shared by every character in a range, or null when the range is not uniformly
    /// colored with <paramref name="kind" /> (different colors, a gap with no run, or a mix of colored and
    /// uncolored text).
    /// </summary>
    public static string? UniformInlineColor(IReadOnlyList<FormatRun> runs, FormatKind kind, int start, int end)
    {
        ArgumentNullException.ThrowIfNull(runs);
        if (!FormatKinds.IsValuedInline(kind) || end <= start)
        {
            return null;
        }

        string? color = null;
        var covered = start;
        // A sweep over runs sorted by start, like FullyCovers, that also requires one shared
        // color. Red [0,5) and red [5,9) over 0..8 give red. A gap, or blue [5,9), gives null.
        foreach (var run in runs.Where(run => run.Kind == kind).OrderBy(run => run.Start))
        {
            // Runs that end before the covered point add nothing and are skipped.
            if (run.End <= covered)
            {
                continue;
            }

            if (run.Start > covered)
            {
                return null;
            }

            if (color is not null && color != run.ColorHex)
            {
                return null;
            }

            color = run.ColorHex;
            covered = Math.Max(covered, run.End);
            if (covered >= end)
            {
                return color;
            }
        }

        // Reached when the runs end before the range does; a shortfall means part of the range is
        // uncolored.
        return covered < end ? null : color;
    }

    public static int ParagraphStart(string text, int offset)
    {
        return ParagraphRangeMath.Start(text, offset);
    }

    public static int ParagraphEnd(string text, int offset)
    {
        return ParagraphRangeMath.End(text, offset);
    }

    public static IReadOnlyList<ParagraphRange> EnumerateParagraphs(string text, int start, int end)
    {
        return ParagraphRangeMath.Enumerate(text, start, end);
    }

    /// <summary>
    /// Walks runs of this kind in start order, moving a covered mark forward. Runs [0,5) and [5,10)
    /// over 2..9 reach 5 and then 10, so the result is true. Any gap after the mark gives false.
    /// </summary>
    private static bool FullyCovers(IReadOnlyList<FormatRun> runs, FormatKind kind, int start, int end)
    {
        var covered = start;
        foreach (var run in runs.Where(run => run.Kind == kind).OrderBy(run => run.Start))
        {
            if (run.End <= covered)
            {
                continue;
            }

            if (run.Start > covered)
            {
                return false;
            }

            covered = Math.Max(covered, run.End);
            if (covered >= end)
            {
                return true;
            }
        }

        return covered >= end;
    }

    private static List<FormatRun> AddInline(IReadOnlyList<FormatRun> runs, FormatKind kind, int start, int end)
    {
        var updated = runs.ToList();
        updated.Add(new FormatRun(kind, start, end - start, 0));
        return updated;
    }

    /// <summary>
    /// Cuts the range out of every overlapping run of this kind, keeping the part before start and
    /// the part after end as separate runs.
    /// </summary>
    private static List<FormatRun> RemoveInline(IReadOnlyList<FormatRun> runs, FormatKind kind, int start, int end)
    {
        var updated = new List<FormatRun>(runs.Count);
        foreach (var run in runs)
        {
            if (run.Kind != kind || run.End <= start || run.Start >= end)
            {
                updated.Add(run);
                continue;
            }

            if (run.Start < start)
            {
                var leading = run;
                leading.Length = start - run.Start;
                updated.Add(leading);
            }

            if (run.End > end)
            {
                // The trailing part is built as a new run carrying only kind, offsets and indent
                // level.
                updated.Add(new FormatRun(kind, end, run.End - end, run.IndentLevel));
            }
        }

        return updated;
    }

    /// <summary>
    /// Start is clamped into [0, textLength] and end into [start, textLength], so no length can be
    /// negative. For example, [-3, 5) with length 4 becomes [0, 4).
    /// </summary>
    private static FormatRun Clamp(FormatRun run, int textLength)
    {
        var start = Math.Clamp(run.Start, 0, textLength);
        var end = Math.Clamp(run.End, start, textLength);
        var clamped = run;
        clamped.Start = start;
        clamped.Length = end - start;
        return clamped;
    }

    private static List<FormatRun> MergeInline(IEnumerable<FormatRun> inlineRuns)
    {
        var merged = new List<FormatRun>();
        // Zero-length inline runs are discarded. Sorting by kind, indent and color before start
        // puts mergeable runs next to each other.
        foreach (var run in inlineRuns.Where(run => run.Length > 0)
                     .OrderBy(run => (int)run.Kind)
                     .ThenBy(run => run.IndentLevel)
                     .ThenBy(run => run.ColorHex, StringComparer.Ordinal)
                     .ThenBy(run => run.Start))
        {
            if (merged.Count > 0)
            {
                var last = merged[^1];
                // Runs that overlap or just touch are merged: bold [0,4) and bold [4,7) become
                // [0,7). A run with a different color starts a new entry.
                if (last.Kind == run.Kind && last.IndentLevel == run.IndentLevel && last.ColorHex == run.ColorHex && run.Start <= last.End)
                {
                    var end = Math.Max(last.End, run.End);
                    var extended = last;
                    extended.Length = end - last.Start;
                    merged[^1] = extended;
                    continue;
                }
            }

            merged.Add(run);
        }

        return merged;
    }

    /// <summary>
    /// Structural, list and alignment runs are kept in separate groups, so one paragraph can hold
    /// one of each. Within a group, the last run seen at a given start replaces earlier ones.
    /// </summary>
    private static List<FormatRun> DedupeParagraphs(IEnumerable<FormatRun> paragraphRuns)
    {
        var structuralByStart = new Dictionary<int, FormatRun>();
        var listByStart = new Dictionary<int, FormatRun>();
        var alignmentByStart = new Dictionary<int, FormatRun>();
        foreach (var run in paragraphRuns)
        {
            var bucket = FormatKinds.IsAlignment(run.Kind)
                ? alignmentByStart
                : FormatKinds.IsList(run.Kind) ? listByStart : structuralByStart;
            bucket[run.Start] = run;
        }

        return structuralByStart.Values.Concat(listByStart.Values).Concat(alignmentByStart.Values).ToList();
    }

    private static bool Intersects(FormatRun run, ParagraphRange paragraph)
    {
        // An empty paragraph has no interior, so a run counts if it spans or touches that
        // paragraph's start.
        if (paragraph.Length == 0)
        {
            return run.Start <= paragraph.Start && run.End >= paragraph.Start;
        }

        // Half-open overlap: a run that ends exactly where the paragraph starts does not count.
        return run.Start < paragraph.End && run.End > paragraph.Start;
    }

    private static bool IntersectsOrSitsIn(FormatRun run, ParagraphRange paragraph)
    {
        // A zero-length caret run counts when it sits anywhere in the paragraph, including its end
        // offset.
        if (run.Length == 0)
        {
            return run.Start >= paragraph.Start && run.Start <= paragraph.End;
        }

        return Intersects(run, paragraph);
    }

    /// <summary>
    /// Finds any existing list level touching a paragraph so mixed list actions preserve indentation.
    /// </summary>
    private static int ExistingListIndent(IReadOnlyList<FormatRun> runs, ParagraphRange paragraph)
    {
        // The first list run overlapping the paragraph wins; with none, the level is NoIndent.
        foreach (var run in runs)
        {
            if (FormatKinds.IsList(run.Kind) && Intersects(run, paragraph))
            {
                return run.IndentLevel;
            }
        }

        return NoIndent;
    }

    /// <summary>
    /// Returns the largest run end, never less than floor; an empty list gives floor.
    /// </summary>
    private static int MaxEnd(IReadOnlyList<FormatRun> runs, int floor)
    {
        var end = floor;
        foreach (var run in runs)
        {
            end = Math.Max(end, run.End);
        }

        return end;
    }
}
