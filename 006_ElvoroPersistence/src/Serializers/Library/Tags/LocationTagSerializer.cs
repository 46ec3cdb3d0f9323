/*
 * Converts location tags between the domain LocationTag and the persisted LocationTagDto,
 * following the same flow as the character tag. Serialize stores images by id, stores the trait
 * folder id, and stores the relationship starts as seed DTOs. The accessor overrides expose DTO
 * fields to BaseTagSerializer. Construct takes the trait folder and the optional profile and icon
 * already resolved, checks the body color, and attaches the built-in location TagType fetched from
 * the object pool.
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

internal sealed class LocationTagSerializer : BaseTagSerializer<DefaultTags.LocationTag, LocationTagDto>
{
    public override string RecordKind => "entity.location-tag";

    protected override Guid TraitFolderId(LocationTagDto dto) => dto.TraitFolderId;
    protected override Guid? ProfileImageId(LocationTagDto dto) => dto.ProfileImageId;
    protected override string ProfileGlyph(LocationTagDto dto) => dto.ProfileGlyph;
    protected override string ProfileWeight(LocationTagDto dto) => dto.ProfileWeight;
    protected override string ProfileColorHex(LocationTagDto dto) => dto.ProfileColorHex;
    protected override Guid? IconImageId(LocationTagDto dto) => dto.IconImageId;
    protected override string IconGlyph(LocationTagDto dto) => dto.IconGlyph;
    protected override string IconWeight(LocationTagDto dto) => dto.IconWeight;
    protected override string IconColorHex(LocationTagDto dto) => dto.IconColorHex;
    protected override System.Collections.Generic.IReadOnlyList<Guid> GalleryImageIds(LocationTagDto dto) => dto.GalleryImageIds;
    protected override bool IsImportant(LocationTagDto dto) => dto.IsImportant;

    /// <summary>
    /// No TagTypeId is written, because every location tag gets DefaultTagTypes.Location on load. A
    /// tag with no profile or icon image stores null ids, and a gallery of three images stores
    /// three ids in the same order.
    /// </summary>
    protected override LocationTagDto Serialize(DefaultTags.LocationTag domain) => new()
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

    protected override DefaultTags.LocationTag Construct(LocationTagDto dto, TraitFolder traitFolder, Elvoro.AppDomain.GlobalSupport.Structures.ImageAsset? profile, Elvoro.AppDomain.GlobalSupport.Structures.ImageAsset? icon, Core.Structures.Pools.ObjectPool pool)
    {
        // The built-in location TagType must be in the pool before this record is read. Otherwise
        // a PersistenceException names both the tag id and the type id.
        if (!pool.TryGet<TagType>(DefaultTagTypes.Location.Id.Value, out var locationType))
        {
            throw new PersistenceException($"LocationTag {dto.Id:D} references missing built-in TagType {DefaultTagTypes.Location.Id.Value:D}.", "extract canonical LocationTag record");
        }

        // Rejects null, empty or whitespace-only body colors, so the null-forgiving read below
        // cannot produce null.
        if (string.IsNullOrWhiteSpace(dto.Color.BodyColor))
        {
            throw new PersistenceException($"LocationTag {dto.Id:D} has no canonical body color.", "extract canonical LocationTag record");
        }

        var bodyColorHex = dto.Color.BodyColor!;
        // Only the body color hex from the stored color is passed to the constructor, along with
        // the name, the story start value and the seeds rebuilt by ToSeeds.
        return new(new Core.Ids.TagId(dto.Id), dto.Name, locationType, profile, icon, traitFolder, bodyColorHex, dto.StoryStartValue, ToSeeds(dto.RelationshipStarts));
    }
}
