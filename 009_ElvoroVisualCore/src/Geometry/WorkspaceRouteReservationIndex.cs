/*
 * Keeps the routing reservations for one layout: obstacle rectangles, vertical columns claimed per
 * connector and role, and horizontal row segments per connector. Columns are held in three
 * structures that ReserveColumn and ReleaseColumn keep in step, and rows in two that SetOwnerRows
 * and ReleaseOwnerRows keep in step. ColumnIsFree and RowIsFree ignore entries owned by the asking
 * connector, so a connector never blocks itself. ClaimColumn searches with FindFreeColumn and then
 * reserves the result. The static NearestFreeColumnOutsideZones picks an x from interval lists
 * such as those CollectForbiddenColumns fills.
 */
namespace Elvoro.VisualCore.Geometry;

public sealed class WorkspaceRouteReservationIndex
{
    /// <summary>
    /// Tolerance used in three places: the floor on separation in ColumnIsFree, the only separation
    /// a Lane column demands, and the slack on the window bounds in FindFreeColumn.
    /// </summary>
    public const double ColumnEpsilon = 1e-6;

    private readonly List<ObstacleEntry> _obstacles = new();
    /// <summary>
    /// Holds at most one column per connector and role; reserving the same pair again replaces the
    /// old entry.
    /// </summary>
    private readonly Dictionary<(Guid, RouteColumnRole), ColumnEntry> _columnsByRole = new();
    /// <summary>
    /// Sorted x keys that have at least one column, so ColumnIsFree can scan only a range. Keys are
    /// exact doubles, so nearly equal x values are separate keys.
    /// </summary>
    private readonly SortedSet<double> _occupiedColumnXs = new();
    private readonly Dictionary<double, List<ColumnEntry>> _columnsByX = new();
    private readonly Dictionary<double, List<RowEntry>> _rowsByY = new();
    private readonly Dictionary<Guid, List<RowEntry>> _rowsByOwner = new();

    public void AddObstacle(Rect bounds, Guid ownerId, RouteObstacleClass obstacleClass)
    {
        _obstacles.Add(new ObstacleEntry(bounds, ownerId, obstacleClass));
    }

    public void ReserveColumn(RouteOwnership ownership, RouteColumnRole role, double x)
    {
        // Dropping the old entry first keeps a moved column from staying listed under its previous
        // x.
        ReleaseColumn(ownership.ConnectorId, role);

        var entry = new ColumnEntry(x, ownership.ConnectorId, role);
        _columnsByRole[(ownership.ConnectorId, role)] = entry;
        if (!_columnsByX.TryGetValue(x, out var entries))
        {
            entries = new List<ColumnEntry>();
            _columnsByX[x] = entries;
            // The set gains x only when the first list for x is made, and loses it only when that
            // list empties, so set and dictionary keys always match.
            _occupiedColumnXs.Add(x);
        }

        entries.Add(entry);
    }

    public void ReleaseColumn(Guid connectorId, RouteColumnRole role)
    {
        if (!_columnsByRole.Remove((connectorId, role), out var entry))
        {
            return;
        }

        if (!_columnsByX.TryGetValue(entry.X, out var entries))
        {
            return;
        }

        entries.Remove(entry);
        if (entries.Count == 0)
        {
            _columnsByX.Remove(entry.X);
            _occupiedColumnXs.Remove(entry.X);
        }
    }

    public void SetOwnerRows(
        Guid connectorId,
        IReadOnlyList<(double Y, double Left, double Right)> rows)
    {
        ArgumentNullException.ThrowIfNull(rows);
        // Replaces every row of the connector; an empty list just clears them.
        ReleaseOwnerRows(connectorId);
        if (rows.Count == 0)
        {
            return;
        }

        var entries = new List<RowEntry>(rows.Count);
        foreach (var row in rows)
        {
            // Left and Right are normalised here, so stored rows always have Left <= Right.
            var entry = new RowEntry(row.Y, Math.Min(row.Left, row.Right), Math.Max(row.Left, row.Right), connectorId);
            entries.Add(entry);
            if (!_rowsByY.TryGetValue(row.Y, out var yEntries))
            {
                _rowsByY[row.Y] = yEntries = new List<RowEntry>();
            }

            yEntries.Add(entry);
        }

        _rowsByOwner[connectorId] = entries;
    }

    public void ReleaseOwnerRows(Guid connectorId)
    {
        if (!_rowsByOwner.Remove(connectorId, out var entries))
        {
            return;
        }

        foreach (var entry in entries)
        {
            if (!_rowsByY.TryGetValue(entry.Y, out var yEntries))
            {
                continue;
            }

            yEntries.Remove(entry);
            if (yEntries.Count == 0)
            {
                _rowsByY.Remove(entry.Y);
            }
        }
    }

