namespace Elvoro.Core.Text;

/// <summary>
/// Pure draft-status nudge policy from a crystallizing outline toward writing.
/// The host owns read-only bindings and in-memory dismissal state; this owns the thresholds.
/// </summary>
public static class DraftStatusNudgeRules
{
    /// <summary>Body words at which a non-empty Outline reads as an actual draft.</summary>
    public const int SubstantialDraftWordCount = 800;

    /// <summary>
    /// True when the host should surface a read-only nudge that this idea reads as a draft —
    /// a crystallizing outline — while its status is still "outline". Never for other statuses
    /// (already a draft, or finished; those are owned by the status model).
    /// </summary>
    public static bool ShouldSuggestDraftPromotion(bool isOutline, int wordCount)
    {
        // Both conditions are required; for example, 800 words in an outline nudges, while 799
        // words, or any count in another status, does not.
        return isOutline && wordCount >= SubstantialDraftWordCount;
    }
}
