using System;
using System.IO;
using System.Collections.Concurrent;
using SkiaSharp;
using Elvoro.AppDomain.GlobalSupport.Structures;
using Elvoro.AvaloniaUI.Library.Converters;
using Elvoro.AvaloniaUI.Shared.Caching;
using Elvoro.Persistence.Assets;

namespace Elvoro.AvaloniaUI.Shared.Media;

/// <summary>
/// Resolves a marker's authored image asset into a small in-memory bitmap for the canvas's
/// compact marker badge. A thin platform adapter at the UI boundary —
/// <see cref="Elvoro.AppDomain.MarkerChartBadge"/> stays device-independent (it carries the
/// asset, not its decode), and the renderer draws whatever bitmap arrives, platform-neutral.
/// Decodes once per <c>(asset, file write time)</c> into the bounded shared LRU (write-time-keyed,
/// so an edited asset re-decodes). Every unresolved input — no asset, missing file, undecodable image
/// — returns <c>null</c> quietly: the badge falls back to its glyph rung, so a chart full of
/// unresolved assets stays clean in the logs.
/// </summary>
public static class MarkerChartIconSource
{
    /// <summary>
    /// Longest-side decode cap for the badge bitmap — slightly larger than the device-pixel
    /// edge the renderer draws it at, so the GPU downscale stays crisp.
    /// </summary>
    private const int IconDecodePixelLongestSide = 64;

    private const int CacheCapacity = 128;

    /// <summary>
    /// Keyed by asset id and write-time ticks, so an edited file misses the cache and decodes
    /// again, while the stale entry stays until the LRU evicts it.
    /// </summary>
    private static readonly BoundedLruCache<(Guid AssetId, long Stamp), SKImage> Cache = new(CacheCapacity);

    /// <summary>Resolves the asset's badge-ready bitmap, or <c>null</c> (badge draws its glyph).</summary>
    public static SKImage? Resolve(ImageAsset? asset)
    {
        if (asset is null || !asset.IsAvailable)
        {
            return null;
        }
        string? localPath = asset.LocalPath;
        if (string.IsNullOrEmpty(localPath))
        {
            return null;
        }
        // Vector asset → its raster companion when one sits beside it, else the vector
        // rasterized at badge scale.
        return AssetImageSource.IsSvg(asset) ? ResolveSvg(localPath, asset.Id.Value) : ResolveRaster(localPath, asset.Id.Value);
    }

    private static SKImage? ResolveRaster(string path, Guid assetId)
    {
        if (!File.Exists(path)) { return null; }
        // A file deleted or locked between the Exists check and the stat yields null, so no entry
        // is cached under a bogus key.
        long? stamp = TryGetMtime(path);
        if (stamp is not { } resolved) { return null; }
        // A failed decode can still be stored as null under this key, so the same unchanged file
        // is not retried.
        return Cache.GetOrAdd((assetId, resolved), _ => Decode(path));
    }

    /// <summary>
    /// An SVG asset's badge bitmap: the <c>.icon.png</c> companion when one sits beside it,
    /// otherwise the vector rasterized at chart scale.
    /// </summary>
    private static SKImage? ResolveSvg(string svgLocalPath, Guid assetId)
    {
        // A companion that exists wins over the SVG, and its own write time keys the cache, so
        // editing only the SVG does not refresh the badge.
        string companionPath = SvgIconCompanion.CompanionPathFor(svgLocalPath);
        if (File.Exists(companionPath))
        {
            long? companionStamp = TryGetMtime(companionPath);
            // The companion and the SVG share the asset id, and only their write-time stamps keep
            // their entries apart.
            return companionStamp is { } cs
                ? Cache.GetOrAdd((assetId, cs), _ => Decode(companionPath))
                : null;
        }
        // Without a companion, the SVG file's write time keys the rasterized bitmap.
        long? svgStamp = TryGetMtime(svgLocalPath);
        return svgStamp is { } s
            ? Cache.GetOrAdd((assetId, s), _ => SvgIconCompanion.RasterizeToMemory(svgLocalPath))
            : null;
    }

    private static long? TryGetMtime(string path)
    {
        try
        {
            return File.Exists(path) ? File.GetLastWriteTimeUtc(path).Ticks : null;
        }
        catch (IOException)
        {
            return null;
        }
    }

    /// <summary>Decodes and downscales to the badge cap; returns null (not throws) on a bad file.</summary>
    private static SKImage? Decode(string path)
    {
        try
        {
            using SKCodec? codec = SKCodec.Create(path);
            if (codec?.Info is not { Width: > 0, Height: > 0 } info)
            {
                return null;
            }
            // Only downscales, to at most 64 on the longest side; for a 400×200 image the ratio is
            // 0.16, giving 64×32.
            double ratio = Math.Min(1.0, (double)IconDecodePixelLongestSide / Math.Max(info.Width, info.Height));
            // Max(1, …) keeps a very thin image from rounding to a zero-pixel dimension.
            int width = Math.Max(1, (int)Math.Round(info.Width * ratio));
            int height = Math.Max(1, (int)Math.Round(info.Height * ratio));
            using SKBitmap? decoded = SKBitmap.Decode(codec);
            if (decoded is null) { return null; }
            // Images already within the cap skip the resample.
            if (decoded.Width == width && decoded.Height == height) { return SKImage.FromBitmap(decoded); }
            using var resized = decoded.Resize(
                new SKImageInfo(width, height, decoded.ColorType, decoded.AlphaType),
                new SKSamplingOptions(SKFilterMode.Linear, SKMipmapMode.Linear));
            // When Resize yields nothing, the full-size decode is used rather than no image.
            return SKImage.FromBitmap(resized ?? decoded);
        }
        catch (Exception)
        {
            return null;
        }
    }
}
