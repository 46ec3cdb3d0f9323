/*
 * Input node for WalkFolderTree: own item ranges plus nested folders.
 */
namespace Elvoro.VisualCore.Charts;

public sealed record HierarchyWalkFolder(
    string Label,
    IReadOnlyList<(int Start, int End)> OwnItemExtents,
    IReadOnlyList<HierarchyWalkFolder> Children,
    Guid? FolderId = null);
