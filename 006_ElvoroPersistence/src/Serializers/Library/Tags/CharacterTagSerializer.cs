/*
 * Converts character tags between the domain CharacterTag and the persisted CharacterTagDto.
 * Serialize flattens the tag into ids and plain values. The accessor overrides let
 * BaseTagSerializer read the DTO's trait folder, image, glyph, gallery and importance fields. On
 * load, Construct receives the trait folder and the optional profile and icon images already
 * resolved, then rebuilds the tag after fetching the built-in character TagType from the object
 * pool.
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

internal sealed class CharacterTagSerializer : BaseTagSerializer<DefaultTags.CharacterTag, CharacterTagDto>
{
    /// <summary>
    /// Record kind string for character tag records. The custom and location serializers use
    /// different strings, so the three kinds stay distinct.
    /// </summary>
    public override string RecordKind => "entity.character-tag";

    protected override Guid TraitFolderId(CharacterTagDto dto) => dto.TraitFolderId;
    protected override Guid? ProfileImageId(CharacterTagDto dto) => dto.ProfileImageId;
    protected override string ProfileGlyph(CharacterTagDto dto) => dto.ProfileGlyph;
    protected override string ProfileWeight(CharacterTagDto dto) => dto.ProfileWeight;
    protected override string ProfileColorHex(CharacterTagDto dto) => dto.ProfileColorHex;
    protected override Guid? IconImageId(CharacterTagDto dto) => dto.IconImageId;
    protected override string IconGlyph(CharacterTagDto dto) => dto.IconGlyph;
    protected override string IconWeight(CharacterTagDto dto) => dto.IconWeight;
    protected override string IconColorHex(CharacterTagDto dto) => dto.IconColorHex;
    protected override System.Collections.Generic.IReadOnlyList<Guid> GalleryImageIds(CharacterTagDto dto) => dto.GalleryImageIds;
    protected override bool IsImportant(CharacterTagDto dto) => dto.IsImportant;
    /// <summary>
    /// Images are stored by id only: a missing profile or icon gives a null id, and the gallery
    /// keeps the order of Images.Items. No tag type id is written, because Construct always
    /// reattaches the built-in character type.
    /// </summary>
    protected override CharacterTagDto Serialize(DefaultTags.CharacterTag domain) => new()
    {
        Id = domain.Id.Value,
        Name = domain.Name,
        Color = Dtos.Shared.ItemColorDto.From(domain.Color),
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

    protected override DefaultTags.CharacterTag Construct(CharacterTagDto dto, TraitFolder traitFolder, Elvoro.AppDomain.GlobalSupport.Structures.ImageAsset? profile, Elvoro.AppDomain.GlobalSupport.Structures.ImageAsset? icon, Core.Structures.Pools.ObjectPool pool)
    {
        // The pool must already hold the built-in character TagType. If it does not, loading fails
        // with a PersistenceException that names both the tag id and the type id in hyphenated D
        // format.
        if (!pool.TryGet<TagType>(DefaultTagTypes.Character.Id.Value, out var characterType))
        {
            throw new PersistenceException($"CharacterTag {dto.Id:D} references missing built-in TagType {DefaultTagTypes.Character.Id.Value:D}.", "extract canonical CharacterTag record");
        }

        // A null, empty or whitespace-only body color such as "  " is rejected, so the
        // null-forgiving read below cannot yield null.
        if (string.IsNullOrWhiteSpace(dto.Color.BodyColor))
        {
            throw new PersistenceException($"CharacterTag {dto.Id:D} has no canonical body color.", "extract canonical CharacterTag record");
        }

        var bodyColorHex = dto.Color.BodyColor!;
        // Only the body color hex from the stored color reaches the constructor, together with the
        // name, the story start value and the seeds rebuilt from the stored relationship starts.
        return new(new Core.Ids.TagId(dto.Id), dto.Name, characterType, profile, icon, traitFolder, bodyColorHex, dto.StoryStartValue, ToSeeds(dto.RelationshipStarts));
    }
}
