using System;
using System.IO;

namespace Elvoro.Persistence.Assets;

/// <summary>
/// Stores derived iconography beside the immutable SVG asset. The SVG remains
/// canonical; the PNG disposable imported icon cache companion is rebuildable
/// and is deliberately outside the asset-reference inventory.
/// </summary>
public static class SvgIconCompanion
{
    public const int StoredIconPixelSize = 96;
    /// <summary>
    /// The companion is the full SVG path with this suffix appended, so it stays in the same asset
    /// folder.
    /// </summary>
    private const string CompanionSuffix = ".iconpng";

    public static string CompanionPathFor(string svgLocalPath) =>
        svgLocalPath + CompanionSuffix;

    /// <summary>
    /// Rasterizes an SVG asset and writes a transparent PNG companion beside
    /// it. Returns true when the companion already exists or was written;
    /// false when the source is missing or the vector artwork has no
    /// drawable bounds or is otherwise unusable. Out-of-memory conditions
    /// still propagate.
    /// </summary>
    public static bool EnsureCompanion(string svgLocalPath)
    {
        if (string.IsNullOrEmpty(svgLocalPath))
            return false;
        var companionPath = CompanionPathFor(svgLocalPath);
        // An existing companion is trusted as is, so a damaged one is not rebuilt here.
        if (File.Exists(companionPath))
            return true;
        if (!File.Exists(svgLocalPath))
            return false;
        try
        {
            using var image = Rasterize(svgLocalPath);
            if (image is null)
                return false;
            using var encoded = image.Encode(SkiaSharp.SKEncodedImageFormat.Png, 100);
            using var output = new FileStream(companionPath, FileMode.Create,
                FileAccess.Write, FileShare.None);
            encoded.SaveTo(output);
            return true;
        }
        catch (Exception caught) when (caught is not OutOfMemoryException)
        {
            return false;
        }
    }

    /// <summary>
    /// Rasterizes an SVG asset into a bounded transparent icon image that the
    /// caller owns. No file is written; a caller that persists the image is
    /// responsible for its atomic commit. Returns null when the artwork is
    /// unusable or the source is not an existing SVG file.
    /// </summary>
    public static SkiaSharp.SKImage? RasterizeToMemory(string svgLocalPath)
    {
        if (string.IsNullOrEmpty(svgLocalPath) || !File.Exists(svgLocalPath))
            return null;
        try
        {
            return Rasterize(svgLocalPath);
        }
        catch (Exception caught) when (caught is not OutOfMemoryException)
        {
            return null;
        }
    }

    private static SkiaSharp.SKImage? Rasterize(string svgLocalPath)
    {
        using var svg = new Svg.Skia.SKSvg();
        // Script in imported SVG files is not run during rendering.
        svg.Settings.EnableJavaScript = false;
        using (var stream = File.OpenRead(svgLocalPath))
        {
            var picture = svg.Load(stream);
            // Empty, negative or non-finite bounds would give a zero or undefined surface size, so
            // such artwork yields null.
            if (picture?.CullRect is not { Width: > 0, Height: > 0 } bounds ||
                !float.IsFinite(bounds.Width) || !float.IsFinite(bounds.Height))
            {
                return null;
            }
            const float MaximumScale = 1.0f;
            const float MaximumSide = StoredIconPixelSize;
            // Scale never enlarges: a 400 × 200 drawing gets 96/400 = 0.24 and becomes 96 × 48,
            // while a 50 × 30 drawing stays 50 × 30.
            var scale = Math.Min(MaximumScale,
                MaximumSide / Math.Max(bounds.Width, bounds.Height));
            // Rounding up and a floor of 1 keep a very thin drawing at least one pixel wide.
            var width = Math.Max(1, (int)Math.Ceiling(bounds.Width * scale));
            var height = Math.Max(1, (int)Math.Ceiling(bounds.Height * scale));
            using var surface = SkiaSharp.SKSurface.Create(new SkiaSharp.SKImageInfo(
                width, height, SkiaSharp.SKColorType.Rgba8888,
                SkiaSharp.SKAlphaType.Premul));
            if (surface is null)
                return null;
            surface.Canvas.Clear(SkiaSharp.SKColors.Transparent);
            surface.Canvas.Scale(scale);
            // Translating by the cull rect's origin moves artwork whose bounds do not start at
            // zero into the surface.
            surface.Canvas.Translate(-bounds.Left, -bounds.Top);
            surface.Canvas.DrawPicture(picture);
            return surface.Snapshot();
        }
    }
}
