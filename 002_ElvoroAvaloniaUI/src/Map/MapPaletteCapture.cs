/*
 * Resolves three theme colours by resource key, each with its own fallback, and converts them into
 * a map palette snapshot, deriving translucent variants that keep a colour's RGB and replace its
 * alpha.
 */
using Avalonia.Media;
using Elvoro.AvaloniaUI.Shared.Media;
using Elvoro.AvaloniaUI.Themes;
using Elvoro.Rendering.Canvas.Composition.Support;

namespace Elvoro.AvaloniaUI.Map
{
    // Snapshots the current theme colours into the palette the map renderer draws with.
    internal static class MapPaletteCapture
    {
        public static MapPaletteSnapshot Capture()
        {
            Color surface = ThemeResources.ResolveColor("SurfaceBackgroundColor", MapThemeFallbacks.SurfaceBackground);
            Color textPrimary = ThemeResources.ResolveColor("TextPrimaryColor", MapThemeFallbacks.TextPrimary);
            Color accent = ThemeResources.ResolveColor("AccentPrimaryColor", MapThemeFallbacks.AccentPrimary);

            // The third colour is the surface at alpha 200 of 255, roughly 78 percent opaque,
            // while the fourth keeps the surface's resolved alpha.
            return new MapPaletteSnapshot(
                RgbaColorAdapter.ToRgbaColor(accent),
                RgbaColorAdapter.ToRgbaColor(textPrimary),
                RgbaColorAdapter.ToRgbaColor(Color.FromArgb(200, surface.R, surface.G, surface.B)),
                RgbaColorAdapter.ToRgbaColor(surface))
            {
                // Subject colours reuse the surface at alpha 170 and the primary text at alpha 90,
                // plus a separately resolved secondary text colour.
                Subjects = new MapSubjectPaletteSnapshot(
                    RgbaColorAdapter.ToRgbaColor(Color.FromArgb(170, surface.R, surface.G, surface.B)),
                    RgbaColorAdapter.ToRgbaColor(Color.FromArgb(90, textPrimary.R, textPrimary.G, textPrimary.B)),
                    RgbaColorAdapter.ToRgbaColor(ThemeResources.ResolveColor("TextFillSecondaryColor", MapThemeFallbacks.TextSecondary)))
            };
        }
    }
}
