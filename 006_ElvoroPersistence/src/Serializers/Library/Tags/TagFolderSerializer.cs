/*
 * Converts tag folders between domain objects and stored records, where each folder lists a mix of
 * character, location and custom tags plus nested folders. Serialize flattens every child into a
 * (kind, id) reference. Extract rebuilds only the empty folder, checks its TagType and registers
 * it in the pool. WireCore later turns the stored references back into pool instances.
 * _wiredChildIds lives on the serializer instance, so it is shared by every WireCore call made
 * through that instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Elvoro.AppDomain.FileExplorer.FolderInterfaces.Instances;
using Elvoro.AppDomain.Library.Tags;
using Elvoro.AppDomain.Library.Tags.Defaults;
using Elvoro.AppDomain.Library.Tags.Defaults.DefaultTags;
using Elvoro.AppDomain.Library.Tags.TagManager;
using Elvoro.AppDomain.Project;
using Elvoro.Core.Ids;
using Elvoro.Core.Structures.Pools;
using Elvoro.Core.Structures.Trees;
using Elvoro.Core.Structures.Tracks;
using Elvoro.Persistence.Dtos.Library.Tags;
using Elvoro.Persistence.Dtos.Shared.Refs;
using Elvoro.Persistence.Dtos.Shared.Kinds;
using Elvoro.Persistence.ProjectSerializer;
using Elvoro.Persistence.Registry;
using Elvoro.Persistence.SaveFeatures;

namespace Elvoro.Persistence.Serializers.Library.Tags;

// Layer 8 — a tag folder (tag manager). Two-phase: the record is extracted at layer 8, and its
// heterogeneous child references (character, location and custom tags, sub-tag folders) are
// wired afterwards.
internal sealed class TagFolderSerializer : EntitySerializer<TagFolder, TagFolderDto>
{
    /// <summary>
    /// Eight is higher than the layers of TagTypeSerializer (4) and the character and location tag
    /// serializers (5), whose entries Extract and WireCore look up.
    /// </summary>
    public override int Layer => 8;
    public override string RecordKind => "entity.tag-folder";

    /// <summary>
    /// Child references are written in the order Items enumerates them. For example, a folder
    /// holding one CharacterTag and then one sub-folder yields [Character id, TagFolder id]. Any
    /// other ITagExplore type throws, so the save fails instead of silently dropping that child.
    /// </summary>
    protected override TagFolderDto Serialize(TagFolder domain) => new()
    {
        Id = domain.Id.Value,
        Name = domain.Name,
        TypeId = domain.Type.Id.Value,
        IconGlyph = domain.IconGlyph,
        IconWeight = domain.IconWeight,
        IconColorHex = domain.IconColorHex,
        IconAssetId = domain.IconAssetId,
        Items = domain.Items.Items.Select<ITagExplore, TagExploreRefDto>(item => item switch
        {
            CharacterTag ct     => new TagExploreRefDto { Kind = TagExploreKind.Character,   Id = ct.Id.Value },
            LocationTag lt      => new TagExploreRefDto { Kind = TagExploreKind.Location,    Id = lt.Id.Value },
            CustomTag cut       => new TagExploreRefDto { Kind = TagExploreKind.Custom,      Id = cut.Id.Value },
            TagFolder sub       => new TagExploreRefDto { Kind = TagExploreKind.TagFolder,   Id = sub.Id.Value },
            _ => throw new InvalidOperationException("Unknown ITagExplore: " + item.GetType().Name)
        }).ToList()
    };

    /// <summary>
    /// dto.Items is not read here, so the returned folder has no children until WireCore runs.
    /// </summary>
    protected override TagFolder Extract(TagFolderDto dto, ObjectPool pool)
    {
        // The folder's tag category must already be in the pool.
        if (!pool.TryGet<TagType>(dto.TypeId, out TagType? type))
        {
            // A dangling TagType id stops extraction of this record, and the message carries both
            // the folder id and the TagType id.
            throw new PersistenceException(
                $"TagFolder {dto.Id:D} references missing TagType {dto.TypeId:D}.",
                "extract canonical TagFolder record");
        }

        // This starts an empty stack that WireCore fills later from the pool.
        var itemsTrack = TrackFactory.NewIdentityStack<ITagExplore>();
        var folder = new TagFolder(new TagFolderId(dto.Id), dto.Name, itemsTrack, type);
        // The DTO's icon fields, its id and the pool are passed through unchanged, with the type
        // name used as the label.
        FolderIconWiring.ApplyIcon(folder, dto.Id, nameof(TagFolder), dto.IconGlyph, dto.IconWeight, dto.IconColorHex,
            dto.IconAssetId, pool);
        // The folder is registered before any wiring, so a parent folder's WireCore can find it
        // through TryGetNullable<TagFolder> by its id.
        pool.Register(folder.Id.Value, folder);
        return folder;
    }

    /// <summary>
    /// Only TagFolder instances are taken from the recycle bin. Each folder's children are filtered
    /// to TagFolder for the descent, and folder.Id.Value serves as the identity key.
    /// </summary>
    protected override IEnumerable<TagFolder> CollectFrom(ProjectManager project) =>
        // Tag folders form a forest: all top-level library tag folders plus recycled ones, walked
        // breadth-first by identity so each folder enters the wiring queue once.
        ReferenceIdentityTraversal.BreadthFirst(
                project.LibraryManager.Tags.Items.Concat(
                    project.LibraryRecycleBin.Items.Items.OfType<TagFolder>()),
                folder => folder.Items.Items.OfType<TagFolder>(),
                folder => folder.Id.Value,
                "tag folder");

    // Per-instance guard so a repeated wiring pass does not duplicate a child.
    private readonly HashSet<Guid> _wiredChildIds = [];

    // Child references are keyed by (kind, Id) and resolved from the pool in one pass.
    protected override void WireCore(TagFolderDto dto, TagFolder domain, RecordDecoder decoder, ObjectPool pool) =>
        FolderChildWiring.Wire(domain, dto.Items, childRef => childRef.Kind.ToString(),
            childRef => childRef.Id, _wiredChildIds, childRef => childRef switch
            {
                { Kind: TagExploreKind.Character } =>
                    FolderChildWiring.Resolved<ITagExplore>(pool.TryGetNullable<CharacterTag>(childRef.Id),
                        nameof(CharacterTag)),
                { Kind: TagExploreKind.Location } =>
                    FolderChildWiring.Resolved<ITagExplore>(pool.TryGetNullable<LocationTag>(childRef.Id),
                        nameof(LocationTag)),
                { Kind: TagExploreKind.Custom } =>
                    FolderChildWiring.Resolved<ITagExplore>(pool.TryGetNullable<CustomTag>(childRef.Id),
                        nameof(CustomTag)),
                { Kind: TagExploreKind.TagFolder } =>
                    FolderChildWiring.Resolved<ITagExplore>(pool.TryGetNullable<TagFolder>(childRef.Id), nameof(TagFolder)),
                _ => FolderChildWiring.UnknownKind<ITagExplore>()
            }, decoder);
}
