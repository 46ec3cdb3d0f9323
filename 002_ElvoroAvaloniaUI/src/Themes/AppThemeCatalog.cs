/*
 * Declares the selectable themes, each pairing a display name with a custom theme variant and a
 * dark flag, and lists six of them in a fixed order.
 */
using System.Collections.Generic;

namespace Elvoro.AvaloniaUI.Themes;

public sealed class ThemeDefinition(string name, Avalonia.Styling.ThemeVariant variant, bool isDark)
{
    public string Name { get; } = name;
    public Avalonia.Styling.ThemeVariant Variant { get; } = variant;
    public bool IsDark { get; } = isDark;

    public override string ToString() => Name;
}

public static class AppThemeCatalog
{
    /// <summary>
    /// The first entry, Cozy Dark, is what ThemeService uses as both its default and its starting
    /// current theme.
    /// </summary>
    public static IReadOnlyList<ThemeDefinition> Items { get; } =
    [
        new ThemeDefinition("Cozy Dark", AppThemeVariants.CozyDark, true),
        new ThemeDefinition("Cozy Day",  AppThemeVariants.CozyDay,  false),
        new ThemeDefinition("Dark",          AppThemeVariants.Dark,         true),
        new ThemeDefinition("Day",           AppThemeVariants.Day,          false),
        new ThemeDefinition("Solarized Dark", AppThemeVariants.SolarizedDark, true),
        new ThemeDefinition("Solarized Light", AppThemeVariants.SolarizedLight, false),
    ];
}
