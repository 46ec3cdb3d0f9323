namespace Elvoro.Core.Graph;

/// <summary>
/// Lane fitting for foci. A lane is a grid of spaces <c>minLaneBuffer</c> long, and a focus owns
/// every space it touches, so two foci fit in one lane only when the spaces they touch are
/// disjoint — the same rule a lane's segment track applies when a focus is placed.
/// </summary>
public static class FocusLanePlanner
{
    /// <summary>
    /// Packs the foci into as few lanes as first-fit allows, deterministically: foci are taken in
    /// their current lane order, then by start, then by id, and each goes into the lowest lane
    /// where it fits. A focus that already fits where the ones before it left room stays low.
    /// </summary>
    public static FocusLanePackingPlan Pack(IReadOnlyList<FocusLaneInterval> intervals, int minLaneBuffer)
    {
        ArgumentNullException.ThrowIfNull(intervals);

        var lanes = new List<List<FocusLaneInterval>>();
        var laneByFocusId = new Dictionary<Guid, int>();

        foreach (var interval in intervals
                     .OrderBy(interval => interval.LaneIndex)
                     .ThenBy(interval => interval.Start)
                     .ThenBy(interval => interval.ItemId))
        {
            int lane = lanes.FindIndex(occupied => Fits(occupied, interval.Start, interval.End, minLaneBuffer, Guid.Empty));
            if (lane < 0)
            {
                lanes.Add([]);
                lane = lanes.Count - 1;
            }

            lanes[lane].Add(interval);
            laneByFocusId[interval.ItemId] = lane;
        }

        return new FocusLanePackingPlan(laneByFocusId, lanes.Count);
    }

    /// <summary>
    /// The candidate lanes, in the order given, that can hold the span
    /// [<paramref name="suffixStart"/>, <paramref name="suffixEnd"/>) without touching a space
    /// another focus owns; the item <paramref name="ignoreItemId"/> is not counted as an obstacle.
    /// Fewer than <paramref name="minimumSubsequenceLength"/> such lanes gives an empty list.
    /// </summary>
    public static IReadOnlyList<int> FindPreferredLanesForSuffix(
        IReadOnlyList<IReadOnlyList<FocusLaneInterval>> laneIntervals,
        IReadOnlyList<int> candidateLanes,
        int suffixStart,
        int suffixEnd,
        int minimumSubsequenceLength,
        int minLaneBuffer = 16,
        Guid ignoreItemId = default)
    {
        ArgumentNullException.ThrowIfNull(laneIntervals);
        ArgumentNullException.ThrowIfNull(candidateLanes);

        // An empty span occupies nothing and so fits nowhere meaningful.
        if (suffixEnd <= suffixStart)
            return [];

        var fitting = candidateLanes
            .Where(lane => lane >= 0 && lane < laneIntervals.Count
                           && Fits(laneIntervals[lane], suffixStart, suffixEnd, minLaneBuffer, ignoreItemId))
            .ToList();

        return fitting.Count >= minimumSubsequenceLength ? fitting : [];
    }

    private static bool Fits(IEnumerable<FocusLaneInterval> occupied, int start, int end, int spaceLength, Guid ignoreItemId)
    {
        var (candidateStart, candidateEnd) = SpaceBounds(start, end, spaceLength);
        foreach (var other in occupied)
        {
            if (ignoreItemId != Guid.Empty && other.ItemId == ignoreItemId)
                continue;
            var (otherStart, otherEnd) = SpaceBounds(other.Start, other.End, spaceLength);
            if (candidateStart < otherEnd && otherStart < candidateEnd)
                return false;
        }
        return true;
    }

    /// <summary>
    /// The run of whole spaces the span touches, e.g. [20, 40) on 16-long spaces gives [16, 48).
    /// A space length below 1 leaves the span as it is.
    /// </summary>
    private static (int Start, int End) SpaceBounds(int start, int end, int spaceLength)
    {
        if (spaceLength < 1 || end <= start)
            return (start, end);
        int first = (int)Math.Floor(start / (double)spaceLength);
        int last = (int)Math.Floor((end - 1) / (double)spaceLength);
        return (first * spaceLength, (last + 1) * spaceLength);
    }
}
