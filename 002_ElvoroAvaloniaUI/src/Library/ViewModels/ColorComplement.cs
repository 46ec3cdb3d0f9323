using Elvoro.VisualCore.Color;

namespace Elvoro.AvaloniaUI.Library.ViewModels;

/// <summary>
/// The complementary tone of an authored colour, used as the default icon colour when a tag,
/// marker or folder has none of its own.
/// </summary>
public static class ColorComplement
{
    /// <summary>
    /// The colour opposite on the hue wheel (hue turned by 180 degrees, saturation and lightness
    /// kept) as "#RRGGBB". Null when the text is blank or not a colour, so callers can fall back.
    /// </summary>
    public static string? HexOf(string? hex)
    {
        if (!RgbaColor.TryParse(hex, out var color))
            return null;

        var hsl = HslColor.From(color);
        var complement = (hsl with { Hue = (hsl.Hue + 180) % 360 }).ToRgba();
        return $"#{complement.R:X2}{complement.G:X2}{complement.B:X2}";
    }
}
