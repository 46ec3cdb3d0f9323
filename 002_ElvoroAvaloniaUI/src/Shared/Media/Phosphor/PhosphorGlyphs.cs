using System.Globalization;
using Avalonia;
using Avalonia.Media;
using Elvoro.Rendering.Media.Phosphor;

namespace Elvoro.AvaloniaUI.Shared.Media.Phosphor;

/// <summary>
/// Avalonia image and text formatting adapter for Phosphor icon names.
/// Glyph lookup, weight parsing, and icon family names live in
/// Elvoro.Rendering.Media.Phosphor; this class binds the shared icon font
/// resource through Avalonia typography and converts outlines to Avalonia
/// geometry.
/// </summary>
public static class PhosphorGlyphs
{
    private const int MaximumCachedImages = 256;
    private const double ImageRenderSize = 48d;

    /// <summary>
    /// Every icon name the font knows. Exposed so a test can iterate
    /// the lot without hard-coding the count.
    /// </summary>
    public static IEnumerable<string> Names => Elvoro.Rendering.Media.Phosphor.PhosphorGlyphs.Names;

    /// <summary>
    /// Whether the name belongs to this font.
    /// </summary>
    public static bool Exists(string name) =>
        Elvoro.Rendering.Media.Phosphor.PhosphorGlyphs.Exists(name);

    /// <summary>
    /// The private-use code point a name maps to, or null when unknown.
    /// </summary>
    public static string? Glyph(string name) =>
        Elvoro.Rendering.Media.Phosphor.PhosphorGlyphs.Glyph(name);

    /// <summary>
    /// Parses a weight name into a Phosphor weight.
    /// </summary>
    public static PhosphorWeight ParseWeight(string? weight) =>
        Elvoro.Rendering.Media.Phosphor.PhosphorGlyphs.ParseWeight(weight);

    /// <summary>
    /// The Phosphor font instance for a weight, loaded from the bundled font
    /// collection and cached per weight.
    /// </summary>
    public static FontFamily Font(PhosphorWeight weight)
    {
        // Fonts is a plain Dictionary, so every read and write goes through this lock when called
        // from more than one thread.
        lock (FontGate)
        {
            if (Fonts.TryGetValue(weight, out FontFamily? font))
            {
                return font;
            }
            // The family is addressed as the collection URI plus "#" and the weight's family name,
            // so each weight resolves to its own face inside the bundled collection.
            return Fonts[weight] = new FontFamily(
                PhosphorFontCollection.CollectionKey.AbsoluteUri + "#" + Elvoro.Rendering.Media.Phosphor.PhosphorGlyphs.FontFamilyName(weight));
        }
    }

    /// <summary>
    /// A glyph laid out at a size and brush, ready to measure or draw. Null
    /// when the name is unknown, which keeps the "show the glyph only if it
    /// resolves" rule in the caller.
    /// </summary>
    public static FormattedText? Format(string name, PhosphorWeight weight, double size, IBrush brush)
    {
        string? glyph = Glyph(name);
        return glyph is null
            ? null
            : new FormattedText(glyph, CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
                new Typeface(Font(weight)), size, brush);
    }

    /// <summary>
    /// A vector image of a glyph, built at a fixed size so the cache does
    /// not grow per requested size. Cached by name, weight and colour; the
    /// cache is cleared once it reaches its limit so memory stays bounded.
    /// </summary>
    public static IImage? Image(string name, IBrush? brush = null,
        PhosphorWeight weight = PhosphorWeight.Regular)
    {
        if (!Exists(name))
        {
            return null;
        }
        IBrush resolved = brush ?? Brushes.Black;
        if (resolved is not ISolidColorBrush colour)
        {
            throw new ArgumentException(
                $"PhosphorGlyphs.Image requires a solid-color brush (got {resolved.GetType().Name}); the vector image cache is keyed by colour.",
                nameof(brush));
        }
        // The colour string is part of the key, so two brushes with the same colour share one
        // image; brushes that are not solid were rejected above because they have no single colour
        // to key on.
        string key = $"{name}|{weight}|{colour.Color}";
        lock (ImageGate)
        {
            if (Images.TryGetValue(key, out IImage? cached))
            {
                return cached;
            }
            if (Images.Count >= MaximumCachedImages)
            {
                // Dropping the whole cache, rather than one entry, keeps it at or under 256 images
                // without tracking use order; images already handed out stay valid because callers
                // hold their own references.
                Images.Clear();
            }
            // The geometry is always built at 48 units and the image scales when drawn, so one
            // cached entry serves every display size.
            Geometry? geometry = Format(name, weight, ImageRenderSize, resolved)?
                .BuildGeometry(new Point(0, 0));
            // Format returns null only for an unknown name, which Exists ruled out earlier; this
            // check keeps the method returning null rather than caching an empty image.
            if (geometry is null)
            {
                return null;
            }
            return Images[key] = new DrawingImage(new GeometryDrawing
            {
                Geometry = geometry,
                Brush = resolved
            });
        }
    }

    private static readonly Dictionary<PhosphorWeight, FontFamily> Fonts = new();
    private static readonly Dictionary<string, IImage> Images = new(StringComparer.Ordinal);
    private static readonly object FontGate = new();
    private static readonly object ImageGate = new();
}
