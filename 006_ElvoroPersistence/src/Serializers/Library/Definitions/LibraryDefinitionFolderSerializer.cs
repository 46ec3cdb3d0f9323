/*
 * Persists library definition folders as records holding a name, a kind, icon fields and an
 * ordered list of child references tagged Folder or Definition. Loading takes two passes. Extract
 * creates each folder with an empty child stack, applies its icon and registers it in the pool.
 * WireCore later resolves each child reference from the pool, subfolders as folders and
 * definitions by the folder's own kind. CollectFrom walks breadth-first from the three roots and
 * the recycle-bin folders.
 */
using Elvoro.AppDomain.Beats;
using Elvoro.AppDomain.FileExplorer.FolderInterfaces.Instances;
using Elvoro.AppDomain.Library.Definitions;
using Elvoro.AppDomain.Metrics;
using Elvoro.AppDomain.Outcomes;
using Elvoro.AppDomain.Project;
using Elvoro.Core.Ids;
using Elvoro.Core.Structures.Pools;
using Elvoro.Core.Structures.Tracks;
using Elvoro.Persistence.Dtos.Library.Definitions;
using Elvoro.Persistence.Dtos.Shared.Kinds;
using Elvoro.Persistence.Dtos.Shared.Refs;
using Elvoro.Persistence.Registry;
using LibraryDefinitionFolder = Elvoro.AppDomain.Library.Definitions.LibraryDefinitionFolder;

namespace Elvoro.Persistence.Serializers.Library.Definitions;

/// <summary>
/// Serializes asset-library definition folders. It covers the three kind-fixed roots (metrics, markers and
/// outcomes) and every subfolder below them. Folders that sit in the library recycle bin are included too.
/// Each folder records its children as kind/id references.
/// </summary>
internal sealed class LibraryDefinitionFolderSerializer : EntitySerializer<LibraryDefinitionFolder, LibraryDefinitionFolderDto>
{
    public override int Layer => 1;

    public override string RecordKind => "entity.library-definition-folder";

    /// <summary>
    /// The same set is handed to every WireCore call, so it accumulates child ids across all
    /// folders wired by this serializer instance, not per folder.
    /// </summary>
    private readonly HashSet<Guid> _wiredChildIds = new();

    protected override LibraryDefinitionFolderDto Serialize(LibraryDefinitionFolder domain)
    {
        var dto = new LibraryDefinitionFolderDto
        {
            Id = domain.Id.Value,
            Name = domain.Name,
            Kind = domain.Kind,
            IconGlyph = domain.IconGlyph,
            IconWeight = domain.IconWeight,
            IconColorHex = domain.IconColorHex,
            IconAssetId = domain.IconAssetId,
            Items = domain.Items.Items.Select(child => new LibraryDefinitionExploreRefDto
            {
                Kind = child is LibraryDefinitionFolder ? LibraryDefinitionExploreKind.Folder : LibraryDefinitionExploreKind.Definition,
                Id = child.Id,
            }).ToList(),
        };

        return dto;
    }

    protected override LibraryDefinitionFolder Extract(LibraryDefinitionFolderDto dto, ObjectPool pool)
    {
        // Children are left out here and attached in WireCore, because the referenced folders and
        // definitions may not be in the pool yet.
        var folder = new LibraryDefinitionFolder(new LibraryDefinitionFolderId(dto.Id),
                                                 dto.Name,
                                                 TrackFactory.NewIdentityStack<ILibraryDefinitionExplore>(),
                                                 dto.Kind);

        FolderIconWiring.ApplyIcon(folder,
                                   dto.Id,
                                   "LibraryDefinitionFolder",
                                   dto.IconGlyph,
                                   dto.IconWeight,
                                   dto.IconColorHex,
                                   dto.IconAssetId,
                                   pool);

        // Registered so that a parent folder's WireCore can resolve it through
        // TryGetNullable<LibraryDefinitionFolder>.
        pool.Register(folder.Id.Value, folder);
        return folder;
    }

    protected override IEnumerable<LibraryDefinitionFolder> CollectFrom(ProjectManager project)
    {
        var library = project.LibraryManager;
        // The roots come first, then folders from the recycle bin. The child selector yields only
        // subfolders, so definitions are never traversed, and the traversal is keyed by folder id.
        var topLevel = new[] { library.MetricRoot, library.MarkerRoot, library.OutcomeRoot }
            .Concat(project.LibraryRecycleBin.Items.Items.OfType<LibraryDefinitionFolder>());

        return ProjectSerializer.ReferenceIdentityTraversal.BreadthFirst(topLevel,
                                                                         folder => folder.Items.Items.OfType<LibraryDefinitionFolder>(),
                                                                         folder => folder.Id.Value,
                                                                         entityDescription: "Library definition folder");
    }

    /// <summary>
    /// Attaches the folder's children once every definition and folder is in the pool: a folder
    /// reference resolves to a definition folder, a definition reference by this folder's kind.
    /// </summary>
    protected override void WireCore(LibraryDefinitionFolderDto dto, LibraryDefinitionFolder domain, RecordDecoder decoder, ObjectPool pool) =>
        FolderChildWiring.Wire(domain, dto.Items, childRef => childRef.Kind.ToString(),
            childRef => childRef.Id, _wiredChildIds, childRef => childRef.Kind switch
            {
                LibraryDefinitionExploreKind.Folder => FolderChildWiring.Resolved<ILibraryDefinitionExplore>(
                    pool.TryGetNullable<LibraryDefinitionFolder>(childRef.Id), nameof(LibraryDefinitionFolder)),
                LibraryDefinitionExploreKind.Definition => ResolveDefinition(domain.Kind, childRef.Id, pool),
                _ => FolderChildWiring.UnknownKind<ILibraryDefinitionExplore>(),
            }, decoder);

    /// <summary>
    /// Routes a folder child's reference to its shared instance by the folder's definition kind and the
    /// child's id, rebound to <see cref="ILibraryDefinitionExplore"/>. An unknown kind yields
    /// <see cref="FolderChildWiring.UnknownKind{T}"/>.
    /// </summary>
    private static FolderChildWiring.Resolution<ILibraryDefinitionExplore> ResolveDefinition(LibraryDefinitionKind kind, Guid id, ObjectPool pool)
    {
        // The folder's kind picks the pool type. A Marker folder with child id X looks up
        // TryGetNullable<Marker>(X), and the result, possibly null, is handed to Resolved with the
        // type name.
        return kind switch
        {
            LibraryDefinitionKind.Metric  => FolderChildWiring.Resolved<ILibraryDefinitionExplore>(pool.TryGetNullable<MetricKey>(id), nameof(MetricKey)),
            LibraryDefinitionKind.Marker  => FolderChildWiring.Resolved<ILibraryDefinitionExplore>(pool.TryGetNullable<Marker>(id), nameof(Marker)),
            LibraryDefinitionKind.Outcome => FolderChildWiring.Resolved<ILibraryDefinitionExplore>(pool.TryGetNullable<Outcome>(id), nameof(Outcome)),
            _                             => FolderChildWiring.UnknownKind<ILibraryDefinitionExplore>(),
        };
    }
}
