/*
 * Members take the values 0 to 13 in declaration order, so reordering them changes each value.
 */
namespace Elvoro.Persistence.Dtos.Shared.Kinds;

/// <summary>Durable recycle-bin object kind.</summary>
public enum RecycledPlacementKind
{
    TagFolder,
    SceneFolder,
    TraitKeyFolder,
    Tag,
    Marker,
    MetricKey,
    Outcome,
    BackgroundNote,
    BackgroundNoteFolder,
    LibraryDefinitionFolder,
    TagType,
    ImageAsset,
    AssetFolder,
    SceneData
}
