using Avalonia.Media;

namespace Elvoro.AvaloniaUI.Shared.Media;

/// <summary>
/// Small Avalonia <see cref="Color"/> helpers for callers that only need an opacity
/// or a hex string.
/// </summary>
public static class ColorExtensions
{
    /// <summary>Returns this color with its alpha replaced by <paramref name="alpha"/> (0 = transparent, 255 = opaque).</summary>
    public static Color WithAlpha(this Color color, byte alpha) =>
        Color.FromArgb(alpha, color.R, color.G, color.B);

    /// <summary>Returns this color's RGB as an uppercase "#RRGGBB" hex string, ignoring alpha.</summary>
    public static string ToRgbHex(this Color color) => $"#{color.R:X2}{color.G:X2}{color.B:X2}";
}
