using Elvoro.AvaloniaUI.Analytics.Canvas.Composition.Messages;
using Elvoro.Rendering.Media.Phosphor;
using Elvoro.VisualCore.Color;

namespace Elvoro.AvaloniaUI.Analytics.Canvas.Composition.Support;

/// <summary>
/// Maps a LineVerticalMarker's icon fields to a MarkerIcon. An asset image wins over a glyph, and a
/// missing or unknown glyph yields the default icon, whose HasIcon is false.
/// </summary>
internal static class MarkerIconResolver
{
    /// <summary>
    /// Resolve a marker's icon to a <see cref="MarkerIcon"/>: <c>Asset</c> only when an image is
    /// actually resolved; otherwise a known Phosphor <c>Glyph</c>; otherwise the empty icon
    /// (a Phosphor marker with an unknown glyph renders no icon instead of throwing).
    /// </summary>
    public static MarkerIcon Resolve(in LineVerticalMarker marker)
    {
        // An asset image takes precedence even when a glyph is also set. Its tint stays default
        // because images are drawn untinted here.
        if (marker.IconAssetImage is not null)
            return new MarkerIcon(
                AssetImage: marker.IconAssetImage,
                Glyph: null,
                GlyphWeight: default,
                Tint: default);

        if (marker.IconGlyph is null)
            return default;

        var glyph = PhosphorGlyphs.Glyph(marker.IconGlyph);
        // An unrecognised glyph name falls back to no icon rather than failing.
        if (glyph is null)
            return default;

        return new MarkerIcon(
            AssetImage: null,
            Glyph: glyph,
            GlyphWeight: marker.IconGlyphWeight,
            // A Phosphor marker with no tint renders in the marker color.
            Tint: marker.IconTint ?? marker.Color);
    }
}
