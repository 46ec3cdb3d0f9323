namespace Elvoro.Core.Analytics.Reading;

/// <summary>
/// Pure walk-order computation of the reading-retention curve. It imports nothing from
/// any app project — callers normalise participant identity into opaque keys and pass a
/// <see cref="ReaderPositionRead"/> per participant per position, where a read is that
/// participant's response on one response target or their reading of one content block.
/// </summary>
public static class ReadingRetentionCalculator
{
    /// <summary>
    /// Reader keys match by ordinal comparison that ignores case, so "Ab" and "ab" are the same
    /// participant at a position.
    /// </summary>
    private sealed class ReadKeyComparer : IEqualityComparer<(int PositionIndex, string ReaderKey)>
    {
        public static ReadKeyComparer Instance { get; } = new();

        public bool Equals(
            (int PositionIndex, string ReaderKey) left,
            (int PositionIndex, string ReaderKey) right) =>
            left.PositionIndex == right.PositionIndex
            && string.Equals(left.ReaderKey, right.ReaderKey, StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// The hash must use the same case-insensitive comparer as Equals. Otherwise keys differing
        /// only in case would land in different buckets.
        /// </summary>
        public int GetHashCode((int PositionIndex, string ReaderKey) key) =>
            HashCode.Combine(key.PositionIndex, StringComparer.OrdinalIgnoreCase.GetHashCode(key.ReaderKey));
    }

    /// <summary>
    /// A participant counts as engaged with a position when they have evidence there
    /// (a response or an answered question), or when their observed dwell there is at least
    /// <see cref="ReadingRetentionThresholds.ReadTimeShareOfAverage"/> of the mean dwell of
    /// the timed participants at that position.
    /// </summary>
    private static HashSet<(int PositionIndex, string ReaderKey)> CountedReads(
        IReadOnlyDictionary<(int PositionIndex, string ReaderKey), (bool HasEvidence, int? TimeSeconds)> folded,
        int positionCount)
    {
        // These arrays are indexed by position. That is safe only because Fold has already
        // rejected indexes outside 0..positionCount-1.
        var totalSeconds = new double[positionCount];
        var timedParticipants = new int[positionCount];
        foreach (var ((positionIndex, _), (_, timeSeconds)) in folded)
        {
            // Null and zero dwell are both excluded from the mean. Readers with evidence still
            // feed the mean when they are timed.
            if (timeSeconds is > 0)
            {
                totalSeconds[positionIndex] += timeSeconds.Value;
                timedParticipants[positionIndex] += 1;
            }
        }

        var counted = new HashSet<(int PositionIndex, string ReaderKey)>(
            folded.Count,
            ReadKeyComparer.Instance);
        foreach (var ((positionIndex, readerKey), (hasEvidence, timeSeconds)) in folded)
        {
            if (hasEvidence)
            {
                counted.Add((positionIndex, readerKey));
                continue;
            }

            // A position with no timed participant has no mean, which also avoids dividing by
            // zero. An untimed read without evidence never counts.
            if (timedParticipants[positionIndex] == 0 || timeSeconds is not > 0)
            {
                continue;
            }

            // For example, timed dwells of 10 s and 30 s give a mean of 20 s and a cutoff of 10 s.
            // An evidence-free reader at 10 s then counts, while one at 9 s does not.
            var averageSeconds = totalSeconds[positionIndex] / timedParticipants[positionIndex];
            if (timeSeconds.Value >= averageSeconds * ReadingRetentionThresholds.ReadTimeShareOfAverage)
            {
                counted.Add((positionIndex, readerKey));
            }
        }

        return counted;
    }

