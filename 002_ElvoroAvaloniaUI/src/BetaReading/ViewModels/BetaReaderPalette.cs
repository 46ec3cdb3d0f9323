/*
 * Picks a chart color for a reader from 13 analytics palette colors, either by position or by
 * hashing the name. The name hash is computed in code, unlike string.GetHashCode, which .NET
 * randomizes per process, so a name maps to the same color on every run. WithAlpha keeps the RGB
 * channels and replaces only the alpha.
 */
using Avalonia.Media;
using Elvoro.AvaloniaUI.Analytics.Controls.Framework;

namespace Elvoro.AvaloniaUI.BetaReading.ViewModels;

internal static class BetaReaderPalette
{
    private const int PaletteSize = 13;
    private const uint StableHashOffset = 2166136261;
    private const uint StableHashPrime = 16777619;

    internal static Color ColorFor(string readerName)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(readerName);

        // Trimming and uppercasing first makes " ann" and "Ann" hash, and so color, alike.
        string normalized = readerName.Trim().ToUpperInvariant();
        uint hash = StableHashOffset;
        foreach (char character in normalized)
        {
            hash ^= character;
            hash *= StableHashPrime;
        }

        // A uint remainder by 13 lies in 0 to 12, so the cast to int is never negative.
        return ColorFor((int)(hash % PaletteSize));
    }

    internal static Color ColorFor(int readerIndex)
    {
        // Math.Abs folds negative indexes in: -1 % 13 is -1, giving slot 1, while 14 also gives 1
        // and 13 wraps to 0; the default arm is slot 12.
        return Math.Abs(readerIndex % PaletteSize) switch
        {
            0 => AnalyticsPalette.SeriesPrimary(),
            1 => AnalyticsPalette.SeriesSecondary(),
            2 => AnalyticsPalette.Positive(),
            3 => AnalyticsPalette.Negative(),
            4 => AnalyticsPalette.Neutral(),
            5 => AnalyticsPalette.GraphEdge(),
            6 => AnalyticsPalette.RolePlant(),
            7 => AnalyticsPalette.RoleReveal(),
            8 => AnalyticsPalette.RoleMisdirect(),
            9 => AnalyticsPalette.RolePayoff(),
            10 => AnalyticsPalette.TagFallback(),
            11 => AnalyticsPalette.Caution(),
            _ => AnalyticsPalette.Accent()
        };
    }

    internal static Color WithAlpha(Color color, byte alpha)
    {
        return new Color(alpha, color.R, color.G, color.B);
    }
}