    public bool ColumnIsFree(RouteOwnership ownership, double x, double freeSeparation)
    {
        // Example: freeSeparation 4, x = 10, another connector's column at 13. A non-Lane column
        // blocks because 3 < 4; a Lane column does not, because it only blocks within
        // ColumnEpsilon.
        var minSeparation = Math.Max(freeSeparation, ColumnEpsilon);
        foreach (var occupiedX in _occupiedColumnXs.GetViewBetween(x - minSeparation, x + minSeparation))
        {
            if (!_columnsByX.TryGetValue(occupiedX, out var entries))
            {
                continue;
            }

            foreach (var entry in entries)
            {
                if (entry.OwnerId == ownership.ConnectorId)
                {
                    continue;
                }

                var required = entry.Role == RouteColumnRole.Lane ? ColumnEpsilon : minSeparation;
                if (Math.Abs(entry.X - x) < required)
                {
                    return false;
                }
            }
        }

        return true;
    }

    public double ClaimColumn(RouteOwnership ownership, RouteColumnRole role, double preferredX, double step, double minX, double maxX)
    {
        var x = FindFreeColumn(ownership, preferredX, step, minX, maxX);
        ReserveColumn(ownership, role, x);
        return x;
    }

    public double FindFreeColumn(RouteOwnership ownership, double preferredX, double step, double minX, double maxX)
    {
        // Uses ColumnEpsilon as separation, so only near-coincident columns block here. Example:
        // preferred 100, step 10, window 50..150 gives ceil(100/10)+1 = 11 offsets, tried as 110,
        // 90, 120, 80 and so on, right before left. Candidates beyond the window plus epsilon are
        // skipped.
        if (ColumnIsFree(ownership, preferredX, ColumnEpsilon))
        {
            return preferredX;
        }

        // A step of zero or less allows one pass only.
        var maxOffsets = step > 0
            ? (int)Math.Ceiling((maxX - minX) / step) + 1
            : 1;
        for (var offset = 1; offset <= maxOffsets; offset++)
        {
            var right = preferredX + offset * step;
            if (right <= maxX + ColumnEpsilon && ColumnIsFree(ownership, right, ColumnEpsilon))
            {
                return right;
            }

            var left = preferredX - offset * step;
            if (left >= minX - ColumnEpsilon && ColumnIsFree(ownership, left, ColumnEpsilon))
            {
                return left;
            }
        }

        // With no free candidate the preferred x is still returned, so ClaimColumn reserves it
        // anyway.
        return preferredX;
    }

    public bool RowIsFree(RouteOwnership ownership, double y, double left, double right)
    {
        // Rows conflict only at exactly the same y; nearby y values never block each other.
        if (!_rowsByY.TryGetValue(y, out var entries))
        {
            return true;
        }

        var top = Math.Min(left, right);
        var bottom = Math.Max(left, right);
        foreach (var entry in entries)
        {
            if (entry.OwnerId == ownership.ConnectorId)
            {
                continue;
            }

            // Closed interval test, so touching ends count: an entry spanning 0..10 blocks a query
            // spanning 10..20.
            if (entry.Left <= bottom && top <= entry.Right)
            {
                return false;
            }
        }

        return true;
    }

    public void CollectForbiddenColumns(
        List<(double Left, double Right)> buffer,
        RouteOwnership ownership,
        RouteObstacleClass observed,
        double top,
        double bottom,
        double clearance)
    {
        ArgumentNullException.ThrowIfNull(buffer);
        // The caller's buffer is cleared and refilled on each call.
        buffer.Clear();
        var spanTop = Math.Min(top, bottom);
        var spanBottom = Math.Max(top, bottom);
        foreach (var obstacle in _obstacles)
        {
            // Obstacles are skipped when their class shares no flag with observed, or when the
            // ownership passes through their owner.
            if ((obstacle.ObstacleClass & observed) == 0 || ownership.PassesThrough(obstacle.OwnerId))
            {
                continue;
            }

            // Must-not-cross obstacles use their exact bounds and an open overlap test, so a span
            // that only touches them adds nothing. Other obstacles use a closed test vertically
            // and are widened by clearance horizontally.
            if (ownership.MustNotCross(obstacle.OwnerId))
            {
                if (spanTop >= obstacle.Bounds.Bottom || obstacle.Bounds.Top >= spanBottom)
                {
                    continue;
                }

                buffer.Add((obstacle.Bounds.Left, obstacle.Bounds.Right));
                continue;
            }

            if (obstacle.Bounds.Bottom < spanTop || spanBottom < obstacle.Bounds.Top)
            {
                continue;
            }

            buffer.Add((obstacle.Bounds.Left - clearance, obstacle.Bounds.Right + clearance));
        }
    }

