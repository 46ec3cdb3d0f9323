namespace Elvoro.Core.Analytics.Consensus;

/// <summary>
/// How the consensus pass reads a set of overlapping passage marks.
/// </summary>
public sealed record ConsensusOptions
{
    /// <summary>
    /// How close two approximately-bounded marks must come to count as marking the same place.
    /// Eighty characters is roughly one comfortable line of reading.
    /// </summary>
    public int AdjacencyToleranceCharacters { get; init; } = 80;

    /// <summary>How many readers must agree before a span counts as a hotspot.</summary>
    public int MinimumReaders { get; init; } = 2;

    /// <summary>
    /// Shared instance; being a record with init-only settings, callers derive variants with a
    /// with-expression instead of altering this one.
    /// </summary>
    public static ConsensusOptions Default { get; } = new();
}
