/*
 * Converts background note folders to and from entity.background-note-folder records and
 * reattaches their children after loading. Serialize flattens each folder's items into kind-and-id
 * references. Extract rebuilds the folder with an empty item stack and registers it in the object
 * pool. WireCore later resolves the stored references against the pool and fills the stack.
 * CollectFrom chooses the folders to save by walking subfolders breadth-first from the library's
 * background note root.
 */
using Elvoro.AppDomain.FileExplorer.FolderInterfaces.Instances;
using Elvoro.AppDomain.Library.Background;
using Elvoro.AppDomain.Project;
using Elvoro.Core.Structures.Pools;
using Elvoro.Core.Structures.Tracks;
using Elvoro.Persistence.Dtos.Library;
using Elvoro.Persistence.Dtos.Shared.Kinds;
using Elvoro.Persistence.Dtos.Shared.Refs;
using Elvoro.Persistence.ProjectSerializer;
using Elvoro.Persistence.Registry;

namespace Elvoro.Persistence.Serializers.Library;

internal sealed class BackgroundNoteFolderSerializer
    : EntitySerializer<BackgroundNoteFolder, BackgroundNoteFolderDto>
{
    public override int Layer => 9;
    public override string RecordKind => "entity.background-note-folder";

    /// <summary>
    /// Only notes and subfolders are expected as items. Any other item type throws
    /// InvalidOperationException naming its runtime type, so saving fails instead of silently
    /// dropping the entry. The reference list keeps the order of domain.Items.Items.
    /// </summary>
    protected override BackgroundNoteFolderDto Serialize(BackgroundNoteFolder domain) => new()
    {
        Id = domain.Id.Value,
        Name = domain.Name,
        IconGlyph = domain.IconGlyph,
        IconWeight = domain.IconWeight,
        IconColorHex = domain.IconColorHex,
        IconAssetId = domain.IconAssetId,
        Items = domain.Items.Items.Select(item => item switch
        {
            BackgroundNote n => new BackgroundNoteExploreRefDto
            {
                Kind = BackgroundNoteExploreKind.BackgroundNote, Id = n.Id.Value
            },
            BackgroundNoteFolder f => new BackgroundNoteExploreRefDto
            {
                Kind = BackgroundNoteExploreKind.BackgroundNoteFolder, Id = f.Id.Value
            },
            _ => throw new InvalidOperationException(
                $"Unknown IBackgroundNoteExplore: {item.GetType().Name}")
        }).ToList()
    };

    protected override BackgroundNoteFolder Extract(BackgroundNoteFolderDto dto, ObjectPool pool)
    {
        // Children are not read here. The stack stays empty until WireCore attaches them, because
        // the referenced notes and subfolders may not be in the pool yet.
        var items = TrackFactory.NewIdentityStack<
            IBackgroundNoteExplore>();
        var folder = new BackgroundNoteFolder(new Core.Ids.BackgroundNoteFolderId(dto.Id),
                                              dto.Name, items);
        FolderIconWiring.ApplyIcon(folder, dto.Id, "BackgroundNoteFolder",
            dto.IconGlyph, dto.IconWeight, dto.IconColorHex, dto.IconAssetId, pool);
        // The folder is registered under its concrete type, which WireCore uses when a parent
        // resolves it as a subfolder. It is registered again under IBackgroundNoteExplore.
        pool.Register(folder.Id.Value, folder);
        pool.RegisterAlso<IBackgroundNoteExplore>(
            folder.Id.Value, folder);
        return folder;
    }

    protected override IEnumerable<BackgroundNoteFolder> CollectFrom(ProjectManager project)
    {
        // The walk starts from the single background note root and follows only subfolder items,
        // so notes are never returned here. Each folder's Guid is passed as its identity key.
        return ReferenceIdentityTraversal.BreadthFirst(
            [project.LibraryManager.BackgroundNoteRoot],
            folder => folder.Items.Items.OfType<BackgroundNoteFolder>(),
            folder => folder.Id.Value,
            "background note folder");
    }

    /// <summary>
    /// There is one set per serializer instance. It is shared by every WireCore call on that
    /// instance and handed to FolderChildWiring.Wire.
    /// </summary>
    private readonly HashSet<Guid> _wiredChildIds = new();

    /// <summary>
    /// Attaches notes and subfolders, in stored order, once both kinds are in the pool.
    /// </summary>
    protected override void WireCore(BackgroundNoteFolderDto dto, BackgroundNoteFolder domain, RecordDecoder decoder, ObjectPool pool) =>
        FolderChildWiring.Wire(domain, dto.Items, childRef => childRef.Kind.ToString(),
            childRef => childRef.Id, _wiredChildIds, childRef => childRef.Kind switch
            {
                BackgroundNoteExploreKind.BackgroundNote => FolderChildWiring.Resolved<IBackgroundNoteExplore>(
                    pool.TryGetNullable<BackgroundNote>(childRef.Id), nameof(BackgroundNote)),
                BackgroundNoteExploreKind.BackgroundNoteFolder => FolderChildWiring.Resolved<IBackgroundNoteExplore>(
                    pool.TryGetNullable<BackgroundNoteFolder>(childRef.Id), nameof(BackgroundNoteFolder)),
                _ => FolderChildWiring.UnknownKind<IBackgroundNoteExplore>(),
            }, decoder);
}
