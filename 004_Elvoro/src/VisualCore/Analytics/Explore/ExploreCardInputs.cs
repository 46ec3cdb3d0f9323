/*
 * Carries every fact the Explore card-candidate generator reads as one immutable record, with two
 * small fact structs for fortune turns and relationship reversals. Each of the seven list
 * properties is redeclared so that its constructor argument passes through RequireNonNull, which
 * rejects a null list. The two type ids, the character-appearance flag, the word count and the
 * library summary are taken as given. Empty supplies a shared blank project built from empty
 * arrays.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace Elvoro.VisualCore.Analytics.Explore;

/// <summary>
/// One fortune-parity turn: a tag whose current-parity reading changed between two
/// consecutive beats.
/// </summary>
public readonly record struct ExploreFortuneTurnFact(Guid TagId, string Name, int SceneIndex, string? SceneTitle, double Change);

/// <summary>
/// A relationship that flipped sign between two beats.
/// </summary>
public readonly record struct ExploreRelationshipReversalFact(Guid SourceTagId, Guid TargetTagId,
    string? Label, int SceneIndex, string? SceneTitle, int StrengthAtFlip = 0);

/// <summary>
/// The complete deterministic input to the Explore card-candidate generator. Every field is
/// native project domain state.
/// </summary>
public sealed record ExploreCardInputs(
    IReadOnlyList<ExploreSectionFact> Sections,
    IReadOnlyList<ExploreThreadFact> Threads,
    Guid? CharacterTypeId,
    bool HasCharacterAppearance,
    IReadOnlyList<ExploreEndingDifferenceFact> EndingDifferences,
    IReadOnlyList<ExploreDraftShapeFact> DraftShapes,
    IReadOnlyList<ExploreMetricTurnFact> MetricTurns,
    IReadOnlyList<ExploreFortuneTurnFact> FortuneTurns,
    IReadOnlyList<ExploreRelationshipReversalFact> RelationshipReversals,
    Guid? LocationTypeId = null,
    int TotalManuscriptWords = 0,
    ExploreLibrarySummary? LibrarySummary = null)
{
    /// <summary>
    /// Redeclaring the property replaces the generated one, so the null check runs at construction;
    /// a null Sections argument throws ArgumentNullException naming "Sections".
    /// </summary>
    public IReadOnlyList<ExploreSectionFact> Sections { get; init; } = RequireNonNull(Sections);

    public IReadOnlyList<ExploreThreadFact> Threads { get; init; } = RequireNonNull(Threads);

    public IReadOnlyList<ExploreEndingDifferenceFact> EndingDifferences { get; init; } = RequireNonNull(EndingDifferences);

    public IReadOnlyList<ExploreDraftShapeFact> DraftShapes { get; init; } = RequireNonNull(DraftShapes);

    /// <summary>
    /// The same check applies to each redeclared list, so code reading these properties needs no
    /// null guard after construction.
    /// </summary>
    public IReadOnlyList<ExploreMetricTurnFact> MetricTurns { get; init; } = RequireNonNull(MetricTurns);

    public IReadOnlyList<ExploreFortuneTurnFact> FortuneTurns { get; init; } = RequireNonNull(FortuneTurns);

    public IReadOnlyList<ExploreRelationshipReversalFact> RelationshipReversals { get; init; } = RequireNonNull(RelationshipReversals);

    /// <summary>An empty input: a blank project.</summary>
    public static ExploreCardInputs Empty { get; } = new(
        Array.Empty<ExploreSectionFact>(),
        Array.Empty<ExploreThreadFact>(),
        CharacterTypeId: null,
        HasCharacterAppearance: false,
        Array.Empty<ExploreEndingDifferenceFact>(),
        Array.Empty<ExploreDraftShapeFact>(),
        Array.Empty<ExploreMetricTurnFact>(),
        Array.Empty<ExploreFortuneTurnFact>(),
        Array.Empty<ExploreRelationshipReversalFact>());

    /// <summary>
    /// CallerArgumentExpression fills parameterName with the caller's argument text, so
    /// RequireNonNull(Threads) reports "Threads" without a literal string; a non-null value is
    /// returned as is.
    /// </summary>
    private static T RequireNonNull<T>(T value, [CallerArgumentExpression(nameof(value))] string? parameterName = null)
        where T : class =>
        value ?? throw new ArgumentNullException(parameterName);
}
