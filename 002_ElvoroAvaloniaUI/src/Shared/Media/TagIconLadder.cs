using Elvoro.AppDomain.Library.Tags;
using Elvoro.AppDomain.Library.Tags.Defaults;
using Elvoro.Rendering.Media.Phosphor;
using PhosphorGlyphs = Elvoro.AvaloniaUI.Shared.Media.Phosphor.PhosphorGlyphs;

namespace Elvoro.AvaloniaUI.Shared.Media;

/// <summary>The fallback ladder behind every tag marker: the tag's own glyph, else its type's, else the
/// default glyph.</summary>
public static class TagIconLadder
{
    public const string DefaultGlyph = "tag";

    /// <summary>Whether the type's defaults name a glyph for it.</summary>
    public static bool HasAuthoredGlyph(TagType type) =>
        !string.IsNullOrWhiteSpace(DefaultTagTypes.IconGlyphFor(type));

    /// <summary>The type's authored icon, without the default fallback. Null when none is chosen.</summary>
    public static string? AuthoredGlyph(TagType type) =>
        HasAuthoredGlyph(type) ? DefaultTagTypes.IconGlyphFor(type) : null;

    /// <summary>
    /// The null-forgiving operator holds because HasAuthoredGlyph has just checked that the name is
    /// not blank.
    /// </summary>
    public static string Glyph(TagType type) =>
        HasAuthoredGlyph(type) ? DefaultTagTypes.IconGlyphFor(type)! : DefaultGlyph;

    /// <summary>
    /// The type's weight is used only with its own glyph; the default glyph always draws Regular so
    /// it never takes a weight chosen for another icon.
    /// </summary>
    public static PhosphorWeight Weight(TagType type) =>
        HasAuthoredGlyph(type) ? PhosphorGlyphs.ParseWeight(type.IconWeight) : PhosphorWeight.Regular;

    private static bool HasOwnGlyph(BaseTag tag) => !string.IsNullOrWhiteSpace(tag.IconGlyph);

    /// <summary>
    /// True when either the tag or its type names a glyph; the default glyph does not count.
    /// </summary>
    public static bool HasAuthoredGlyph(BaseTag tag) => HasOwnGlyph(tag) || HasAuthoredGlyph(tag.Type);

    public static string? AuthoredGlyph(BaseTag tag) => HasOwnGlyph(tag) ? tag.IconGlyph : AuthoredGlyph(tag.Type);

    public static string Glyph(BaseTag tag) => HasOwnGlyph(tag) ? tag.IconGlyph! : Glyph(tag.Type);

    /// <summary>
    /// Weight follows whichever glyph wins, so a tag's weight is never applied to its type's glyph.
    /// </summary>
    public static PhosphorWeight Weight(BaseTag tag) =>
        HasOwnGlyph(tag) ? PhosphorGlyphs.ParseWeight(tag.IconWeight) : Weight(tag.Type);

    /// <summary>The tag's icon colour when it has both its own glyph and an icon colour; otherwise its body
    /// colour.</summary>
    public static string ColorHex(BaseTag tag) =>
        HasOwnGlyph(tag) && !string.IsNullOrWhiteSpace(tag.IconColorHex)
            ? tag.IconColorHex!
            : tag.Color.BodyColor;
}
