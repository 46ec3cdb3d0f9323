/*
 * Named folder entry with an optional parent id; JSON reads it through its constructor.
 */
namespace Elvoro.Viewer.Contracts.Library;

public sealed record ViewerTraitKeyFolderNode(
    Guid Id,
    string Name,
    Guid? ParentId,
    int Order);
