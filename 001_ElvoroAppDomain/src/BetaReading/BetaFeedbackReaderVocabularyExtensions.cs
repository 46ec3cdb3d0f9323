namespace Elvoro.AppDomain.BetaReading;

/// <summary>Convenience predicates over a reader's expressive reaction vocabulary, so callers do not restate the
/// warm-versus-cold split inline. This extension is the one place that decides which reaction counts as warm.</summary>
public static class BetaFeedbackReaderVocabularyExtensions
{
    /// <summary>True when the reader's reaction stamp is anything but <see cref="BetaFeedbackReaction.None"/>.</summary>
    public static bool IsStamped(this BetaFeedbackReaction reaction) => reaction != BetaFeedbackReaction.None;

    /// <summary>True for the warm reaction, <see cref="BetaFeedbackReaction.LovedIt"/>.</summary>
    public static bool IsWarm(this BetaFeedbackReaction reaction) => reaction == BetaFeedbackReaction.LovedIt;

    /// <summary>A stamped reaction that is not <see cref="BetaFeedbackReaction.LovedIt"/> -- the cold side.</summary>
    public static bool IsCold(this BetaFeedbackReaction reaction) => reaction.IsStamped() && !reaction.IsWarm();
}
