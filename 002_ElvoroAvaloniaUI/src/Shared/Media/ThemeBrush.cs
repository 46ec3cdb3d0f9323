using Avalonia.Media;
using Elvoro.AvaloniaUI.Themes;

namespace Elvoro.AvaloniaUI.Shared.Media;

/// <summary>
/// Resolves the Avalonia theme brush for a theme resource key at render time.
/// </summary>
public static class ThemeBrush
{
    /// <summary>
    /// Resolves the brush for <paramref name="resourceKey"/>, falling back to the
    /// unresolved-brush sentinel when the resource is absent from the active theme.
    /// </summary>
    public static IBrush Resolve(string resourceKey) =>
        ThemeResources.ResolveBrush(resourceKey, ThemeBrushFallbacks.Unresolved);
}
