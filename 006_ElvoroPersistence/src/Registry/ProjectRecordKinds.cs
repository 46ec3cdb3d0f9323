/*
 * Holds each record-kind string as a public const in one static class. Entity kinds share an
 * "entity." prefix, the singleton manifests share a "manifest." prefix, and AssetFile alone uses
 * "asset."; the rest of each value is a hyphenated lowercase name.
 */
namespace Elvoro.Persistence.Registry;

// Every string that v=2 puts in entity_records.record_kind, in one place.
public static class ProjectRecordKinds
{
    /// <summary>
    /// These are const fields, so C# copies each value into every calling assembly at compile time.
    /// A changed string reaches a caller only once that caller is rebuilt.
    /// </summary>
    public const string AssetFile = "asset.file";
    /// <summary>
    /// Image assets have their own kind, separate from the asset file kind above and the asset
    /// folder kind below.
    /// </summary>
    public const string ImageAsset = "entity.image-asset";
    public const string AssetFolder = "entity.asset-folder";
    public const string TraitKey = "entity.trait-key";
    public const string MetricKey = "entity.metric-key";
    public const string Marker = "entity.marker";
    public const string Outcome = "entity.outcome";
    public const string LibraryDefinitionFolder = "entity.library-definition-folder";
    public const string TraitKeyFolder = "entity.trait-key-folder";
    public const string Trait = "entity.trait";
    public const string TraitFolder = "entity.trait-folder";
    public const string TraitFilterPreset = "entity.trait-filter-preset";
    public const string TagType = "entity.tag-type";
    public const string CharacterTag = "entity.character-tag";
    public const string LocationTag = "entity.location-tag";
    public const string CustomTag = "entity.custom-tag";
    public const string TagFolder = "entity.tag-folder";
    public const string RecycledPlacement = "entity.recycled-placement";
    public const string SceneFolder = "entity.scene-folder";
    public const string BackgroundNoteFolder = "entity.background-note-folder";
    public const string BackgroundNote = "entity.background-note";
    public const string BeatData = "entity.beat-data";
    public const string SceneData = "entity.scene-data";
    public const string Scene = "entity.scene";
    public const string PotentialScene = "entity.potential-scene";
    public const string WorkspaceScene = "entity.workspace-scene";
    public const string Focus = "entity.focus";
    /// <summary>
    /// FocusConnect has a kind of its own apart from Focus, matching the separate FocusExtract and
    /// FocusConnect load layers.
    /// </summary>
    public const string FocusConnect = "entity.focus-connect";
    public const string TimelineEntry = "entity.timeline-entry";
    public const string Lane = "entity.lane";
    public const string Timestamp = "entity.timestamp";
    public const string Snippet = "entity.snippet";
    public const string MapImage = "entity.map-image";
    public const string LocationPoint = "entity.location-point";

    // Singleton manifests. identity_key carries the set; identifier stays "0".
    public const string ProjectRootManifest = "manifest.project-root";
    public const string LibraryManifest = "manifest.library";
    public const string WorkspaceManifest = "manifest.workspace";
    public const string CorkboardManifest = "manifest.corkboard";
    public const string MapManifest = "manifest.map";
    /// <summary>
    /// The recycle-bin manifest adds a further dotted segment after its prefix, unlike the other
    /// manifests.
    /// </summary>
    public const string LibraryRecycleBinManifest = "manifest.recycle-bin.library";
    public const string UsageHistoryManifest = "manifest.usage-history";
    public const string BetaFeedbackManifest = "manifest.beta-feedback";
}
