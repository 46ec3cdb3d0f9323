/*
 * Converts tag categories between domain objects and stored records. Extract checks a record in a
 * fixed order: the default trait folder is in the pool, the body color is not blank, the icon
 * asset can be resolved, and the glyph and asset are not both present. The first failure throws a
 * PersistenceException. A record that passes is built, given its icon and weight, and registered
 * in the pool. CollectFrom combines the registry's types with the TagTypes held in the recycle
 * bin.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Elvoro.AppDomain.GlobalSupport.Structures;
using Elvoro.AppDomain.Library.Tags;
using Elvoro.AppDomain.Library.Tags.TagItems;
using Elvoro.AppDomain.Project;
using Elvoro.Core.Ids;
using Elvoro.Core.Structures.Pools;
using Elvoro.Persistence.Dtos.Library.Tags;
using Elvoro.Persistence.Dtos.Shared;
using Elvoro.Persistence.Registry;
using Elvoro.Persistence.SaveFeatures;

namespace Elvoro.Persistence.Serializers.Library.Tags;

// Layer 4 — a tag's category: its default trait folder and optional icon asset are reference
// data that must already be in the pool. Its color is stored as a required body color.
internal sealed class TagTypeSerializer : EntitySerializer<TagType, TagTypeDto>
{
    public override int Layer => 4;
    public override string RecordKind => "entity.tag-type";

    /// <summary>
    /// DefaultFolder is dereferenced without a check, so serializing requires every type to have
    /// one. IconAssetId becomes null when no asset is set.
    /// </summary>
    protected override TagTypeDto Serialize(TagType domain) => new()
    {
        Id = domain.Id.Value,
        Name = domain.Name,
        Color = ItemColorDto.From(domain.Color),
        IconGlyph = domain.IconGlyph,
        IconWeight = domain.IconWeight,
        IconAssetId = domain.IconAsset?.Id.Value,
        DefaultFolderTraitFolderId = domain.DefaultFolder.Id.Value
    };

    protected override TagType Extract(TagTypeDto dto, ObjectPool pool)
    {
        // The default trait folder must already be in the pool.
        if (!pool.TryGet<TraitFolder>(dto.DefaultFolderTraitFolderId, out TraitFolder? defaultFolder))
        {
            throw new PersistenceException(
                $"TagType {dto.Id:D} references missing default TraitFolder {dto.DefaultFolderTraitFolderId:D}.",
                "extract canonical TagType record");
        }

        // The body color is required: a missing BodyColor is broken canonical data.
        if (string.IsNullOrWhiteSpace(dto.Color.BodyColor))
        {
            throw new PersistenceException(
                $"TagType {dto.Id:D} has no canonical body color.",
                "extract canonical TagType record");
        }
        // After the whitespace check the color is known to be non-blank, so a value such as " "
        // never reaches the constructor.
        string bodyColor = dto.Color.BodyColor;

        ImageAsset? icon = null;
        // The asset is resolved before the exclusivity check. A record with a glyph and a missing
        // asset therefore fails with the missing-asset message first.
        if (dto.IconAssetId is Guid iconId)
        {
            if (!pool.TryGet<ImageAsset>(iconId, out ImageAsset? resolved))
            {
                throw new PersistenceException(
                    $"TagType {dto.Id:D} references missing icon ImageAsset {iconId:D}.",
                    "extract canonical TagType record");
            }
            icon = resolved;
        }

        // This is reached only after a present asset id has resolved. A glyph with no asset id
        // passes, and so does a record with neither.
        if (dto.IconGlyph is not null && dto.IconAssetId is not null)
        {
            throw new PersistenceException(
                $"TagType {dto.Id:D} carries both an authored icon glyph ({dto.IconGlyph}) and an icon asset " +
                $"id ({dto.IconAssetId:D}); the two icon shapes are mutually exclusive.",
                "extract canonical TagType record");
        }

        var type = new TagType(new TagTypeId(dto.Id), dto.Name, defaultFolder, bodyColor);
        // Without an asset, dto.IconGlyph is applied as stored and may be null.
        if (icon is not null)
        {
            type.SetIconAsset(icon);
        }
        else
        {
            type.SetIconGlyph(dto.IconGlyph);
        }
        // The weight is applied on both icon branches.
        type.SetIconWeight(dto.IconWeight);
        // Registration happens only after every check, so a rejected record never enters the pool.
        pool.Register(type.Id.Value, type);
        return type;
    }

    protected override IEnumerable<TagType> CollectFrom(ProjectManager project) =>
        project.LibraryManager.Registry.Types.Items.Concat(
            project.LibraryRecycleBin.Items.Items.OfType<TagType>());
}
