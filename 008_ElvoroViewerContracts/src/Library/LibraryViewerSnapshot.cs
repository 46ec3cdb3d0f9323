namespace Elvoro.Viewer.Contracts.Library;

/// <summary>
/// State for the Library view. Tags and relationships are embedded.
/// </summary>
public sealed record LibraryViewerSnapshot(
    ViewerLibraryCategory[] Categories,
    ViewerLibraryNode[] Nodes,
    ViewerLibraryTagType[] TagTypes,
    ViewerTagDetail[] TagDetails,
    ViewerTagArticleBlock[] TagArticleBlocks,
    ViewerTagInitialRelationship[] TagInitialRelationships,
    ViewerTagReference[] TagReferences,
    ViewerTagBreadcrumb[] TagBreadcrumbs,
    ViewerTagContained[] TagContained,
    ViewerTagSceneEntry[] TagSceneEntries,
    ViewerTagSceneBeat[] TagSceneBeats,
    ViewerBackgroundNoteBody[] BackgroundNoteBodies,
    ViewerMarkerIcon[] MarkerIcons,
    ViewerTraitKeyFolderNode[] TraitKeyFolderNodes,
    ViewerTraitKeyFolder[] TraitKeyFolders,
    Guid? PotentialsRootNodeId = null)
{
    /// <summary>
    /// An empty library snapshot.
    /// </summary>
    public static LibraryViewerSnapshot Empty { get; } = new(
        Array.Empty<ViewerLibraryCategory>(),
        Array.Empty<ViewerLibraryNode>(),
        Array.Empty<ViewerLibraryTagType>(),
        Array.Empty<ViewerTagDetail>(),
        Array.Empty<ViewerTagArticleBlock>(),
        Array.Empty<ViewerTagInitialRelationship>(),
        Array.Empty<ViewerTagReference>(),
        Array.Empty<ViewerTagBreadcrumb>(),
        Array.Empty<ViewerTagContained>(),
        Array.Empty<ViewerTagSceneEntry>(),
        Array.Empty<ViewerTagSceneBeat>(),
        Array.Empty<ViewerBackgroundNoteBody>(),
        Array.Empty<ViewerMarkerIcon>(),
        Array.Empty<ViewerTraitKeyFolderNode>(),
        Array.Empty<ViewerTraitKeyFolder>(),
        null);
}
