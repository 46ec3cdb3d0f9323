/*
 * Converts map images to records and back. The underlying image is stored as an optional
 * ImageAsset id and resolved from the pool on load, so image assets must be extracted first.
 */
using System;
using System.Collections.Generic;
using Elvoro.AppDomain.Map;
using Elvoro.Core.Ids;
using Elvoro.Core.Structures.Pools;
using Elvoro.Persistence.Dtos.Map;
using Elvoro.Persistence.Registry;
using Elvoro.AppDomain.GlobalSupport.Structures;
using Elvoro.Persistence.Sqlite;

namespace Elvoro.Persistence.Serializers.Map;

internal sealed class MapImageSerializer : EntitySerializer<MapImage, MapImageDto>
{
    public override int Layer => 23;
    public override string RecordKind => "entity.map-image";

    protected override MapImageDto Serialize(MapImage domain) =>
        new()
        {
            Id = domain.Id.Value,
            Name = domain.Name,
            ImageId = domain.Image?.Id.Value,
        };

    protected override MapImage Extract(MapImageDto dto, ObjectPool pool)
    {
        ImageAsset? image = null;
        // A null ImageId produces a map with no image. A non-null id that is missing from the pool
        // throws instead of silently dropping the image.
        if (dto.ImageId is { } imageId &&
            !pool.TryGet<ImageAsset>(imageId, out image))
            throw new SqliteStoreValidationException($"MapImage {dto.Id} references missing ImageAsset {imageId}.");
        var entity = new MapImage(new MapImageId(dto.Id), dto.Name, image);
        pool.Register<MapImage>(entity.Id.Value, entity);
        return entity;
    }

    protected override IEnumerable<MapImage> CollectFrom(Elvoro.AppDomain.Project.ProjectManager project) => project.Map.GetAllMaps();
}
