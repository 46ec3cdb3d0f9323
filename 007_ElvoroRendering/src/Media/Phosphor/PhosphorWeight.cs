namespace Elvoro.Rendering.Media.Phosphor;

/// <summary>
/// The Phosphor icon weights. Regular is the default; each other weight except Duotone has its
/// own embedded font (see <see cref="PhosphorGlyphs.OpenFont"/>), and Duotone draws with the
/// Regular font.
/// </summary>
public enum PhosphorWeight
{
    Regular,
    Thin,
    Light,
    Bold,
    Fill,
    Duotone,
}
