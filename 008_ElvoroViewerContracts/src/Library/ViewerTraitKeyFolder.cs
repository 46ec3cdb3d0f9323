/*
 * Assigns a trait key to an optional folder with an integer Order value.
 */
namespace Elvoro.Viewer.Contracts.Library;

public sealed record ViewerTraitKeyFolder(Guid TraitKeyId, Guid? FolderId, int Order);