    /// <summary>
    /// Derive the curve over a walk of <paramref name="positionCount"/> positions.
    /// Reads must carry position indexes within that walk and computed totals inside Int32.
    /// </summary>
    public static ReadingRetentionCurve Compute(
        int positionCount,
        IReadOnlyList<ReaderPositionRead> reads,
        ReadingRetentionOptions options)
    {
        // Option counts are checked even when the result turns out empty, so bad options always
        // throw.
        ArgumentOutOfRangeException.ThrowIfNegative(positionCount);
        ArgumentNullException.ThrowIfNull(reads);
        ArgumentNullException.ThrowIfNull(options);
        ArgumentOutOfRangeException.ThrowIfNegative(options.LeadingVolatilePositions);
        ArgumentOutOfRangeException.ThrowIfNegative(options.TrailingVolatilePositions);

        // Fold runs before the zero-position check, so every read is validated against the walk
        // first. With positionCount 0, any read throws.
        var folded = Fold(reads, positionCount);
        if (positionCount == 0 || folded.Count == 0)
        {
            return ReadingRetentionCurve.Empty;
        }

        var counted = CountedReads(folded, positionCount);
        // Reads can exist and still all fail the dwell test, which is another route to the empty
        // curve.
        if (counted.Count == 0)
        {
            return ReadingRetentionCurve.Empty;
        }

        // A reader's endpoint is their own furthest counted position.
        var furthestByReader = FurthestPositionByReader(counted);
        // A reader is treated as present at every position up to their furthest one, even
        // positions they skipped, so the counts never increase along the walk.
        var readerCounts = SurvivalCounts(furthestByReader, positionCount);
        var points = BuildPoints(readerCounts);

        return new ReadingRetentionCurve(
            points,
            TotalReaderCount: furthestByReader.Count,
            FinishedReaderCount: readerCounts[readerCounts.Length - 1],
            FindDrops(points, readerCounts, options));
    }

    /// <summary>
    /// Each reader's endpoint: their own furthest counted position on the walk.
    /// Readers with no counted read anywhere contribute nothing.
    /// </summary>
    private static Dictionary<string, int> FurthestPositionByReader(
        HashSet<(int PositionIndex, string ReaderKey)> counted)
    {
        var furthestByReader = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        foreach (var (positionIndex, readerKey) in counted)
        {
            // The same reader key in different letter case folds into one endpoint, matching the
            // case-insensitive comparer.
            furthestByReader[readerKey] = furthestByReader.TryGetValue(
                readerKey,
                out var current) ? Math.Max(current, positionIndex) : positionIndex;
        }

        return furthestByReader;
    }

    /// <summary>
    /// Cohort (suffix) counts over the walk from a reader's own endpoint: a reader's
    /// survival is complete only on positions up to and including that endpoint.
    /// </summary>
    private static int[] SurvivalCounts(
        IReadOnlyDictionary<string, int> furthestByReader,
        int positionCount)
    {
        var newlyLost = new int[positionCount];
        foreach (var furthest in furthestByReader.Values)
        {
            // Every endpoint is a valid index because it comes from a validated position.
            newlyLost[furthest] += 1;
        }

        var readerCounts = new int[positionCount];
        var cohort = furthestByReader.Count;
        // Each reader is counted at every position up to their endpoint and removed after it. For
        // example, endpoints 0, 2 and 2 over three positions give counts 3, 2, 2.
        for (var index = 0; index < positionCount; index++)
        {
            readerCounts[index] = cohort;
            cohort -= newlyLost[index];
        }

        return readerCounts;
    }

