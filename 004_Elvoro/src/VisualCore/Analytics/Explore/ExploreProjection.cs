using System.Collections.Immutable;

namespace Elvoro.VisualCore.Analytics.Explore
{
    /// <summary>
    /// One ending outcome together with the story subjects for which it is specific.
    /// </summary>
    /// <remarks>
    /// Outcome identity is the (outcome, subject-set) tuple. The same Guid on two different
    /// subject sets identifies two different outcomes.
    /// </remarks>
    public readonly record struct ExploreOutcomeIdentity(Guid OutcomeId, ImmutableArray<Guid> SubjectTagIds);

    /// <summary>Fortune total for one character.</summary>
    public readonly record struct ExploreCharacterFortuneTotal(Guid TagId, int Total);

    /// <summary>Relationship total from one tag toward another tag.</summary>
    public readonly record struct ExploreRelationshipTotal(Guid SourceTagId, Guid TargetTagId, int Total);

    /// <summary>
    /// Terminal facts for one route.
    /// </summary>
    public sealed record ExploreEndingFacts(
        Guid RouteId,
        IReadOnlyList<ExploreOutcomeIdentity> Outcomes,
        IReadOnlyList<ExploreCharacterFortuneTotal> CharacterFortunes,
        IReadOnlyList<ExploreRelationshipTotal> Relationships);

    /// <summary>
    /// Differences between two sets of terminal facts, counted per kind.
    /// </summary>
    public readonly record struct EndingDifferenceCounts(
        int OutcomeDifferences,
        int FortuneDifferences,
        int RelationshipDifferences)
    {
        /// <summary>
        /// Sums the three kinds with equal weight, so one outcome difference counts the same as one
        /// fortune or relationship difference.
        /// </summary>
        public int Total => OutcomeDifferences + FortuneDifferences + RelationshipDifferences;
    }
}
