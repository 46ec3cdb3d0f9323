using System;
using Avalonia.Controls.Primitives;

namespace Elvoro.AvaloniaUI.Themes;

/// <summary>
/// Cross-cutting theme events. <see cref="AppThemeChanged"/> fires after the active
/// theme is applied so subscribers (notably the workspace canvas) can recompute any
/// cached palettes they hold.
/// </summary>
public static class ThemeEvents
{
    /// <summary>
    /// Static event: subscribers stay referenced until they unsubscribe.
    /// </summary>
    public static event Action? AppThemeChanged;
    internal static void RaiseAppThemeChanged() => AppThemeChanged?.Invoke();
}
