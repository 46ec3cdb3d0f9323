/*
 * Converts markers to flat records and back, rebuilding them into the shared object pool.
 * Serialize copies name, colour and icon fields and stores an icon asset only by its id. Extract
 * rejects a record that carries both icon shapes and resolves the asset id against the pool. It
 * then builds the marker, applies exactly one icon shape and registers the marker under its id.
 * CollectFrom gathers registry markers plus recycle-bin markers.
 */
using Elvoro.AppDomain.Beats;
using Elvoro.AppDomain.GlobalSupport.Structures;
using Elvoro.AppDomain.Project;
using Elvoro.Core.Ids;
using Elvoro.Core.Structures.Pools;
using Elvoro.Persistence.Dtos.Beats;
using Elvoro.Persistence.Registry;
using Elvoro.Persistence.SaveFeatures;

namespace Elvoro.Persistence.Serializers.Beats;

/// <summary>
/// Serializes the <see cref="Marker"/> records held by the library's marker registry. Markers sitting in the
/// library recycle bin are included as well.
/// </summary>
internal sealed class MarkerSerializer : EntitySerializer<Marker, MarkerDto>
{
    public override int Layer => 1;

    public override string RecordKind => "entity.marker";

    protected override MarkerDto Serialize(Marker domain)
    {
        var dto = new MarkerDto
        {
            Id = domain.Id.Value,
            Name = domain.Name,
            ColorHex = domain.ColorHex,
            IconGlyph = domain.IconGlyph,
            IconWeight = domain.IconWeight,
            IconColorHex = domain.IconColorHex,
            IconAssetId = domain.IconAsset?.Id.Value,
        };

        return dto;
    }

    protected override Marker Extract(MarkerDto dto, ObjectPool pool)
    {
        ImageAsset? icon = null;

        // Mutual exclusivity: a marker's authored icon is an asset reference OR an authored glyph — never
        // both. Persisting both shapes is a hard extract-time failure.
        if (dto.IconGlyph is not null && dto.IconAssetId is not null)
        {
            throw new Elvoro.Persistence.SaveFeatures.PersistenceException(
                $"Marker {dto.Id:D} carries both an authored icon glyph ({dto.IconGlyph}) and an icon asset " +
                $"id ({dto.IconAssetId:D}); the two icon shapes are mutually exclusive.",
                layer: "extract canonical Marker record");
        }

        if (dto.IconAssetId is { } assetId)
        {
            // The asset has to be in the pool already; a missing one is an error rather than a
            // marker without an icon.
            if (!pool.TryGet<ImageAsset>(assetId, out var asset))
            {
                throw new Elvoro.Persistence.SaveFeatures.PersistenceException(
                    $"Marker {dto.Id:D} references missing icon ImageAsset {assetId:D}.",
                    layer: "extract canonical Marker record");
            }

            icon = asset;
        }

        var marker = new Marker(new MarkerId(dto.Id), dto.Name, dto.ColorHex);
        if (icon is not null)
        {
            marker.SetIconAsset(icon);
        }
        else
        {
            // Reached whenever there is no asset id, so glyph, weight and colour are passed even
            // if all of them are null.
            marker.SetIcon(dto.IconGlyph, dto.IconWeight, dto.IconColorHex);
        }

        // Registering by id lets later records find this marker, for example a definition folder's
        // ResolveDefinition through TryGetNullable<Marker>.
        pool.Register(marker.Id.Value, marker);
        return marker;
    }

    protected override IEnumerable<Marker> CollectFrom(ProjectManager project)
    {
        var library = project.LibraryManager;
        // The two sources are concatenated, so a marker present in both would appear twice; the
        // result goes through Distinct keyed by the marker id.
        var items = library.MarkerRegistry.Keys.Items.Concat(project.LibraryRecycleBin.Items.Items.OfType<Marker>());
        return ProjectSerializer.ReferenceIdentityTraversal.Distinct(items, marker => marker.Id.Value, entityDescription: "marker");
    }
}
