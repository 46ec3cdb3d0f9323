/*
 * Defines six named custom theme variants, each inheriting from Avalonia's built-in Light or Dark
 * variant so lookups missing from the custom dictionary fall back to that base variant.
 */
using Avalonia.Styling;

namespace Elvoro.AvaloniaUI.Themes;

public static class AppThemeVariants
{
    public static ThemeVariant Day { get; } =
        new("AppDay", ThemeVariant.Light);

    public static ThemeVariant Dark { get; } =
        new("AppDark", ThemeVariant.Dark);

    public static ThemeVariant SolarizedLight { get; } =
        new("AppSolarizedLight", ThemeVariant.Light);

    public static ThemeVariant SolarizedDark { get; } =
        new("AppSolarizedDark", ThemeVariant.Dark);

    public static ThemeVariant CozyDay { get; } =
        new("AppCozyDay", ThemeVariant.Light);

    public static ThemeVariant CozyDark { get; } =
        new("AppCozyDark", ThemeVariant.Dark);
}
