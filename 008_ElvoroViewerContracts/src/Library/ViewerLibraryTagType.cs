/*
 * Immutable record of a tag type's icon; RootNodeId becomes Guid.Empty when omitted.
 */
namespace Elvoro.Viewer.Contracts.Library;

public sealed record ViewerLibraryTagType(
    Guid TagTypeId,
    string IconGlyph,
    string IconWeight,
    Guid? IconAssetId,
    Guid RootNodeId = default);
