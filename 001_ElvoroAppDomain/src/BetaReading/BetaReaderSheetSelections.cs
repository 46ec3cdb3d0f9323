/*
 * Holds the reader's chosen timelines, excluded and required metric keys, feedback level keys and
 * a favorites flag. Equality treats each list as a set, so order and repeated entries are ignored.
 * The hash uses only distinct-entry counts and the flag, which keeps it consistent with that set
 * equality.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Elvoro.AppDomain.BetaReading;

/// <summary>
/// The reader-editable part of a prepared sheet request.
/// </summary>
public sealed record BetaReaderSheetSelections
{
    /// <summary>
    /// All four lists are empty and CollectFavorites is false, so any selections with empty lists
    /// and the flag off compare equal to this instance.
    /// </summary>
    public static readonly BetaReaderSheetSelections Empty = new(
        Array.Empty<Guid>(),
        Array.Empty<Guid>(),
        Array.Empty<Guid>(),
        Array.Empty<string>());

    public BetaReaderSheetSelections(
        IReadOnlyList<Guid> timelineIds,
        IReadOnlyList<Guid> excludedMetricKeyIds,
        IReadOnlyList<Guid> requiredMetricKeyIds,
        IReadOnlyList<string> feedbackLevelKeys,
        bool collectFavorites = false)
    {
        // Null lists are rejected, but empty ones are allowed. Each list is kept by reference as
        // passed in.
        ArgumentNullException.ThrowIfNull(timelineIds);
        ArgumentNullException.ThrowIfNull(excludedMetricKeyIds);
        ArgumentNullException.ThrowIfNull(requiredMetricKeyIds);
        ArgumentNullException.ThrowIfNull(feedbackLevelKeys);
        TimelineIds = timelineIds;
        ExcludedMetricKeyIds = excludedMetricKeyIds;
        RequiredMetricKeyIds = requiredMetricKeyIds;
        FeedbackLevelKeys = feedbackLevelKeys;
        CollectFavorites = collectFavorites;
    }

    public IReadOnlyList<Guid> TimelineIds { get; }

    public IReadOnlyList<Guid> ExcludedMetricKeyIds { get; }

    public IReadOnlyList<Guid> RequiredMetricKeyIds { get; }

    public IReadOnlyList<string> FeedbackLevelKeys { get; }

    public bool CollectFavorites { get; }

    /// <summary>
    /// Each of this instance's lists becomes a hash set that is compared to the other's list, with
    /// ordinal string comparison for level keys. For example, timelines [a, b, a] and [b, a] are
    /// equal.
    /// </summary>
    public bool Equals(BetaReaderSheetSelections? other) =>
        other is not null
        && TimelineIds.ToHashSet().SetEquals(other.TimelineIds)
        && ExcludedMetricKeyIds.ToHashSet().SetEquals(other.ExcludedMetricKeyIds)
        && RequiredMetricKeyIds.ToHashSet().SetEquals(other.RequiredMetricKeyIds)
        && FeedbackLevelKeys.ToHashSet(StringComparer.Ordinal).SetEquals(other.FeedbackLevelKeys)
        && CollectFavorites == other.CollectFavorites;

    /// <summary>
    /// Equal sets always have equal distinct counts, so equal instances hash alike. Different
    /// selections of the same sizes collide, which affects only speed.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(
        TimelineIds.Distinct().Count(),
        ExcludedMetricKeyIds.Distinct().Count(),
        RequiredMetricKeyIds.Distinct().Count(),
        HashCode.Combine(FeedbackLevelKeys.Distinct(StringComparer.Ordinal).Count(), CollectFavorites));
}
