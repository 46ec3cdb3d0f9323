/*
 * Immutable record for one library tree node; a null ParentNodeId means the node has no parent.
 */
namespace Elvoro.Viewer.Contracts.Library;

/// <summary>
/// The four icon fields default to null and IsTerminal to false when omitted.
/// </summary>
public sealed record ViewerLibraryNode(
    Guid NodeId,
    Guid CategoryId,
    Guid? ParentNodeId,
    int Order,
    ViewerLibraryNodeKind Kind,
    string Name,
    string ColorHex,
    string? IconGlyph = null,
    string? IconWeight = null,
    string? IconColorHex = null,
    Guid? IconAssetId = null,
    bool IsTerminal = false);
