namespace Elvoro.Viewer.Contracts.Library;

/// <summary>
/// Assignment of a single <see cref="TraitKey"/> to a folder (or to no folder).
/// </summary>
public sealed record ViewerTraitKeyFolder(
    Guid TraitKeyId,
    Guid? FolderId,
    int Order);
