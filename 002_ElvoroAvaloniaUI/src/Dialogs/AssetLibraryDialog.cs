#nullable enable
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Avalonia.Controls;
using Elvoro.AppDomain.GlobalSupport.Structures;

namespace Elvoro.AvaloniaUI.Dialogs;

/// <summary>
/// Opens the in-app asset library as a real OS window.
/// </summary>
/// <remarks>
/// A regular <see cref="Window"/> shown beside its owner, not a modal dialog.
/// </remarks>
public static class AssetLibraryDialog
{
    /// <summary>
    /// Shows the library beside its host window, lets the user pick an image or
    /// import one from a file, and closes. Returns <c>null</c> when the host is not
    /// a window or the user isn't picking.
    /// </summary>
    /// <param name="topLevel">The window to open beside (MainWindow or a design canvas).</param>
    /// <param name="assets">The canvas's active asset catalog.</param>
    /// <param name="importFromFile">Runs the file picker and returns the new asset, or
    /// <c>null</c> if the user cancelled.</param>
    /// <param name="initialColorHex">The swatch the color picker opens on — the selected
    /// node's current ICON color. Falls back to the theme's primary text brush.</param>
    /// <param name="initialWeight">The built-in baseline the style picker opens on — the
    /// selected node's current ICON style weight.</param>
    public static async Task<AssetPick?> ShowAsync(
        TopLevel topLevel,
        IReadOnlyList<ImageAsset> assets,
        Func<Task<ImageAsset?>> importFromFile,
        string? initialColorHex = null,
        string? initialWeight = null)
    {
        // A non-window host such as an embedded top level cannot own a window, so nothing is
        // shown.
        if (topLevel is not Window owner)
            return null;

        var window = new AssetLibraryWindow();
        window.Initialize(
            assets,
            importFromFile,
            ResolveInitialColor(initialColorHex),
            Shared.Media.Phosphor.PhosphorGlyphs.ParseWeight(initialWeight));
        // Non-modal: the owner stays usable, and only the returned task waits for the pick.
        window.Show(owner);

        // Completes when the window produces its result, which may be null if the user closes
        // without picking.
        return await window.Result;
    }

    // A malformed or empty value falls back to the theme's primary text brush, and a
    // non-solid brush to gray.
    private static Avalonia.Media.Color ResolveInitialColor(string? hex)
    {
        // TryParse fails on null or empty text as well as malformed values, which lands in the
        // fallbacks.
        if (Avalonia.Media.Color.TryParse(hex, out var color))
            return color;

        // Gradient or other non-solid brushes carry no single color, so they fall through to gray.
        if (ResolveTextBrush() is Avalonia.Media.ISolidColorBrush solid)
            return solid.Color;

        return Avalonia.Media.Colors.Gray;
    }

    // The shared themed-brush resolution.
    private static Avalonia.Media.IBrush ResolveTextBrush()
        => Themes.ThemeResources.ResolveBrush(
            "TextFillColorPrimaryBrush",
            Themes.ThemeBrushFallbacks.Unresolved);
}
