/*
 * Gives the available themes, the current theme and its workspace palette, and lets callers apply
 * a theme and hear about changes.
 */
using Elvoro.AvaloniaUI.Workspace.Themes;

namespace Elvoro.AvaloniaUI.Themes;

public interface IThemeService
{
    IReadOnlyList<ThemeDefinition> Available { get; }

    ThemeDefinition Current { get; }

    ResourceWorkspacePalette CurrentWorkspacePalette { get; }

    void Apply(ThemeDefinition theme);

    /// <summary>
    /// The event carries no arguments, so a listener reads Current and CurrentWorkspacePalette
    /// itself.
    /// </summary>
    event Action? Changed;
}
