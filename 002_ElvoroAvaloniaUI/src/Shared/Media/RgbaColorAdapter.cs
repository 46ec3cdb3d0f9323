using Avalonia.Media;
using Elvoro.VisualCore.Color;

namespace Elvoro.AvaloniaUI.Shared.Media;

/// <summary>
/// Boundary conversions between Avalonia's platform <see cref="Avalonia.Media.Color"/>
/// and the shared <see cref="RgbaColor"/> (Elvoro.VisualCore). Exact inverses —
/// neither direction premultiplies alpha, so a round-trip is lossless.
/// </summary>
public static class RgbaColorAdapter
{
    /// <summary>
    /// Channels are copied in A, R, G, B order straight across. Swapping the argument order would
    /// silently permute colours.
    /// </summary>
    public static RgbaColor ToRgbaColor(this Color color) =>
        new(color.A, color.R, color.G, color.B);

    /// <summary>
    /// The nullable overloads map null to null, so "no colour" survives the conversion instead of
    /// becoming a default colour.
    /// </summary>
    public static RgbaColor? ToRgbaColor(this Color? color) =>
        color.HasValue ? ToRgbaColor(color.Value) : null;

    public static Color ToAvaloniaColor(this RgbaColor color) =>
        Color.FromArgb(color.A, color.R, color.G, color.B);

    public static Color? ToAvaloniaColor(this RgbaColor? color) =>
        color.HasValue ? ToAvaloniaColor(color.Value) : null;
}
