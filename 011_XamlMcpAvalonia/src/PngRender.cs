using Avalonia;
using Avalonia.Media.Imaging;

namespace XamlMcp.Avalonia;

/// <summary>
/// Renders a visual into a <see cref="RenderTargetBitmap"/> and saves bitmaps as PNG.
/// </summary>
internal static class PngRender
{
    /// <summary>Largest pixel edge a screenshot target may use.</summary>
    private const int MaxSidePixels = 8192;

    /// <summary>Largest total pixel count (~64 MiB of ARGB) a single screenshot target may allocate.</summary>
    private const int MaxTotalPixels = 16_777_216;

    /// <summary>
    /// Computes a render target's pixel size for <paramref name="scaling"/> and reports whether it is safe to allocate.
    /// </summary>
    internal static bool TryGetRenderPixelSize(Size size, double scaling, out PixelSize pixelSize)
    {
        // PixelSize.FromSize multiplies each edge by the scaling. For example, a 100 × 50 size at
        // scaling 2 gives 200 × 100 pixels.
        pixelSize = PixelSize.FromSize(size, scaling);
        // A zero edge fails, and so does an edge over 8192. The area cap also binds on its own:
        // 8192 × 8192 passes the edge test but exceeds 16,777,216, while 4096 × 4096 just fits.
        // The product is widened to long so it cannot overflow int.
        return pixelSize.Width > 0
            && pixelSize.Height > 0
            && pixelSize.Width <= MaxSidePixels
            && pixelSize.Height <= MaxSidePixels
            && (long)pixelSize.Width * pixelSize.Height <= MaxTotalPixels;
    }

    /// <summary>
    /// Renders <paramref name="visual"/> at 96 × <paramref name="scaling"/> DPI per axis.
    /// </summary>
    internal static RenderTargetBitmap RenderToPngBitmap(Visual visual, double scaling)
    {
        // Size is recomputed from the current bounds and is not checked here; callers are expected
        // to have passed TryGetRenderPixelSize first.
        var pixelSize = PixelSize.FromSize(visual.Bounds.Size, scaling);
        // The DPI matches the scaling, so the rendered content fills the pixel size instead of
        // drawing at 1× in a corner.
        var dpi = new Vector(96 * scaling, 96 * scaling);
        var bitmap = new RenderTargetBitmap(pixelSize, dpi);
        bitmap.Render(visual);
        return bitmap;
    }

    internal static void SavePng(Bitmap bitmap, Stream stream) => bitmap.Save(stream);
}
