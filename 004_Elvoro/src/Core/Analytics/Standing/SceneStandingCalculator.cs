namespace Elvoro.Core.Analytics.Standing;

using System;
using System.Collections.Generic;
using System.Linq;

public static class SceneStandingCalculator
{
    /// <summary>
    /// Highest standing first; equal standings keep their input order through the captured index.
    /// </summary>
    public static IReadOnlyList<SceneStanding> Rank(IReadOnlyList<SceneStandingInput> places)
    {
        ArgumentNullException.ThrowIfNull(places);
        return places
            .Select((place, order) => new { place, order, standing = Compute(place) })
            .OrderByDescending(entry => entry.standing.Standing)
            .ThenBy(entry => entry.order)
            .Select(entry => entry.standing)
            .ToList();
    }

    public static SceneStanding Compute(SceneStandingInput place)
    {
        ArgumentNullException.ThrowIfNull(place);
        ArgumentOutOfRangeException.ThrowIfNegative(place.PositiveReactions);
        ArgumentOutOfRangeException.ThrowIfNegative(place.NegativeReactions);
        ArgumentOutOfRangeException.ThrowIfNegative(place.ReaderCount);

        // A null share skips the range check and later takes the 0.5 default.
        if (place.ScoreShare is { } share)
        {
            ArgumentOutOfRangeException.ThrowIfLessThan(share, 0.0);
            ArgumentOutOfRangeException.ThrowIfGreaterThan(share, 1.0);
        }

        // Zero readers is treated as one to avoid dividing by zero.
        var readerCount = Math.Max(1, place.ReaderCount);
        // Net reactions per reader, clamped to [-1, 1]. Example: 30 positive, 10 negative, 100
        // readers gives 0.2.
        var reactionPull = Math.Clamp((double)(place.PositiveReactions - place.NegativeReactions) / readerCount, -1.0, 1.0);
        var scoreShare = place.ScoreShare ?? 0.5;
        // The reaction pull moves standing by at most 0.25, so standing spans [-0.25, 1.25].
        // Example: share 0.6 with pull 0.2 gives 0.65.
        var standing = scoreShare + SceneStandingThresholds.ReactionWeight * reactionPull;
        return new SceneStanding(
            place.Key,
            scoreShare,
            reactionPull,
            standing,
            place.PositiveReactions,
            place.NegativeReactions);
    }
}

/// <param name="ScoreShare">A scene's normalized [0, 1] share of free-standing points when every participant scored the game; null selects the documented 0.5 default.</param>
/// <param name="PositiveReactions">Distinct readers who reacted positively after attribution and moderation, without weighting any reactor or score participant.</param>
/// <param name="NegativeReactions">Distinct readers who reacted negatively after attribution and moderation, without weighting any reactor or score participant.</param>
/// <param name="ReaderCount">Distinct readers who reached the scene; Compute treats zero as one so an ineligible reader population has no reaction pull.</param>
public sealed record SceneStandingInput(Guid Key, double? ScoreShare, int PositiveReactions, int NegativeReactions, int ReaderCount);

public sealed record SceneStanding(
    Guid Key,
    double ScoreShare,
    double ReactionPull,
    double Standing,
    int PositiveReactions,
    int NegativeReactions)
{
    /// <summary>
    /// True whenever any reaction exists, even if positives and negatives cancel to a pull of zero.
    /// </summary>
    public bool HasReactionPull => PositiveReactions > 0 || NegativeReactions > 0;
}
