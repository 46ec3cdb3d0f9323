using Avalonia.Media;
using Elvoro.VisualCore.Color;

namespace Elvoro.AvaloniaUI.Shared.Media;

/// <summary>
/// Avalonia marker-colour helpers. The pop-desaturation itself is shared
/// (<see cref="MarkerColorPop"/> in Elvoro.VisualCore); this just marshals the
/// Avalonia color to and from it and derives the translucent passive-marker halo.
/// </summary>
public static class MarkerVisual
{
    /// <summary>Pop-desaturate a marker color for the lighter UI band.</summary>
    public static Color Pop(Color color)
    {
        // Goes through the shared RgbaColor so every front end pops colours the same way. Alpha
        // passes through to the shared call.
        var popped = MarkerColorPop.Pop(RgbaColor.FromArgb(color.A, color.R, color.G, color.B));
        return Color.FromArgb(popped.A, popped.R, popped.G, popped.B);
    }

    /// <summary>
    /// Translucent halo fill derived from a (popped) marker color — for passive markers,
    /// where the colour is a per-entry classification rather than "this entry is marked".
    /// </summary>
    public static Color Halo(Color color, byte alpha)
    {
        // The popped colour's own alpha is discarded, and the caller's alpha alone sets the halo's
        // translucency.
        var popped = Pop(color);
        return Color.FromArgb(alpha, popped.R, popped.G, popped.B);
    }
}
