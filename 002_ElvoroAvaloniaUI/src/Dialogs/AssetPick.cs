using Elvoro.AppDomain.GlobalSupport.Structures;

namespace Elvoro.AvaloniaUI.Dialogs;

/// <summary>
/// What the image picker modal returns. Either an existing/imported image asset (<see cref="Asset"/>)
/// or a generated glyph (<see cref="GlyphKey"/> + <see cref="GlyphWeight"/> + <see cref="GlyphColorHex"/>).
/// </summary>
public sealed record AssetPick(
    ImageAsset? Asset,
    string? GlyphKey,
    string? GlyphWeight = null,
    string? GlyphColorHex = null)
{
    /// <summary>
    /// Exactly one of Asset or GlyphKey is set by these factories. Callers can branch on whichever
    /// one is non-null.
    /// </summary>
    public static AssetPick OfAsset(ImageAsset asset) => new(asset, null, null, null);

    /// <summary>
    /// Weight and colour stay null when omitted.
    /// </summary>
    public static AssetPick OfGlyph(string glyphKey, string? weight = null, string? colorHex = null) =>
        new(null, glyphKey, weight, colorHex);
}
