using Avalonia.Media;
using Avalonia.Media.Fonts;

namespace Elvoro.AvaloniaUI.Shared.Media.Phosphor;

/// <summary>
/// Phosphor weights under one fonts: URI family: every weight's font is added to this collection as a glyph
/// typeface, registered under <see cref="CollectionKey"/>.
/// </summary>
public sealed class PhosphorFontCollection : FontCollectionBase
{
    /// <summary>
    /// Fonts are resolved under this key, so it must match the fonts: URI used wherever the family
    /// is referenced.
    /// </summary>
    public static readonly Uri CollectionKey = new("fonts:ElvoroPhosphor", UriKind.Absolute);

    public override Uri Key => CollectionKey;

    public PhosphorFontCollection()
    {
        // Every enum weight must have a font; adding a weight without bundling its font makes
        // construction fail. Weights that draw with another weight's font (Duotone with Regular's)
        // share its family, which is registered once.
        foreach (Elvoro.Rendering.Media.Phosphor.PhosphorWeight weight in Enum.GetValues<Elvoro.Rendering.Media.Phosphor.PhosphorWeight>()
                     .DistinctBy(Elvoro.Rendering.Media.Phosphor.PhosphorGlyphs.FontFamilyName))
        {
            using Stream stream = Elvoro.Rendering.Media.Phosphor.PhosphorGlyphs.OpenFont(weight);
            // Fails loudly at registration instead of letting missing weights render as blank
            // glyphs later.
            if (!TryAddGlyphTypeface(stream, out _))
                throw new InvalidOperationException($"Could not register Phosphor {weight} font with Avalonia.");
        }
    }
}
