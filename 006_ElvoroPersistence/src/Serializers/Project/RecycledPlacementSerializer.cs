/*
 * Converts recycle-bin placement receipts between the domain RecycledPlacementReceipt and the flat
 * RecycledPlacementDto for saving and loading. CollectFrom picks the receipts out of the project's
 * library recycle bin, and Serialize copies each one field by field. Extract rebuilds a receipt
 * from a DTO and registers it in the object pool under its id. Kind is the only field that gets
 * translated, through a pair of explicit enum maps that must stay in step with each other.
 */
using Elvoro.AppDomain.GlobalSupport.Interfaces;
using Elvoro.AppDomain.Project;
using Elvoro.Core.Ids;
using Elvoro.Core.Structures.Pools;
using Elvoro.Persistence.Dtos.Project;
using Elvoro.Persistence.Registry;

namespace Elvoro.Persistence.Serializers.Project;

/// <summary>Project-owned recycled placement and undo-origin receipt.</summary>
internal sealed class RecycledPlacementSerializer : EntitySerializer<RecycledPlacementReceipt, RecycledPlacementDto>
{
    /// <summary>
    /// Layer 0, and Extract looks nothing up in the pool: the receipt keeps ItemId and
    /// OriginalParentId as plain ids, so loading it does not depend on any other record having been
    /// read first.
    /// </summary>
    public override int Layer => 0;
    public override string RecordKind => "entity.recycled-placement";

    protected override RecycledPlacementDto Serialize(RecycledPlacementReceipt domain) => new()
    {
        Id = domain.Id,
        ItemId = domain.ItemId,
        Kind = ToDto(domain.Kind),
        OriginalParentId = domain.OriginalParentId,
        OriginalIndex = domain.OriginalIndex,
        DeletedAtUtc = domain.DeletedAtUtc,
        SweptItemCount = domain.SweptItemCount,
        ScrubbedReferenceCount = domain.ScrubbedReferenceCount
    };

    /// <summary>
    /// Every value is copied from the DTO unchanged except Kind, and nothing checks that ItemId or
    /// OriginalParentId name existing objects. Registering under receipt.Id lets later lookups in
    /// the same load retrieve the receipt from the pool.
    /// </summary>
    protected override RecycledPlacementReceipt Extract(RecycledPlacementDto dto, ObjectPool pool)
    {
        RecycledPlacementReceipt receipt = new(
            dto.Id,
            dto.ItemId,
            ToDomain(dto.Kind),
            dto.OriginalParentId,
            dto.OriginalIndex,
            dto.DeletedAtUtc,
            dto.SweptItemCount,
            dto.ScrubbedReferenceCount);
        pool.Register(receipt.Id, receipt);
        return receipt;
    }

    /// <summary>
    /// The recycle bin can hold other entry types, and OfType keeps only RecycledPlacementReceipt
    /// instances, also dropping null entries, so nothing else in the bin is written by this
    /// serializer.
    /// </summary>
    protected override IEnumerable<RecycledPlacementReceipt> CollectFrom(ProjectManager project) =>
        project.LibraryRecycleBin.Items.Items.OfType<RecycledPlacementReceipt>();

