using Elvoro.Core.Structures;
using Elvoro.Core.Structures.Pools;

namespace Elvoro.Persistence.Registry;

// One entity type's slice of project persistence. Three obligations the codec must meet:
//
//   1. Describe identity: RecordKind names the entity; DomainType is what it extracts into.
//   2. Extract correctly: this serializer writes the JSON that round-trips it, including an
//      identifier carrying its scope and any link such as a SceneData carrying its BeatDatas.
//   3. Assemble it at the right moment: AssembleAll resolves the links this entity owns.
//
// AssembleAll is where relationships between entities are made real.
//
// Layer is the single source of truth for order, for both directions. Save runs ascending.
// Load runs descending — every layer calls AssembleAll, because one entity can own several
// links: an Asset supplies a Tag's TagFolder and a background note's, and a Link both its
// parents and its children. A layer ordered merely ahead of the one that pulls from it is not
// enough. Layers are collapsed by dependency, never spread by comfort: a layer here means a
// relationship that genuinely must resolve first.
//
// Any restructure that deletes a child must resolve its links first, or the deleted child is
// discarded.
public interface IEntitySerializer
{
    // The load-layer that guarantees every object the engine inspects to assemble already exists.
    int Layer { get; }
    // The domain type this serializer extracts into. (Legacy naming: "RecordType".)
    Type DomainType { get; }
    // The v=2 kind string, stored in entity_records.record_kind.
    string RecordKind { get; }

    // Decodes one record's payload into the domain object and stores it in the pool. Pure data.
    // Intra-record: an object does not link to itself.
    object Extract(string json, ObjectPool pool);

    // Pointer assembly. Resolves this type's inter-object links once the whole pool is loaded.
    void AssembleAll(ObjectPool pool);
}

// The load-layer that guarantees each object the engine inspects to assemble already exists.
// These numbers carry the spacing over from the v=1 handler table: gaps between them let a new
// entity slot in without renumbering the rest.
internal static class LoadLayer
{
    // Atomic leaves with no inter-object links at all: a record carrying no trait reading.
    public const int AtomicLeaf = 0;

    // Markers, Trait Keys and Assets: pure records that nothing else assembles.
    public const int Marker = 1;

    /// <summary>
    /// Traits share layer 1 with Markers, so they extract and assemble in the same pass as the pure
    /// records.
    /// </summary>
    public const int Trait = 1;

    // A Trait Key folder holds its keys: nothing to assemble.
    public const int TraitKeyFolderExtract = Marker;

    // An Asset folder holds its image and file Assets: nothing to assemble.
    public const int AssetFolderExtract = Marker;

    // A Library Definition Folder holds Trait Keys, Assets, and later Outcomes. Like the other
    // folders, it holds children and assembles nothing.
    public const int LibraryDefinitionFolderExtract = Marker;

    // A Trait Folder derives its StoryKey list from its children, which arrive later.
    public const int TraitFolderExtract = 2;

    // A Tag Type header: assembles nothing, and nothing of its type needs to pre-exist.
    public const int TagType = 4;

    /// <summary>
    /// Tags come after Tag Types at 4, so every type header already exists when a tag assembles
    /// against it.
    /// </summary>
    public const int Tags = 5;

    // A Tag Folder assembles its own item set once its tags and scenes have come through.
    public const int TagFolderExtract = 8;

    // A note holds a MilanoteProperty whose Value may be an Asset.
    public const int BackgroundNoteFolderExtract = 9;
    /// <summary>
    /// Notes share layer 9 with their folder; both run after the Assets and tags they can point at.
    /// </summary>
    public const int BackgroundNote = 9;

    /// <summary>
    /// Scene folders sit one layer below Beat and Scene data, which load descending after them.
    /// </summary>
    public const int SceneFolderExtract = 10;

    // Beats and the SceneData that pins them.
    public const int BeatData = 11;
    /// <summary>
    /// SceneData is one above BeatData so that on load its layer runs first and its pinned beats
    /// are linked.
    /// </summary>
    public const int SceneData = 12;

    // A Scene holds Tags, a Trait Folder, an optional GroupFocus naming a scene, up to eight
    // talking points holding components, and a SceneData. It lands on 14.
    public const int Scene = 14;

    // One drag block from the timeline: a Potential Scene. Layer 15 because its Scene records
    // and their persisted ids are the target it reattaches to, and a v=0 file might carry a
    // scene that dead-ends here.
    public const int PotentialScene = 15;
    /// <summary>
    /// Workspace scenes sit just above Potential Scenes, so the two are handled in neighbouring
    /// passes.
    /// </summary>
    public const int WorkspaceScene = 16;

    // Focus prints its own id where Scene prints an identifier, so this is the one codepath that
    // compares which attribution a file carries.
    public const int FocusExtract = 17;
    /// <summary>
    /// Connections between focuses sit one layer above FocusExtract, so extraction and linking stay
    /// in neighbouring passes.
    /// </summary>
    public const int FocusConnect = 18;

    // An Entry holds references to Scenes, Trait Keys and Outcomes. Those are resolved later,
    // and independently: the watch resets its link state only once a timeline has all three.
    public const int TimelineEntry = 19;
    /// <summary>
    /// Lanes, Timestamps and Snippets take one layer each above timeline entries; their relative
    /// order is fixed by these numbers alone.
    /// </summary>
    public const int Lane = 20;
    public const int Timestamp = 21;
    public const int Snippet = 22;

    /// <summary>
    /// Map images sit one layer below location points, so they are a separate pass from the points
    /// placed on them.
    /// </summary>
    public const int MapImage = 23;

    // A point holds a LocationProfile, which holds a LocationVisual holding a component. A
    // map's AssembleAll fills its own points in before it removes any that lost their
    // components, and that has to run after every profile and visual has arrived and been
    // assembled.
    public const int LocationPoint = 24;
}
