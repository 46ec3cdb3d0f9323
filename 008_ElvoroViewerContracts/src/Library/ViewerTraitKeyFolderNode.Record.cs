namespace Elvoro.Viewer.Contracts.Library;

/// <summary>
/// A folder used to group <see cref="TraitKey"/>s in the Inspector.
/// </summary>
public sealed record ViewerTraitKeyFolderNode(
    Guid FolderId,
    string Name,
    Guid? ParentFolderId,
    int Order);
