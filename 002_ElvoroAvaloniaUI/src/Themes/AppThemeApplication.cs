/*
 * Sets the application's requested theme variant, then copies that variant's AccentPrimaryColor
 * resource into the first FluentAvalonia theme's custom accent.
 */
using Avalonia;
using Avalonia.Styling;
using FluentAvalonia.Styling;
using System;
using System.Linq;

namespace Elvoro.AvaloniaUI.Themes;

public static class AppThemeApplication
{
    public static void Apply(Application application, ThemeDefinition theme)
    {
        ArgumentNullException.ThrowIfNull(application);
        ArgumentNullException.ThrowIfNull(theme);
        application.RequestedThemeVariant = theme.Variant;

        var fluentTheme = application.Styles
            .OfType<FluentAvaloniaTheme>()
            .FirstOrDefault();

        // Without a FluentAvalonia theme among the styles or without that color resource, the
        // previous accent stays.
        if (fluentTheme is not null
            && ThemeResources.TryColor("AccentPrimaryColor", theme.Variant) is { } accent)
        {
            fluentTheme.CustomAccentColor = accent;
        }
    }
}