    public bool RowClearsObstacles(
        RouteOwnership ownership,
        RouteObstacleClass observed,
        double y,
        double left,
        double right,
        double clearance)
    {
        var spanLeft = Math.Min(left, right);
        var spanRight = Math.Max(left, right);
        foreach (var obstacle in _obstacles)
        {
            if ((obstacle.ObstacleClass & observed) == 0 || ownership.PassesThrough(obstacle.OwnerId))
            {
                continue;
            }

            if (ownership.MustNotCross(obstacle.OwnerId))
            {
                // A must-not-cross obstacle rejects the row only when y lies strictly inside its
                // height and the spans overlap with more than a touch. Other obstacles reject it
                // by a closed test on bounds grown by clearance on all four sides.
                if (y <= obstacle.Bounds.Top || y >= obstacle.Bounds.Bottom)
                {
                    continue;
                }

                if (spanLeft >= obstacle.Bounds.Right || obstacle.Bounds.Left >= spanRight)
                {
                    continue;
                }

                return false;
            }

            if (y >= obstacle.Bounds.Top - clearance && y <= obstacle.Bounds.Bottom + clearance)
            {
                if (obstacle.Bounds.Left - clearance <= spanRight && spanLeft <= obstacle.Bounds.Right + clearance)
                {
                    return false;
                }
            }
        }

        return true;
    }

    /// <summary>
    /// Nearest x to <paramref name="preferred"/> outside the merged
    /// <paramref name="forbiddenZones"/>, inside the window, together with the
    /// bounds of the free gap that x lies in. Returns NaN only when the window
    /// is wholly occupied.
    /// </summary>
    public static (double X, double GapLeft, double GapRight) NearestFreeColumnOutsideZones(
        double preferred,
        double windowLeft,
        double windowRight,
        IReadOnlyList<(double Left, double Right)> forbiddenZones)
    {
        ArgumentNullException.ThrowIfNull(forbiddenZones);

        var clamped = Math.Clamp(preferred, windowLeft, windowRight);
        if (forbiddenZones.Count == 0)
        {
            return (clamped, windowLeft, windowRight);
        }

        // Zones are clipped to the window, those left empty are dropped, and the rest are sorted
        // by left edge.
        var zones = forbiddenZones
            .Select(zone => (Left: Math.Max(zone.Left, windowLeft), Right: Math.Min(zone.Right, windowRight)))
            .Where(zone => zone.Left <= zone.Right)
            .OrderBy(zone => zone.Left)
            .ToArray();

        var gaps = new List<(double Left, double Right)>();
        // Sweeps a cursor that only moves right, so overlapping zones merge. Example: window
        // 0..100, zones 10..30, 20..40, 70..120 give gaps 0..10 and 40..70; the last zone is
        // clipped to 70..100, so no tail gap. A zone starting exactly at the cursor makes no
        // zero-width gap.
        var cursor = windowLeft;
        foreach (var zone in zones)
        {
            if (zone.Left > cursor)
            {
                gaps.Add((cursor, zone.Left));
            }

            cursor = Math.Max(cursor, zone.Right);
        }

        if (cursor < windowRight)
        {
            gaps.Add((cursor, windowRight));
        }

        if (gaps.Count == 0)
        {
            return (double.NaN, windowLeft, windowRight);
        }

        var best = double.NaN;
        var bestLeft = windowLeft;
        var bestRight = windowRight;
        var bestDistance = double.MaxValue;
        foreach (var gap in gaps)
        {
            // Clamps into each gap and keeps the closest; the strict less-than lets the leftmost
            // gap win ties. With the gaps above and preferred 55 the result is (55, 40, 70); with
            // preferred 25 it is (10, 0, 10). Gap edges are zone edges, so x may lie on a zone
            // boundary.
            var x = Math.Clamp(clamped, gap.Left, gap.Right);
            var distance = Math.Abs(x - clamped);

            if (distance < bestDistance)
            {
                bestDistance = distance;
                best = x;
                bestLeft = gap.Left;
                bestRight = gap.Right;
            }
        }

        return (best, bestLeft, bestRight);
    }
    /// <summary>
    /// Records compare by value, which is how the Remove calls on the x and y lists find their
    /// entries.
    /// </summary>
    private sealed record ColumnEntry(double X, Guid OwnerId, RouteColumnRole Role);

    private sealed record RowEntry(double Y, double Left, double Right, Guid OwnerId);

    private sealed record ObstacleEntry(Rect Bounds, Guid OwnerId, RouteObstacleClass ObstacleClass);
}
