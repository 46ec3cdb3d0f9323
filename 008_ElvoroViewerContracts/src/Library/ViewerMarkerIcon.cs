namespace Elvoro.Viewer.Contracts.Library;

/// <summary>
/// Icon overrides for a single Marker, if any.
/// </summary>
public sealed record ViewerMarkerIcon(
    Guid MarkerId,
    string IconGlyph,
    string IconWeight,
    string? IconTintColorHex,
    Guid? IconAssetId);
