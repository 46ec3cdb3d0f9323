namespace Elvoro.VisualCore.Guidance;

/// <summary>
/// One card of the guided introduction. Every card names a real capability and its proof,
/// and a card's prose follows from its capability and evidence. Links join a card to the
/// existing Learn section and diagnostic cue that already explain and show the capability;
/// they never duplicate them.
/// </summary>
public sealed record GuidedTourStep
{
    /// <summary>
    /// The guide content names its arguments after what the card tells the learner: what the
    /// capability does, the internals that prove it, where to try it, and the control it points at.
    /// </summary>
    public GuidedTourStep(string id, string title, string whatItDoes, string internals, string trySection, string sectionId, string controlId)
    {
        Id = id;
        Title = title;
        Capability = whatItDoes;
        Evidence = internals;
        TryThis = trySection;
        SectionId = sectionId;
        CueId = controlId;
    }

    public string Id { get; init; }
    public string Title { get; init; }
    public string Capability { get; init; }
    public string Evidence { get; init; }
    public string TryThis { get; init; }
    public string SectionId { get; init; }
    public string CueId { get; init; }
}

/// <summary>
/// Which card of which chapter the learner is on. Pure navigation state: "watch this thing"
/// topics enter the guide on the first card of their chapter, so following one is the same
/// as beginning the guide there.
/// </summary>
public sealed class GuidedTourCursor
{
    /// <summary>
    /// Held by reference and never copied, so the chapter list and each chapter's cards must not
    /// change after construction or the indexes can point past the end.
    /// </summary>
    private readonly IReadOnlyList<GuidedTourChapter> _chapters;

    public GuidedTourCursor(IReadOnlyList<GuidedTourChapter> chapters)
    {
        ArgumentNullException.ThrowIfNull(chapters);
        // An empty guide or an empty chapter would leave CurrentStep with no card to return, so
        // both are rejected here rather than on first access.
        if (chapters.Count == 0)
        {
            throw new ArgumentException("A product guide must contain at least one chapter.", nameof(chapters));
        }

        if (chapters.Any(chapter => chapter.Steps.Count == 0))
        {
            throw new ArgumentException("Every product-guide chapter must contain at least one card.", nameof(chapters));
        }

        _chapters = chapters;
        // Fixed at construction: a catalogue of chapters with 3, 5 and 2 cards gives a total of
        // 10.
        ProgressTotal = chapters.Sum(chapter => chapter.Steps.Count);
    }

    /// <summary>O(1): unlike counting cards up to the cursor, this never rescans the catalogue.</summary>
    public int ChapterIndex { get; private set; }

    /// <summary>O(1): the cursor's index into the current chapter, never a scan.</summary>
    public int StepIndex { get; private set; }

    /// <summary>O(1); leaves the cursor untouched.</summary>
    public GuidedTourChapter CurrentChapter => _chapters[ChapterIndex];

    /// <summary>O(1); leaves the cursor untouched.</summary>
    public GuidedTourStep CurrentStep => CurrentChapter.Steps[StepIndex];

    /// <summary>O(chapter count): recomputed from scratch on every access rather than cached on the cursor, so it can never drift out of step with the two indexes it reads.</summary>
    public int ProgressPosition =>
        _chapters.Take(ChapterIndex).Sum(chapter => chapter.Steps.Count) + StepIndex + 1;

    /// <summary>
    /// Equals the ProgressPosition of the last card, so a counter of "position of total" reads 10
    /// of 10 at the end.
    /// </summary>
    public int ProgressTotal { get; }

    /// <summary>O(1); leaves the cursor untouched.</summary>
    public bool CanMovePrevious => ChapterIndex > 0 || StepIndex > 0;

    /// <summary>O(1); leaves the cursor untouched.</summary>
    public bool CanMoveNext => ChapterIndex < _chapters.Count - 1 || StepIndex < CurrentChapter.Steps.Count - 1;

    /// <summary>
    /// Indexes (0, 0) always name a card, since the constructor guarantees a non-empty first
    /// chapter.
    /// </summary>
    public void Reset() => (ChapterIndex, StepIndex) = (0, 0);

    /// <summary>
    /// Moving to a chapter always lands on its first card, which is how a followed topic begins the
    /// guide there.
    /// </summary>
    public void SelectChapter(int chapterIndex)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(chapterIndex);
        if (chapterIndex >= _chapters.Count)
        {
            throw new ArgumentOutOfRangeException(nameof(chapterIndex));
        }

        ChapterIndex = chapterIndex;
        StepIndex = 0;
    }

    /// <summary>
    /// Only moves within the current chapter; the range check uses that chapter's card count, so
    /// call SelectChapter first.
    /// </summary>
    public void SelectStep(int stepIndex)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(stepIndex);
        if (stepIndex >= CurrentChapter.Steps.Count)
        {
            throw new ArgumentOutOfRangeException(nameof(stepIndex));
        }

        StepIndex = stepIndex;
    }

    public bool MovePrevious()
    {
        if (!CanMovePrevious)
        {
            return false;
        }

        // Crossing a chapter boundary backwards lands on the previous chapter's last card, not its
        // first, so Previous exactly undoes Next.
        if (StepIndex > 0)
        {
            StepIndex--;
        }
        else
        {
            ChapterIndex--;
            // ChapterIndex must already be decremented here so CurrentChapter reads the previous
            // chapter's count.
            StepIndex = CurrentChapter.Steps.Count - 1;
        }

        return true;
    }

    public bool MoveNext()
    {
        // Returns false at either end instead of wrapping or throwing, leaving the cursor where it
        // was.
        if (!CanMoveNext)
        {
            return false;
        }

        // At the last card of a chapter, Next enters the following chapter at card 0.
        if (StepIndex < CurrentChapter.Steps.Count - 1)
        {
            StepIndex++;
        }
        else
        {
            ChapterIndex++;
            StepIndex = 0;
        }

        return true;
    }
}