    /// <summary>
    /// Maps each domain kind to the DTO kind of the same name, case by case rather than by casting,
    /// so the stored value does not depend on the numeric order of either enum. A RecycledItemKind
    /// member with no arm here throws ArgumentOutOfRangeException and fails the save.
    /// </summary>
    private static Elvoro.Persistence.Dtos.Shared.Kinds.RecycledPlacementKind ToDto(RecycledItemKind kind) => kind switch
    {
        RecycledItemKind.TagFolder => Elvoro.Persistence.Dtos.Shared.Kinds.RecycledPlacementKind.TagFolder,
        RecycledItemKind.SceneFolder => Elvoro.Persistence.Dtos.Shared.Kinds.RecycledPlacementKind.SceneFolder,
        RecycledItemKind.TraitKeyFolder => Elvoro.Persistence.Dtos.Shared.Kinds.RecycledPlacementKind.TraitKeyFolder,
        RecycledItemKind.Tag => Elvoro.Persistence.Dtos.Shared.Kinds.RecycledPlacementKind.Tag,
        RecycledItemKind.Marker => Elvoro.Persistence.Dtos.Shared.Kinds.RecycledPlacementKind.Marker,
        RecycledItemKind.MetricKey => Elvoro.Persistence.Dtos.Shared.Kinds.RecycledPlacementKind.MetricKey,
        RecycledItemKind.Outcome => Elvoro.Persistence.Dtos.Shared.Kinds.RecycledPlacementKind.Outcome,
        RecycledItemKind.BackgroundNote => Elvoro.Persistence.Dtos.Shared.Kinds.RecycledPlacementKind.BackgroundNote,
        RecycledItemKind.BackgroundNoteFolder => Elvoro.Persistence.Dtos.Shared.Kinds.RecycledPlacementKind.BackgroundNoteFolder,
        RecycledItemKind.LibraryDefinitionFolder => Elvoro.Persistence.Dtos.Shared.Kinds.RecycledPlacementKind.LibraryDefinitionFolder,
        RecycledItemKind.TagType => Elvoro.Persistence.Dtos.Shared.Kinds.RecycledPlacementKind.TagType,
        RecycledItemKind.ImageAsset => Elvoro.Persistence.Dtos.Shared.Kinds.RecycledPlacementKind.ImageAsset,
        RecycledItemKind.AssetFolder => Elvoro.Persistence.Dtos.Shared.Kinds.RecycledPlacementKind.AssetFolder,
        RecycledItemKind.SceneData => Elvoro.Persistence.Dtos.Shared.Kinds.RecycledPlacementKind.SceneData,
        _ => throw new ArgumentOutOfRangeException(nameof(kind), kind, "Unknown recycled item kind.")
    };

    /// <summary>
    /// Inverse of ToDto with the same fourteen pairs. A stored kind missing here throws on load, so
    /// every arm added to ToDto needs its mirror here or that record can no longer be extracted.
    /// </summary>
    private static RecycledItemKind ToDomain(Elvoro.Persistence.Dtos.Shared.Kinds.RecycledPlacementKind kind) => kind switch
    {
        Elvoro.Persistence.Dtos.Shared.Kinds.RecycledPlacementKind.TagFolder => RecycledItemKind.TagFolder,
        Elvoro.Persistence.Dtos.Shared.Kinds.RecycledPlacementKind.SceneFolder => RecycledItemKind.SceneFolder,
        Elvoro.Persistence.Dtos.Shared.Kinds.RecycledPlacementKind.TraitKeyFolder => RecycledItemKind.TraitKeyFolder,
        Elvoro.Persistence.Dtos.Shared.Kinds.RecycledPlacementKind.Tag => RecycledItemKind.Tag,
        Elvoro.Persistence.Dtos.Shared.Kinds.RecycledPlacementKind.Marker => RecycledItemKind.Marker,
        Elvoro.Persistence.Dtos.Shared.Kinds.RecycledPlacementKind.MetricKey => RecycledItemKind.MetricKey,
        Elvoro.Persistence.Dtos.Shared.Kinds.RecycledPlacementKind.Outcome => RecycledItemKind.Outcome,
        Elvoro.Persistence.Dtos.Shared.Kinds.RecycledPlacementKind.BackgroundNote => RecycledItemKind.BackgroundNote,
        Elvoro.Persistence.Dtos.Shared.Kinds.RecycledPlacementKind.BackgroundNoteFolder => RecycledItemKind.BackgroundNoteFolder,
        Elvoro.Persistence.Dtos.Shared.Kinds.RecycledPlacementKind.LibraryDefinitionFolder => RecycledItemKind.LibraryDefinitionFolder,
        Elvoro.Persistence.Dtos.Shared.Kinds.RecycledPlacementKind.TagType => RecycledItemKind.TagType,
        Elvoro.Persistence.Dtos.Shared.Kinds.RecycledPlacementKind.ImageAsset => RecycledItemKind.ImageAsset,
        Elvoro.Persistence.Dtos.Shared.Kinds.RecycledPlacementKind.AssetFolder => RecycledItemKind.AssetFolder,
        Elvoro.Persistence.Dtos.Shared.Kinds.RecycledPlacementKind.SceneData => RecycledItemKind.SceneData,
        _ => throw new ArgumentOutOfRangeException(nameof(kind), kind, "Unknown recycled placement kind.")
    };
}
