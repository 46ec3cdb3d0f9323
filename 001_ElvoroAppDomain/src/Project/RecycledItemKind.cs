namespace Elvoro.AppDomain.Project;

/// <summary>
/// The kind of thing recovered by a recycle bin restore: five folder kinds
/// (tag/scene/trait-key/background-note/library-definition), four leaf kinds
/// (tag/marker/outcome/note), plus tag type, image asset, asset folder, and
/// scene-data-set-member.
/// </summary>
public enum RecycledItemKind
{
    /// <summary>
    /// Folder kinds are listed first; restore code has to tell folders from leaves, because a
    /// restored folder brings its children back too.
    /// </summary>
    TagFolder,
    SceneFolder,
    TraitKeyFolder,
    Tag,
    /// <summary>
    /// An objective marker definition leaf — stored in the Tags tree as a
    /// <c>TagMarkerEntry</c>. The persisted discriminator token is <c>"Tag"</c>;
    /// see <c>RecycleBinItemKindValue</c>.
    /// </summary>
    Marker,
    /// <summary>
    /// A metric definition leaf, the recycled form of LibraryDefinitionKind.Metric.
    /// </summary>
    MetricKey,
    /// <summary>A catalogued outcome definition — one leaf kind, typed. Binding is a later step.</summary>
    Outcome,
    /// <summary>A background note leaf — the standing collection of notes about the story.</summary>
    BackgroundNote,
    BackgroundNoteFolder,
    LibraryDefinitionFolder,
    TagType,
    ImageAsset,
    AssetFolder,
    /// <summary>One scene's member-level Place/People/Threads data set.</summary>
    SceneData
}
