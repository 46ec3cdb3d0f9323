namespace Elvoro.VisualCore.Color;

/// <summary>
/// Text-on-fill contrast by the WCAG relative-luminance rule, so every front end picks the same
/// label colour for the same fill.
/// </summary>
public static class ColorContrastEngine
{
    /// <summary>
    /// Luminance at which black and white text have equal contrast: (L + 0.05) / 0.05 equals
    /// 1.05 / (L + 0.05).
    /// </summary>
    private static readonly double EqualContrastLuminance = Math.Sqrt(1.05 * 0.05) - 0.05;

    /// <summary>
    /// WCAG relative luminance of a colour whose channels are given in the 0–1 range: 0 for
    /// black, 1 for white.
    /// </summary>
    public static double RelativeLuminance(double red, double green, double blue) =>
        0.2126 * Linearize(red) + 0.7152 * Linearize(green) + 0.0722 * Linearize(blue);

    /// <summary>
    /// True when dark text reads better than light text on a fill of this luminance.
    /// </summary>
    public static bool PrefersDarkText(double luminance) => luminance > EqualContrastLuminance;

    private static double Linearize(double channel) =>
        channel <= 0.03928 ? channel / 12.92 : Math.Pow((channel + 0.055) / 1.055, 2.4);
}
