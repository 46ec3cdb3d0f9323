/*
 * Tracks the current theme from the catalog and applies themes on request, starting at the
 * catalog's first entry without applying it. Apply pushes the variant and accent into the
 * application, records the theme, rebuilds the cached workspace palette and then raises the shared
 * theme-changed event that Changed forwards to.
 */
using System;
using System.Collections.Generic;
using Avalonia;

namespace Elvoro.AvaloniaUI.Themes;

public sealed class ThemeService : IThemeService
{
    public IReadOnlyList<ThemeDefinition> Available { get; } = AppThemeCatalog.Items;

    public ThemeService()
    {
        Current = Available[0];
    }

    public ThemeDefinition Default => Available[0];

    public ThemeDefinition Current { get; private set; }

    private Elvoro.AvaloniaUI.Workspace.Themes.ResourceWorkspacePalette? _workspacePalette;

    /// <summary>
    /// Built from the shown theme's resources on first read when no Apply has built it yet.
    /// </summary>
    public Elvoro.AvaloniaUI.Workspace.Themes.ResourceWorkspacePalette CurrentWorkspacePalette =>
        _workspacePalette ??= Elvoro.AvaloniaUI.Workspace.Themes.ResourceWorkspacePalette.FromResources();

    public void Apply(ThemeDefinition theme)
    {
        var app = Application.Current
            ?? throw new InvalidOperationException("Cannot apply a theme before the Application is created.");

        // Already applied — skip rather than refire the event.
        if (ReferenceEquals(Current, theme)
            && Equals(app.RequestedThemeVariant, theme.Variant))
        {
            return;
        }

        AppThemeApplication.Apply(app, theme);
        Current = theme;
        // Rebuilt before the event fires, so subscribers reading CurrentWorkspacePalette get the
        // new theme's colors.
        _workspacePalette = Elvoro.AvaloniaUI.Workspace.Themes.ResourceWorkspacePalette.FromResources();
        ThemeEvents.RaiseAppThemeChanged();
    }

    /// <summary>
    /// Handlers are stored on the static ThemeEvents event, not on this instance.
    /// </summary>
    public event Action? Changed
    {
        add => ThemeEvents.AppThemeChanged += value;
        remove => ThemeEvents.AppThemeChanged -= value;
    }

    /// <summary>
    /// Names match case-sensitively, and an unknown name does nothing.
    /// </summary>
    public void ApplyByName(string name)
    {
        foreach (var theme in Available)
        {
            if (string.Equals(theme.Name, name, StringComparison.Ordinal))
            {
                Apply(theme);
                return;
            }
        }
    }
}
