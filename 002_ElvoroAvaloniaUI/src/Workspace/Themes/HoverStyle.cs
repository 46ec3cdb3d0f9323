using Avalonia;
using Avalonia.Media;
using SkiaSharp;
using Elvoro.AvaloniaUI.Shared.Media;

namespace Elvoro.AvaloniaUI.Workspace.Themes;

/// <summary>
/// Visual styling for hover presentation. Defines how a hovered item should be visually represented
/// across different views - border outline, fill color, animation timing, and effects.
/// </summary>
public sealed record HoverStyle
{
    /// <summary>
    /// Fallback default hover style used when no palette is available.
    /// A palette provides its preferred default through ResourceWorkspacePalette.DefaultHoverStyle.
    /// </summary>
    public static HoverStyle Default(ResourceWorkspacePalette? palette)
    {
        // A null palette, or one whose DefaultHoverStyle is null, yields a fresh style whose
        // colours are all default(Color) while ShowBorder and ShowShadow stay true.
        return palette?.DefaultHoverStyle ?? new HoverStyle();
    }

    /// <summary>
    /// Color overlay over the workspace item when hovered.
    /// </summary>
    public Color? ColorOverlay { get; init; }

    /// <summary>
    /// Whether to show a border/outline around the hovered item.
    /// </summary>
    public bool ShowBorder { get; init; } = true;

    /// <summary>
    /// Border outline color.
    /// </summary>
    public Color BorderColor { get; init; }

    /// <summary>
    /// Fill color inside the border (subtle background highlight).
    /// </summary>
    public Color BorderFill { get; init; }

    /// <summary>
    /// Border thickness in pixels.
    /// </summary>
    public double BorderWidth { get; init; } = 2.0;

    /// <summary>
    /// Corner radius for rounded border corners.
    /// </summary>
    public int CornerRadius { get; init; } = 4;

    /// <summary>
    /// Whether to add a subtle shadow beneath the hovered item.
    /// </summary>
    public bool ShowShadow { get; init; } = true;

    /// <summary>
    /// Shadow color (typically semi-transparent gray/black).
    /// </summary>
    public Color ShadowColor { get; init; }

    /// <summary>
    /// Shadow blur radius in pixels.
    /// </summary>
    public int ShadowBlur { get; init; } = 7;

    /// <summary>
    /// Shadow spread in pixels (how far shadow extends beyond the item).
    /// </summary>
    public int ShadowSpread { get; init; } = 1;

    /// <summary>
    /// Fade in/out animation duration in milliseconds.
    /// </summary>
    public int FadeDurationMs { get; init; } = 80;

}
