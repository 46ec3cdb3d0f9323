/*
 * Converts custom tags between the domain CustomTag and the persisted CustomTagDto. Unlike the
 * built-in kinds, a custom tag's TagType varies, so Serialize writes its type id and Construct
 * looks that id up in the object pool. The accessor overrides give BaseTagSerializer the DTO's
 * trait folder, image, glyph, gallery and importance fields. Construct receives the trait folder
 * and the optional profile and icon already resolved.
 */
using System;
using System.Linq;
using Elvoro.AppDomain.Library.Tags;
using Elvoro.AppDomain.Library.Tags.Defaults;
using DefaultTags = Elvoro.AppDomain.Library.Tags.Defaults.DefaultTags;
using Elvoro.AppDomain.Library.Tags.TagItems;
using Elvoro.Persistence.Dtos.Library.Tags;
using Elvoro.Persistence.SaveFeatures;

namespace Elvoro.Persistence.Serializers.Library.Tags;

internal sealed class CustomTagSerializer : BaseTagSerializer<DefaultTags.CustomTag, CustomTagDto>
{
    /// <summary>
    /// Record kind for custom tag records, distinct from the character and location kinds.
    /// </summary>
    public override string RecordKind => "entity.custom-tag";

    protected override Guid TraitFolderId(CustomTagDto dto) => dto.TraitFolderId;
    protected override Guid? ProfileImageId(CustomTagDto dto) => dto.ProfileImageId;
    protected override string ProfileGlyph(CustomTagDto dto) => dto.ProfileGlyph;
    protected override string ProfileWeight(CustomTagDto dto) => dto.ProfileWeight;
    protected override string ProfileColorHex(CustomTagDto dto) => dto.ProfileColorHex;
    protected override Guid? IconImageId(CustomTagDto dto) => dto.IconImageId;
    protected override string IconGlyph(CustomTagDto dto) => dto.IconGlyph;
    protected override string IconWeight(CustomTagDto dto) => dto.IconWeight;
    protected override string IconColorHex(CustomTagDto dto) => dto.IconColorHex;
    protected override System.Collections.Generic.IReadOnlyList<Guid> GalleryImageIds(CustomTagDto dto) => dto.GalleryImageIds;
    protected override bool IsImportant(CustomTagDto dto) => dto.IsImportant;
    protected override CustomTagDto Serialize(DefaultTags.CustomTag domain) => new()
    {
        Id = domain.Id.Value,
        Name = domain.Name,
        Color = Dtos.Shared.ItemColorDto.From(domain.Color),
        TagTypeId = domain.Type.Id.Value,
        ProfileImageId = domain.Profile?.Id.Value,
        ProfileGlyph = domain.ProfileGlyph,
        ProfileWeight = domain.ProfileWeight,
        ProfileColorHex = domain.ProfileColorHex,
        IconImageId = domain.Icon?.Id.Value,
        IconGlyph = domain.IconGlyph,
        IconWeight = domain.IconWeight,
        IconColorHex = domain.IconColorHex,
        GalleryImageIds = domain.Images.Items.Select(image => image.Id.Value).ToList(),
        TraitFolderId = domain.TraitFolder.Id.Value,
        StoryStartValue = domain.StoryStartValue,
        IsImportant = domain.IsImportant,
        RelationshipStarts = ToSeedDtos(domain.RelationshipStarts)
    };

    protected override DefaultTags.CustomTag Construct(CustomTagDto dto, TraitFolder traitFolder, Elvoro.AppDomain.GlobalSupport.Structures.ImageAsset? profile, Elvoro.AppDomain.GlobalSupport.Structures.ImageAsset? icon, Core.Structures.Pools.ObjectPool pool)
    {
        // The referenced TagType must already be in the pool when this record is read, so the type
        // has to be loaded first. A missing type raises a PersistenceException that names the tag
        // id and the type id.
        if (!pool.TryGet<TagType>(dto.TagTypeId, out var customType))
        {
            throw new PersistenceException($"CustomTag {dto.Id:D} references missing TagType {dto.TagTypeId:D}.", "extract canonical CustomTag record");
        }

        // The body color must be non-empty and must not be only whitespace. The null-forgiving
        // read below relies on this check.
        if (string.IsNullOrWhiteSpace(dto.Color.BodyColor))
        {
            throw new PersistenceException($"CustomTag {dto.Id:D} has no canonical body color.", "extract canonical CustomTag record");
        }

        var bodyColorHex = dto.Color.BodyColor!;
        // The name, the story start value and the body color hex pass straight into the
        // constructor, along with the seeds that ToSeeds rebuilds from the stored relationship
        // starts.
        return new(new Core.Ids.TagId(dto.Id), dto.Name, customType, profile, icon, traitFolder, bodyColorHex, dto.StoryStartValue, ToSeeds(dto.RelationshipStarts));
    }
}
