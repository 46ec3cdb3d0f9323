namespace Elvoro.Viewer.Contracts.Library;

/// <summary>
/// Detail projection for a guide/thread Tag: membership flags plus asset slot
/// references (profile/icon/gallery). The projection carries asset identity
/// only, not image bytes.
/// </summary>
public sealed record ViewerTagDetail(
    Guid TagId,
    Guid TagTypeId,
    bool IsPov,
    bool IsThread,
    Guid? ProfileAssetId,
    Guid? IconAssetId,
    Guid[] GalleryAssetIds,
    string? IconGlyph = null,
    string? IconWeight = null,
    string? IconColorHex = null,
    bool IsImportant = false,
    string? ProfileGlyph = null,
    string? ProfileWeight = null,
    string? ProfileColorHex = null);
