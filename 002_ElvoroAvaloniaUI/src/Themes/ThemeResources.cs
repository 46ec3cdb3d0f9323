using System;
using Avalonia;
using Avalonia.Media;
using Avalonia.Styling;

namespace Elvoro.AvaloniaUI.Themes;

/// <summary>
/// Typed access to the active theme dictionary. Require* lookups throw when a key is missing.
/// </summary>
internal static class ThemeResources
{
    /// <summary>
    /// Resolves against the current actual variant, or Dark when no application exists.
    /// </summary>
    public static Color? TryColor(string key)
        => TryColor(key, ActiveVariant());

    /// <summary>
    /// Returns null when there is no application, the key is missing, or the value is not a Color.
    /// </summary>
    public static Color? TryColor(string key, ThemeVariant variant)
        => Application.Current?.TryGetResource(key, variant, out var value) == true && value is Color color
            ? color
            : null;

    public static Color ResolveColor(string key, Color fallback)
        => TryColor(key) ?? fallback;

    public static Color ResolveColor(string key, Color fallback, ThemeVariant variant)
        => TryColor(key, variant) ?? fallback;

    public static Color RequireColor(string key)
        => TryColor(key) ?? throw Missing(key);

    public static IBrush? TryBrush(string key)
    {
        var application = Application.Current;
        // Brush lookups always use the actual variant, with no fallback when the application is
        // absent.
        if (application is null
            || !application.TryGetResource(key, application.ActualThemeVariant, out var value))
        {
            return null;
        }

        // A resource that exists but is not a brush yields null.
        return value as IBrush;
    }

    public static IBrush ResolveBrush(string key, IBrush fallback)
        => TryBrush(key) ?? fallback;

    public static IBrush RequireBrush(string key)
        => TryBrush(key) ?? throw Missing(key);

    static ThemeVariant ActiveVariant()
        => Application.Current?.ActualThemeVariant ?? ThemeVariant.Dark;

    static InvalidOperationException Missing(string key)
        => new($"Theme resource '{key}' was not found in the active theme dictionary.");
}

/// <summary>
/// Fallback brush for element resource slots that have not been resolved from the theme.
/// </summary>
internal static class ThemeBrushFallbacks
{
    public static readonly IBrush Unresolved = Brushes.Gray;
}

/// <summary>
/// Run-time fallbacks for the active theme's Common map bar presentation tokens.
/// Exact theme values live in the theme dictionaries, not here.
/// </summary>
internal static class MapThemeFallbacks
{
    public static readonly Color AccentPrimary = Color.FromRgb(0xC0, 0x39, 0x2B);
    public static readonly Color SurfaceBackground = Color.FromRgb(0x2B, 0x2B, 0x36);
    public static readonly Color TextPrimary = Colors.White;
    public static readonly Color TextSecondary = Color.FromRgb(0xB4, 0xB4, 0xB4);
}

/// <summary>
/// Run-time fallbacks for the active theme's Common snippet presentation tokens.
/// Exact theme values live in the theme dictionaries, not here.
/// </summary>
internal static class SnippetThemeFallbacks
{
    // Selection fill, gripper disk and place ghost.
    public static readonly Color AccentDerived = Color.FromArgb(0xDC, 0x96, 0xBE, 0xFF);
    public static readonly Color HandleFill = Colors.White;
    public static readonly Color PlaceGhost = Color.FromArgb(0x46, 0x96, 0xBE, 0xFF);
    public static readonly Color TextLight = Colors.White;
    public static readonly Color TextDark = Colors.Black;
}

/// <summary>
/// Run-time fallbacks for the active theme's Common beta reading subject gutter presentation
/// tokens. Exact theme values live in the theme dictionaries, not here.
/// </summary>
internal static class BetaReadingThemeFallbacks
{
    // Tension line user-color fallback — warm highlighter.
    public static readonly Color TensionLine = Color.FromRgb(0xE3, 0xC1, 0x6F);
}
