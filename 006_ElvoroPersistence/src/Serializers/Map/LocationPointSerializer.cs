/*
 * Converts map location points to records and back. Each point stores a map image id, a location
 * tag id, normalized coordinates and an optional region. Extract checks the stored references and
 * region geometry against the pool and throws on any mismatch, so the tag and map image must
 * already be loaded when it runs.
 */
using System;
using System.Collections.Generic;
using Elvoro.AppDomain.Map;
using Elvoro.Core.Ids;
using Elvoro.Core.Structures.Pools;
using Elvoro.Persistence.Dtos.Map;
using Elvoro.Persistence.Registry;
using Elvoro.Persistence.Sqlite;
using Elvoro.VisualCore.Map;
using Elvoro.VisualCore.Geometry;

namespace Elvoro.Persistence.Serializers.Map;

internal sealed class LocationPointSerializer : EntitySerializer<LocationPoint, LocationPointDto>
{
    public override int Layer => 24;
    public override string RecordKind => "entity.location-point";

    protected override LocationPointDto Serialize(LocationPoint domain) =>
        new()
        {
            Id = domain.Id.Value,
            MapImageId = domain.MapImageId.Value,
            LocationTagId = domain.LocationTagId.Value,
            Nx = domain.Position.Nx,
            Ny = domain.Position.Ny,
            Region = domain.Position.Region,
        };

    protected override LocationPoint Extract(LocationPointDto dto, ObjectPool pool)
    {
        // The checks run in order: tag, map image, then region. The first failure ends extraction
        // with its own message.
        if (!pool.TryGet<Elvoro.AppDomain.Library.Tags.Defaults.DefaultTags.LocationTag>(dto.LocationTagId, out _))
            throw new SqliteStoreValidationException($"LocationPoint {dto.Id} references missing LocationTag {dto.LocationTagId}.");
        if (!pool.TryGet<MapImage>(dto.MapImageId, out _))
            throw new SqliteStoreValidationException($"LocationPoint {dto.Id} references missing MapImage {dto.MapImageId}.");
        // A region is only validated when present. Its validity is judged together with the point
        // (Nx, Ny), not on its own.
        if (dto.Region is { } region && !MapRegionGeometry.IsValid(region, new PointD(dto.Nx, dto.Ny)))
            throw new SqliteStoreValidationException($"LocationPoint {dto.Id} has an invalid region shape.");
        var entity = new LocationPoint(
            new LocationPointId(dto.Id),
            new MapImageId(dto.MapImageId),
            new TagId(dto.LocationTagId),
            new MapPoint(dto.Nx, dto.Ny, dto.Region));
        // The point is registered only under LocationPoint, unlike assets, which also go under
        // IAssetExplore.
        pool.Register<LocationPoint>(entity.Id.Value, entity);
        return entity;
    }

    protected override IEnumerable<LocationPoint> CollectFrom(Elvoro.AppDomain.Project.ProjectManager project) => project.Map.GetAllPoints();
}
