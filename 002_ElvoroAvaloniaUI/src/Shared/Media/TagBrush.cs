using Avalonia.Media;
using Elvoro.AvaloniaUI.Workspace.Rendering.Core;

namespace Elvoro.AvaloniaUI.Shared.Media;

/// <summary>
/// Resolves a tag hex string (the value stored on a tag's Color property) to a cached
/// Avalonia brush, falling back to a muted sage when the value can't be parsed.
/// </summary>
public static class TagBrush
{
    /// <summary>Default fallback for a malformed hex string: a solid muted sage ("#6B8271").</summary>
    public static IBrush DefaultFallback { get; } =
        BrushCache.GetSolidBrush(Color.Parse("#6B8271"));

    /// <summary>
    /// Parses <paramref name="hex"/> ("#RRGGBB" or "#AARRGGBB") via the existing shared
    /// <see cref="BrushCache.TryParseColor"/> and returns the cached Avalonia brush. On
    /// parse failure returns <paramref name="fallback"/>, or
    /// <see cref="DefaultFallback"/> if that is null.
    /// </summary>
    public static IBrush FromHex(string hex, IBrush fallback = null) =>
        BrushCache.TryParseColor(hex, out var color)
            ? BrushCache.GetSolidBrush(color)
            : fallback ?? DefaultFallback;
}
