namespace Elvoro.AppDomain.Beats;

/// <summary>
/// Pure data for a built-in beat marker — id, display name, and hex colors.
///
/// IconGlyph and IconColorHex are optional.
/// </summary>
public sealed record DefaultMarkerDefinition(
    Guid Id,
    string Name,
    string ColorHex,
    string? IconGlyph = null,
    string? IconColorHex = null);
