using Avalonia.Media;
using Elvoro.AppDomain.GlobalSupport.Structures;
using Elvoro.AppDomain.Library.Tags;

namespace Elvoro.AvaloniaUI.Shared.Media;

/// <summary>The render-ready voice of a tag: its editor image, else glyph outline (+ weight), else the
/// placeholder initial. Call sites construct it from values they already possess (tag + fallback brush).</summary>
public readonly record struct TagMarker(
    string Name,
    ImageAsset? Image,
    string Initial,
    IBrush Brush,
    string? Glyph = null,
    Elvoro.Rendering.Media.Phosphor.PhosphorWeight GlyphWeight = Elvoro.Rendering.Media.Phosphor.PhosphorWeight.Regular)
{
    /// <summary>
    /// An image always takes priority over a glyph; see HasGlyph.
    /// </summary>
    public bool HasImage => Image is not null;

    /// <summary>Mutually exclusive with <see cref="HasImage"/>: a marker shows an image or a glyph, never both.</summary>
    public bool HasGlyph => !HasImage && !string.IsNullOrWhiteSpace(Glyph);

    /// <summary>Profile wins, then the icon, then the ladder — the tag's own glyph, then its type's, then the
    /// default glyph.</summary>
    public static TagMarker From(BaseTag? tag, IBrush fallbackBrush, string placeholderInitial)
    {
        // With no tag the marker shows only the placeholder initial in the fallback brush.
        if (tag is null)
        {
            return new TagMarker(string.Empty, null, placeholderInitial, fallbackBrush);
        }

        string name = tag.Name;
        // A blank name uses the placeholder; otherwise the first non-space character, upper-cased
        // invariantly, e.g. "  mira" gives "M".
        string letter = string.IsNullOrWhiteSpace(name)
            ? placeholderInitial
            : name.Trim()[0].ToString().ToUpperInvariant();

        // A profile wins over an icon when both are set.
        ImageAsset? image = tag.Profile ?? tag.Icon;
        return new TagMarker(
            Name: name,
            Image: image,
            Initial: letter,
            Brush: TagBrush.FromHex(tag.Color.BodyColor, fallbackBrush),
            // A glyph only stands in when the tag has neither profile nor icon.
            Glyph: image is null ? TagIconLadder.Glyph(tag) : null,
            GlyphWeight: image is null ? TagIconLadder.Weight(tag) : Elvoro.Rendering.Media.Phosphor.PhosphorWeight.Regular);
    }

    /// <summary>Profile-else-placeholder, icon held back: when the tag's image would come from its icon, the
    /// marker drops it and shows the type glyph instead (always from the type, never the tag's own).</summary>
    public static TagMarker FromProfileOnly(BaseTag? tag, IBrush fallbackBrush, string placeholderInitial)
    {
        // Built from From first so name, initial and brush stay identical; only the image and
        // glyph are swapped.
        TagMarker marker = From(tag, fallbackBrush, placeholderInitial);
        // Applies only when the image came from the icon; a profile still shows, and a tag with
        // neither keeps the ladder glyph from From.
        return tag is not null && tag.Profile is null && tag.Icon is not null
            ? marker with { Image = null, Glyph = TagIconLadder.Glyph(tag.Type), GlyphWeight = TagIconLadder.Weight(tag.Type) }
            : marker;
    }
}
