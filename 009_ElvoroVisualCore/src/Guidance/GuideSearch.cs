namespace Elvoro.VisualCore.Guidance;

/// <summary>One step of one chapter that a search text matched, kept together with where to open it.</summary>
public sealed record GuideSearchMatch(
    GuidedTourChapter Chapter,
    GuidedTourStep Step,
    int ChapterIndex,
    int StepIndex);

/// <summary>
/// Searches the guide's own vocabulary — chapter and step titles, summaries, and the
/// capability/evidence/exercise prose — and nothing else.
/// </summary>
public static class GuideSearch
{
    /// <summary>Every step whose own title, capability, evidence, or exercise prose contains <paramref name="query"/> (case-insensitive). Every step of a chapter whose title or summary matches is a match, even when its own prose does not. A blank or whitespace-only query matches nothing.</summary>
    public static IReadOnlyList<GuideSearchMatch> Find(IReadOnlyList<GuidedTourChapter> chapters, string query)
    {
        ArgumentNullException.ThrowIfNull(chapters);
        ArgumentNullException.ThrowIfNull(query);

        // Trimming means a query of "  scene  " matches "scene", and a query of only spaces
        // returns no matches rather than every card.
        string trimmed = query.Trim();
        if (trimmed.Length == 0)
        {
            return [];
        }

        List<GuideSearchMatch> matches = [];
        for (int chapterIndex = 0; chapterIndex < chapters.Count; chapterIndex++)
        {
            GuidedTourChapter chapter = chapters[chapterIndex];
            // Checked once per chapter; when it matches, every card of the chapter is listed even
            // if its own prose lacks the text.
            bool chapterMatched = Contains(chapter.Title, trimmed) || Contains(chapter.Summary, trimmed);
            for (int stepIndex = 0; stepIndex < chapter.Steps.Count; stepIndex++)
            {
                GuidedTourStep step = chapter.Steps[stepIndex];
                if (chapterMatched || StepMatches(step, trimmed))
                {
                    // Indexes are recorded so a match can be opened with SelectChapter followed by
                    // SelectStep.
                    matches.Add(new GuideSearchMatch(chapter, step, chapterIndex, stepIndex));
                }
            }
        }

        // Results follow catalogue order, chapter by chapter and card by card, and each card
        // appears at most once.
        return matches;
    }

    private static bool StepMatches(GuidedTourStep step, string query) =>
        Contains(step.Title, query)
        || Contains(step.Capability, query)
        || Contains(step.Evidence, query)
        || Contains(step.TryThis, query);

    /// <summary>
    /// Ordinal comparison ignoring case, with no culture rules, so matching does not change with
    /// the user's locale.
    /// </summary>
    private static bool Contains(string text, string query) => text.Contains(query, StringComparison.OrdinalIgnoreCase);
}
