/*
 * Exposes a single compile-time integer constant for consensus analytics.
 */
namespace Elvoro.Core.Analytics.Consensus;

public static class ConsensusThresholds
{
    public const int SentenceGapCharacters = 80;
}