    private static
        Dictionary<(int PositionIndex, string ReaderKey), (bool HasEvidence, int? TimeSeconds)>
        Fold(IReadOnlyList<ReaderPositionRead> reads, int positionCount)
    {
        // Accrete per participant per position: any evidence wins, and observed dwell is
        // kept as the longest single view rather than double-counted across repeats.
        var folded = new Dictionary<(int PositionIndex, string ReaderKey), (bool HasEvidence, int? TimeSeconds)>(
            reads.Count,
            ReadKeyComparer.Instance);
        foreach (var (positionIndex, rawReaderKey, hasResponse, rawTimeSeconds, hasAnsweredQuestion) in reads)
        {
            // Validation runs before the blank-key skip, so a bad read with a blank key still
            // throws.
            ArgumentOutOfRangeException.ThrowIfNegative(positionIndex, nameof(reads));
            ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(positionIndex, positionCount, nameof(reads));
            if (rawTimeSeconds is { } candidateTimeSeconds)
            {
                ArgumentOutOfRangeException.ThrowIfNegative(candidateTimeSeconds, nameof(reads));
            }

            // A null, empty or whitespace key identifies nobody, so that read is dropped. Keys are
            // trimmed, so " a" and "a" merge.
            var readerKey = (rawReaderKey ?? string.Empty).Trim();
            if (readerKey.Length == 0)
            {
                continue;
            }

            var key = (positionIndex, readerKey);
            if (!folded.TryGetValue(key, out var current))
            {
                folded[key] = (hasResponse || hasAnsweredQuestion, rawTimeSeconds);
                continue;
            }

            // When only one view is timed, its time is kept. When both are timed, the longer
            // single view wins and the two are never summed.
            int? mergedTime = (current.TimeSeconds, rawTimeSeconds) switch
            {
                (null, var only) => only,
                (var only, null) => only,
                (var retained, var observed) => Math.Max(retained.Value, observed.Value),
            };
            folded[key] = (current.HasEvidence || hasResponse || hasAnsweredQuestion, mergedTime);
        }

        return folded;
    }

    private static IReadOnlyList<ReadingRetentionPoint> BuildPoints(int[] readerCounts)
    {
        // The first count equals all distinct readers and is positive on every path from Compute,
        // so cumulative is always set there. The null branch only guards a zero cohort.
        var cohort = readerCounts[0];
        var points = new ReadingRetentionPoint[readerCounts.Length];
        for (var index = 0; index < readerCounts.Length; index++)
        {
            double? cumulative = cohort is 0 ? null : (double)readerCounts[index] / cohort;
            var previous = index == 0 ? 0 : readerCounts[index - 1];
            // A previous count of 0 forces the current count to 0 as well. The marginal is left
            // null rather than dividing 0 by 0.
            double? marginal = index == 0 || previous == 0 ? null : (double)readerCounts[index] / previous;

            points[index] = new ReadingRetentionPoint(
                index,
                readerCounts[index],
                cumulative,
                marginal,
                marginal is { } value ? ReadingRetentionThresholds.Band(value) : null);
        }

        return points;
    }

    /// <summary>
    /// A hop into position M is measured at M and indicts M-1, the position the lost
    /// readers last reached. Hops inside the leading and trailing volatile windows are
    /// not reported. Drops are ordered from the lowest marginal retention.
    /// </summary>
    private static IReadOnlyList<ReadingRetentionDrop> FindDrops(
        IReadOnlyList<ReadingRetentionPoint> points,
        int[] readerCounts,
        ReadingRetentionOptions options)
    {
        // With the defaults and 10 points, the loop covers measured positions 3 through 6. Those
        // drops indict positions 2 through 5.
        var firstIndictable = options.LeadingVolatilePositions + 1;
        var lastIndictable = points.Count - 1 - options.TrailingVolatilePositions;
        var drops = new List<ReadingRetentionDrop>();
        for (var indictedIndex = firstIndictable; indictedIndex <= lastIndictable; indictedIndex++)
        {
            // Large windows or a short walk can push the bounds outside the points. Out-of-range
            // indexes are skipped instead of throwing.
            if (indictedIndex <= 0 || indictedIndex >= points.Count)
            {
                continue;
            }

            // A null marginal means there is nothing to compare against. Steady transitions are
            // not drops.
            if (points[indictedIndex].MarginalRetention is not { } retention
                || retention >= ReadingRetentionThresholds.SteadyMarginalFloor)
            {
                continue;
            }

            // The lost count is never negative because the counts never increase.
            drops.Add(new ReadingRetentionDrop(
                indictedIndex,
                indictedIndex - 1,
                retention,
                readerCounts[indictedIndex - 1] - readerCounts[indictedIndex],
                ReadingRetentionThresholds.Band(retention)));
        }

        // Ties on retention fall back to walk order, so the output order is deterministic.
        return drops
            .OrderBy(drop => drop.MarginalRetention)
            .ThenBy(drop => drop.MeasuredAtPositionIndex)
            .ToList();
    }
}
