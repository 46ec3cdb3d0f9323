using System.Globalization;

namespace Elvoro.VisualCore.Color;

/// <summary>
/// A toolkit-neutral 8-bit colour, shared by every front end so the same authored colour renders
/// the same everywhere. default(RgbaColor) is transparent black.
/// </summary>
public readonly record struct RgbaColor(byte A, byte R, byte G, byte B)
{
    public static RgbaColor FromArgb(byte a, byte r, byte g, byte b) => new(a, r, g, b);

    /// <summary>
    /// Fully opaque.
    /// </summary>
    public static RgbaColor FromRgb(byte r, byte g, byte b) => new(255, r, g, b);

    /// <summary>
    /// Reads "#RGB", "#ARGB", "#RRGGBB" or "#AARRGGBB" (the leading '#' optional; alpha first, as
    /// the UI toolkit writes colours). Blank or malformed text gives false.
    /// </summary>
    public static bool TryParse(string? text, out RgbaColor color)
    {
        color = default;
        if (string.IsNullOrWhiteSpace(text))
            return false;

        var hex = text.Trim();
        if (hex.StartsWith('#'))
            hex = hex[1..];

        // Short forms double each digit: "F80" is "FF8800".
        if (hex.Length is 3 or 4)
            hex = string.Concat(hex.Select(c => new string(c, 2)));

        if (hex.Length == 6)
            hex = "FF" + hex;

        if (hex.Length != 8
            || !uint.TryParse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var argb))
            return false;

        color = FromArgb(
            (byte)(argb >> 24),
            (byte)(argb >> 16),
            (byte)(argb >> 8),
            (byte)argb);
        return true;
    }

    /// <summary>
    /// The parsed colour, or <paramref name="fallback"/> when the text is blank or malformed.
    /// </summary>
    public static RgbaColor ParseOr(string? text, RgbaColor fallback) =>
        TryParse(text, out var color) ? color : fallback;

    /// <summary>
    /// "#AARRGGBB", the form TryParse reads back.
    /// </summary>
    public override string ToString() => $"#{A:X2}{R:X2}{G:X2}{B:X2}";
}

/// <summary>
/// Named colours used as fallbacks.
/// </summary>
public static class RgbaColors
{
    public static RgbaColor Transparent { get; } = RgbaColor.FromArgb(0, 255, 255, 255);
    public static RgbaColor White { get; } = RgbaColor.FromRgb(255, 255, 255);
    public static RgbaColor LightGray { get; } = RgbaColor.FromRgb(211, 211, 211);
    public static RgbaColor Gray { get; } = RgbaColor.FromRgb(128, 128, 128);
}
