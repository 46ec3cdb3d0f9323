/*
 * Maps corkboard snippets to records holding text, colour, image id, flattened bounds and z-order,
 * and rebuilds them on load. Extract builds the snippet with its bounds and z-index and resolves
 * an optional image from the pool. It then registers the snippet by id. Snippets are collected
 * from the corkboard.
 */
using Elvoro.AppDomain.Corkboard;
using Elvoro.AppDomain.GlobalSupport.Structures;
using Elvoro.AppDomain.Project;
using Elvoro.Core.Ids;
using Elvoro.Core.Structures.Pools;
using Elvoro.Persistence.Dtos.Corkboard;
using Elvoro.Persistence.Dtos.Shared;
using Elvoro.Persistence.Registry;
using Elvoro.Persistence.Sqlite;
using ItemColor = Elvoro.AppDomain.Workspace.Support.Properties.ItemColor;

namespace Elvoro.Persistence.Serializers.Corkboard;

/// <summary>
/// Corkboard snippet persistence. A snippet's image, when present, is stored by its asset id and must
/// already be in the pool when the snippet is extracted.
/// </summary>
internal sealed class SnippetSerializer : EntitySerializer<Snippet, SnippetDto>
{
    public override int Layer => 22;

    public override string RecordKind => "entity.snippet";

    protected override SnippetDto Serialize(Snippet domain)
    {
        var dto = new SnippetDto
        {
            Id = domain.Id.Value,
            Text = domain.Text,
            Color = ItemColorDto.From(domain.Color),
            ImageId = domain.Image?.Id.Value,
            X = domain.Bounds.Left,
            Y = domain.Bounds.Top,
            Width = domain.Bounds.Width,
            Height = domain.Bounds.Height,
            ZIndex = domain.ZIndex,
        };

        return dto;
    }

    protected override Snippet Extract(SnippetDto dto, ObjectPool pool)
    {
        var color = ItemColorDto.ToDomain(dto.Color);
        var card = new Snippet(new SnippetId(dto.Id), dto.Text, color)
        {
            Bounds = new VisualCore.Geometry.Rect((dto.X, dto.Y), dto.Width, dto.Height),
            ZIndex = dto.ZIndex,
        };

        if (dto.ImageId is { } imageId)
        {
            if (pool.TryGet<ImageAsset>(imageId, out var asset))
            {
                card.Image = asset;
            }
            else
            {
                // A dangling image id fails the load with a store validation error instead of
                // dropping the image.
                throw new SqliteStoreValidationException($"Snippet {dto.Id} references missing ImageAsset {imageId}.");
            }
        }

        // Registration makes the snippet available to later lookups by its id.
        pool.Register(card.Id.Value, card);
        return card;
    }

    protected override IEnumerable<Snippet> CollectFrom(ProjectManager project) =>
        project.Corkboard.GetAllSnippets();
}
