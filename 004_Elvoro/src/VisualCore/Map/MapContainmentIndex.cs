/*
 * Builds an index of which location tag sits inside which on each map image, and answers queries
 * for the chain of containers around a tag. Create ranks each image's regions by world area. For
 * every point it picks the smallest other region that outranks it and contains its position, and
 * records that region as the point's parent on that image. The constructor then precomputes a
 * primary path for each tag and groups tags under their primary parent, so PrimaryPath and
 * PrimaryChildren are plain lookups.
 */
using System.Collections.Immutable;

namespace Elvoro.VisualCore.Map;

public sealed class MapContainmentIndex
{
    /// <summary>
    /// Parent tag keyed by map image and child tag; a point with no containing region gets no
    /// entry.
    /// </summary>
    private readonly ImmutableDictionary<(Guid MapImageId, Guid LocationTagId), Guid> _parents;
    /// <summary>
    /// Distinct map image ids per tag, sorted ascending; each list has at least one element because
    /// it comes from a non-empty group.
    /// </summary>
    private readonly ImmutableDictionary<Guid, ImmutableArray<Guid>> _mapIdsByLocation;
    private readonly ImmutableDictionary<Guid, ImmutableArray<Guid>> _primaryPaths;
    private readonly ImmutableDictionary<Guid, ImmutableArray<Guid>> _primaryChildren;

    private MapContainmentIndex(ImmutableDictionary<(Guid MapImageId, Guid LocationTagId), Guid> parents, ImmutableDictionary<Guid, ImmutableArray<Guid>> mapIdsByLocation)
    {
        _parents = parents;
        _mapIdsByLocation = mapIdsByLocation;
        // This runs after _parents and _mapIdsByLocation are assigned, because
        // CalculatePrimaryPath reads both through Path.
        _primaryPaths = mapIdsByLocation.Keys.ToImmutableDictionary(locationTagId => locationTagId, CalculatePrimaryPath);
        // The second-to-last path element is the immediate parent, so a path [A, B, C] files C
        // under B; single-element paths have no parent and are skipped.
        _primaryChildren = _primaryPaths.Where(entry => entry.Value.Length > 1).GroupBy(entry => entry.Value[^2], entry => entry.Key)
            .ToImmutableDictionary(group => group.Key, group => group.OrderBy(locationTagId => locationTagId).ToImmutableArray());
    }

    public static MapContainmentIndex Create(IEnumerable<MapContainmentPoint> points)
    {
        ArgumentNullException.ThrowIfNull(points);
        var orderedPoints = points.OrderBy(point => point.MapImageId).ThenBy(point => point.LocationTagId).ToArray();
        var parents = ImmutableDictionary.CreateBuilder<(Guid MapImageId, Guid LocationTagId), Guid>();

        foreach (var imageGroup in orderedPoints.GroupBy(point => point.MapImageId))
        {
            var regions = imageGroup.Where(point => point.Region is not null)
                .Select(point => new RankedRegion(point, MapRegionGeometry.WorldArea(point.Region!, point.ImageWorldWidth, point.ImageWorldHeight)))
                .OrderBy(region => region.Area).ThenBy(region => region.Point.LocationTagId).ToArray();

            foreach (var child in imageGroup)
            {
                var childRank = child.Region is null ? null : new RankedRegion(child, MapRegionGeometry.WorldArea(child.Region, child.ImageWorldWidth, child.ImageWorldHeight));
                // Regions are sorted by ascending area, then tag id, so the first match is the
                // smallest containing region. A child with its own region must be strictly
                // outranked, so two equal-area regions can only link from the lower tag id to the
                // higher one.
                var parent = regions.FirstOrDefault(candidate => candidate.Point.LocationTagId != child.LocationTagId &&
                    (childRank is null || CompareRank(candidate, childRank) > 0) &&
                    MapRegionGeometry.Contains(candidate.Point.Region, candidate.Point.Position, child.Position,
                        candidate.Point.ImageWorldWidth, candidate.Point.ImageWorldHeight));
                if (parent is not null)
                {
                    parents[(child.MapImageId, child.LocationTagId)] = parent.Point.LocationTagId;
                }
            }
        }

        var containerIds = orderedPoints.GroupBy(point => point.LocationTagId)
            .ToImmutableDictionary(group => group.Key, group => group.Select(point => point.MapImageId).Distinct().OrderBy(id => id).ToImmutableArray());
        return new MapContainmentIndex(parents.ToImmutable(), containerIds);
    }

    public ImmutableArray<Guid> Path(Guid mapImageId, Guid locationTagId)
    {
        // An unknown tag, or a tag not placed on this image, yields an empty path.
        if (!_mapIdsByLocation.TryGetValue(locationTagId, out var maps) || !maps.Contains(mapImageId))
        {
            return ImmutableArray<Guid>.Empty;
        }

        var path = ImmutableArray.CreateBuilder<Guid>();
        var current = locationTagId;
        var visited = new HashSet<Guid>();
        // The visited set ends the walk if a tag comes up again.
        while (visited.Add(current))
        {
            path.Add(current);
            if (!_parents.TryGetValue((mapImageId, current), out var parent))
            {
                break;
            }
            current = parent;
        }
        // Tags are collected child-first, then reversed so the outermost container comes first and
        // the queried tag last.
        path.Reverse();
        return path.ToImmutable();
    }

    public ImmutableArray<Guid> PrimaryPath(Guid locationTagId) => _primaryPaths.GetValueOrDefault(locationTagId, ImmutableArray<Guid>.Empty);

    private ImmutableArray<Guid> CalculatePrimaryPath(Guid locationTagId)
    {
        if (!_mapIdsByLocation.TryGetValue(locationTagId, out var maps))
        {
            return ImmutableArray<Guid>.Empty;
        }

        // Prefer a route through a hierarchical map, but keep every unmatched object
        // available through its natural container map when no such route exists.
        foreach (var map in maps)
        {
            var path = Path(map, locationTagId);
            if (path.Length > 1)
            {
                return path;
            }
        }

        // Falls back to the lowest-id map, giving a one-element path holding just the tag.
        return Path(maps[0], locationTagId);
    }

    public ImmutableArray<Guid> PrimaryChildren(Guid parentTagId) => _primaryChildren.GetValueOrDefault(parentTagId, ImmutableArray<Guid>.Empty);

    private static int CompareRank(RankedRegion first, RankedRegion second)
    {
        // Orders by world area and breaks ties by tag id, so two distinct tags never rank equal.
        var area = first.Area.CompareTo(second.Area);
        return area == 0 ? first.Point.LocationTagId.CompareTo(second.Point.LocationTagId) : area;
    }

    private sealed record RankedRegion(MapContainmentPoint Point, double Area);
}
