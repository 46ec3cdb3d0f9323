/*
 * Record of one folder: its id, an optional parent folder id, a label, its position among siblings
 * and its own scene ids.
 */
namespace Elvoro.VisualCore.Analytics.Explore;

public sealed record ExploreLayerFolder(
    Guid FolderId,
    Guid? ParentFolderId,
    string Label,
    int SiblingOrder,
    IReadOnlyList<Guid> DirectSceneIds);
