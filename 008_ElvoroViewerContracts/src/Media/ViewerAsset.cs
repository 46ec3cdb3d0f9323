/*
 * Immutable record describing a media asset, whose pixel width and height may be null.
 */
namespace Elvoro.Viewer.Contracts.Media;

public sealed record ViewerAsset(
    Guid AssetId,
    string EntryName,
    string MimeType,
    bool IsVector,
    int? PixelWidth,
    int? PixelHeight,
    bool IsAvailable);
