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
using Elvoro.Persistence.Interfaces;
using Elvoro.Persistence.Registry;
using Elvoro.Persistence.Sqlite;

namespace Elvoro.Persistence.Serializers.Library.Tags;

// Shared serializer behavior for the tag-shaped entities CharacterTag + LocationTag.
// Both share the identical trait-folder / icon / gallery / importance reference graph, the
// same inherited BaseTag.Images gallery, and the same relationship seed codec, so those steps
// live here; the concrete serializers own only the concrete constructors.
internal abstract class BaseTagSerializer<TTag, TDto> : EntitySerializer<TTag, TDto>
    where TTag : BaseTag
    where TDto : class, IDto
{
    // Closed reference-graph accessors
    protected abstract Guid TraitFolderId(TDto dto);
    /// <summary>
    /// Null means the tag has no profile image; a non-null id must resolve to an ImageAsset already
    /// in the pool or extraction fails.
    /// </summary>
    protected abstract Guid? ProfileImageId(TDto dto);
    protected abstract string ProfileGlyph(TDto dto);
    protected abstract string ProfileWeight(TDto dto);
    protected abstract string ProfileColorHex(TDto dto);
    /// <summary>
    /// Null means the tag has no icon image; a non-null id must resolve like the profile id.
    /// </summary>
    protected abstract Guid? IconImageId(TDto dto);
    protected abstract string IconGlyph(TDto dto);
    protected abstract string IconWeight(TDto dto);
    protected abstract string IconColorHex(TDto dto);
    /// <summary>
    /// Every id listed here must resolve to a pooled ImageAsset; an empty list leaves the gallery
    /// empty.
    /// </summary>
    protected abstract IReadOnlyList<Guid> GalleryImageIds(TDto dto);
    protected abstract bool IsImportant(TDto dto);

    // The concrete-specific construction — the per-entity constructor is exactly the one
    // behavior the two concretes do not share. Everything else is base-owned.
    protected abstract TTag Construct(TDto dto, TraitFolder traitFolder, ImageAsset? profile,
        ImageAsset? icon, ObjectPool pool);

    /// <summary>
    /// Layer 5 runs after tag types at layer 4 and before tag folders at layer 8, so the trait
    /// folders and images this extraction looks up are expected to be pooled already, and tag
    /// folders can resolve these tags.
    /// </summary>
    public override int Layer => 5;

    // Shared relationship seed codec.
    protected static TagRelationshipSeed[] ToSeeds(IReadOnlyList<TagRelationshipSeedDto> seeds) =>
        seeds.Select(seed => new TagRelationshipSeed(seed.TargetTagId, seed.StartScore)).ToArray();

    /// <summary>
    /// Inverse of ToSeeds: each seed keeps its target tag id and start score, in the same order.
    /// </summary>
    protected static TagRelationshipSeedDto[] ToSeedDtos(IEnumerable<TagRelationshipSeed> seeds) =>
        seeds.Select(seed => new TagRelationshipSeedDto
        {
            TargetTagId = seed.TargetTagId,
            StartScore = seed.StartScore
        }).ToArray();

    /// <summary>
    /// Sealed so both concrete tag kinds resolve references, apply glyphs and register in exactly
    /// the same order.
    /// </summary>
    protected sealed override TTag Extract(TDto dto, ObjectPool pool)
    {
        // A tag's trait folder must already be in the pool.
        if (!pool.TryGet<TraitFolder>(TraitFolderId(dto), out TraitFolder? traitFolder))
        {
            // A missing trait folder is broken saved data, so the whole record is rejected rather
            // than built without one.
            throw new SqliteStoreValidationException(
                $"{typeof(TTag).Name} {dto.Id} references missing TraitFolder {TraitFolderId(dto)}.");
        }

        ImageAsset? profile = null;
        {
            Guid? profileId = ProfileImageId(dto);
            // Only a present id is checked; a null profile id is valid and leaves the profile
            // null.
            if (profileId is Guid profileRef)
            {
                if (!pool.TryGet<ImageAsset>(profileRef, out ImageAsset? resolved))
                {
                    throw new SqliteStoreValidationException(
                        $"{typeof(TTag).Name} {dto.Id} references missing profile ImageAsset {profileRef}.");
                }
                profile = resolved;
            }
        }

        ImageAsset? icon = null;
        {
            // Same rule as the profile: an absent id is allowed, a dangling one is not.
            Guid? iconId = IconImageId(dto);
            if (iconId is Guid iconRef)
            {
                if (!pool.TryGet<ImageAsset>(iconRef, out ImageAsset? resolved))
                {
                    throw new SqliteStoreValidationException(
                        $"{typeof(TTag).Name} {dto.Id} references missing icon ImageAsset {iconRef}.");
                }
                icon = resolved;
            }
        }

        // Glyphs, importance and gallery are applied after construction, so Construct receives
        // only the resolved references it needs.
        TTag tag = Construct(dto, traitFolder, profile, icon, pool);
        tag.SetProfileGlyph(ProfileGlyph(dto), ProfileWeight(dto), ProfileColorHex(dto));
        tag.SetIconGlyph(IconGlyph(dto), IconWeight(dto), IconColorHex(dto));
        tag.IsImportant = IsImportant(dto);

        // The gallery is filled in stored order, and the first id that is not pooled aborts the
        // record.
        foreach (Guid galleryId in GalleryImageIds(dto))
        {
            if (!pool.TryGet<ImageAsset>(galleryId, out ImageAsset? image))
            {
                throw new SqliteStoreValidationException(
                    $"{typeof(TTag).Name} {dto.Id} references missing gallery ImageAsset {galleryId}.");
            }
            tag.Images.Add(image);
        }

        // Registration comes last, so a record that fails validation never reaches the pool.
        pool.Register<TTag>(tag.Id.Value, tag);
        // Publish the same instance under the base boundary too.
        pool.RegisterAlso<BaseTag>(tag.Id.Value, tag);
        return tag;
    }

    /// <summary>
    /// Only registry tags of this concrete type are collected; the other tag kind is left to its
    /// own serializer.
    /// </summary>
    protected sealed override IEnumerable<TTag> CollectFrom(ProjectManager project) =>
        project.LibraryManager.Registry.Tags.Items.OfType<TTag>();
}
