/*
 * Turns image assets into renderable Avalonia images, memoizing results in two process-wide
 * caches. For, ForDisplay and ForThumbnail differ only in the pixel limit they compute before
 * calling Resolve. Resolve returns null for a missing or unavailable asset, and otherwise picks
 * SVG or raster loading. SVGs are cached once per path and ignore the limit. Raster files are
 * decoded down to the limit and cached per path-and-limit pair, so one file shown at two sizes
 * occupies two entries.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Elvoro.AvaloniaUI.Diagnostics;
using Elvoro.AvaloniaUI.Shared.Caching;
using Avalonia;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Svg.Skia;
using Microsoft.Extensions.Logging;
using Elvoro.AppDomain.GlobalSupport.Structures;

namespace Elvoro.AvaloniaUI.Library.Converters
{
    public static class AssetImageSource
    {
        private const int RasterBitmapCacheCapacity = 256;
        /// <summary>
        /// 256 MiB. With the per-bitmap estimate of width × height × 4, one 4096 × 4096 decode
        /// counts as 64 MiB, so four such decodes reach this budget.
        /// </summary>
        private const long RasterBitmapCacheByteBudget = 256L * 1024 * 1024;
        private const int SvgCacheCapacity = 64;

        /// <summary>
        /// Multiplier from layout points to the bitmap decoded for a widget's
        /// real bounds — a 2x editor panel otherwise gets a 1x bitmap upscaled.
        /// </summary>
        private const double DefaultDecodeScaleFactor = 2.0;

        /// <summary>Decode ceiling for full-size editor images; raster RAM is width × height × 4.</summary>
        private const int MaxDisplayDecodePixelLongestSide = 4096;

        /// <summary>List thumbnails need far less than editor decodes; caps peak cache footprint.</summary>
        private const int MaxThumbnailDecodePixelLongestSide = 512;

        private static readonly ILogger Log = AppLogging.CreateLoggerSafe(nameof(AssetImageSource));
        private static readonly BoundedLruCache<string, SvgImage> SvgCache = new(
            SvgCacheCapacity,
            StringComparer.Ordinal);
        /// <summary>
        /// Keyed by path plus decode limit. The size function gives the byte estimate charged
        /// against the budget, and it multiplies in long so large dimensions cannot overflow int.
        /// </summary>
        private static readonly BoundedLruCache<(string Path, int PixelLongestSide), Bitmap> RasterBitmapCache = new(
            RasterBitmapCacheCapacity,
            RasterBitmapCacheByteBudget,
            bitmap => (long)bitmap.PixelSize.Width * bitmap.PixelSize.Height * 4L);

        // ================================== Methods ==================================
        public static bool IsSvg(ImageAsset asset) =>
            asset.IsVector || asset.LocalPath.EndsWith(".svg", StringComparison.OrdinalIgnoreCase);

        public static void ClearCaches()
        {
            RasterBitmapCache.Clear();
            SvgCache.Clear();
        }

        /// <summary>
        /// Resolves an owned local-cache asset for rendering. Returns null when
        /// the asset is unavailable (no cached file) or fails to decode.
        /// </summary>
        public static IImage? For(ImageAsset asset) =>
            Resolve(asset, MaxDisplayDecodePixelLongestSide);

        /// <summary>
        /// Decodes raster art no larger than the display surface needs. Reuses
        /// cached decodes — decode caps editor image RAM to widget bounds.
        /// </summary>
        public static IImage? ForDisplay(ImageAsset asset, double displayLongestSide, double renderScale)
        {
            if (displayLongestSide <= 0)
                throw new ArgumentOutOfRangeException(nameof(displayLongestSide));
            if (renderScale <= 0)
                throw new ArgumentOutOfRangeException(nameof(renderScale));

            // Example: a 300-point side at render scale 1.5 gives ceil(450) = 450 pixels, while a
            // 4000-point side at scale 2 gives 8000 and is capped to 4096.
            var limit = Math.Min(
                MaxDisplayDecodePixelLongestSide,
                Math.Max(1, (int)Math.Ceiling(displayLongestSide * renderScale)));

            return Resolve(asset, limit);
        }

        /// <summary>Small list strip thumbnails; decode width capped independent of editor limits.</summary>
        public static IImage? ForThumbnail(ImageAsset asset, double displaySize)
        {
            if (displaySize <= 0)
                throw new ArgumentOutOfRangeException(nameof(displaySize));

            // Thumbnails always use the 2x factor: a 64-point thumbnail decodes at 128 pixels,
            // while a 300-point one would need 600 and is capped at 512.
            var limit = Math.Min(
                MaxThumbnailDecodePixelLongestSide,
                Math.Max(1, (int)Math.Ceiling(displaySize * DefaultDecodeScaleFactor)));

            return Resolve(asset, limit);
        }

        private static IImage? Resolve(ImageAsset asset, int pixelLongestSide)
        {
            if (asset is null || !asset.IsAvailable)
                return null;

            return IsSvg(asset)
                ? LoadSvg(asset.LocalPath)
                : DecodeRaster(asset.LocalPath, pixelLongestSide);
        }

        private static IImage? LoadSvg(string path)
        {
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
                return null;

            // The file-existence check runs before the cache lookup. The third argument receives a
            // value to release, and for SVG it does nothing.
            return SvgCache.GetOrAdd(
                path,
                BuildSvg,
                _ => { }); // SvgImage has no IDisposable/Dispose
        }

        private static SvgImage? BuildSvg(string path)
        {
            try
            {
                return SvgSource.Load(path) is { } source ? new SvgImage { Source = source } : null;
            }
            catch (Exception e)
            {
                // Only a hash of the path and the exception type name are logged, and the failure
                // becomes null like any unavailable asset.
                Log.LogDebug(
                    "Asset image SVG load failed (path={PathHash}, exception={ExceptionType})",
                    AppLogging.HashPath(path), e.GetType().Name);
                return null;
            }
        }

        private static IImage? DecodeRaster(string path, int pixelLongestSide)
        {
            if (string.IsNullOrEmpty(path))
                return null;

            // An empty path is rejected before the cache is touched; the file-existence check
            // happens later, inside the decode factory.
            return RasterBitmapCache.GetOrAdd(
                (path, pixelLongestSide),
                key => DecodeToLongestSide(key.Path, key.PixelLongestSide),
                bitmap => bitmap.Dispose());
        }

        private static Bitmap? DecodeToLongestSide(string path, int pixelLongestSide)
        {
            if (!File.Exists(path))
                return null;

            try
            {
                // The codec is used only to read the source dimensions; the file is opened again
                // below as a separate stream for the actual decode.
                using var codec = SkiaSharp.SKCodec.Create(path);
                if (codec?.Info is not { Width: > 0, Height: > 0 } info)
                    return null;

                using var stream = File.OpenRead(path);
                // The longer side is scaled to the limit and the shorter side follows. Example: a
                // 3000 × 2000 image with a 450 limit decodes to width 450, and a 1000 × 2000
                // portrait decodes to height 450. A 300 × 200 image stays at width 300 because Min
                // never upscales, and a square goes through DecodeToWidth.
                return info.Width >= info.Height
                    ? Bitmap.DecodeToWidth(stream, Math.Min(info.Width, pixelLongestSide), BitmapInterpolationMode.MediumQuality)
                    : Bitmap.DecodeToHeight(stream, Math.Min(info.Height, pixelLongestSide), BitmapInterpolationMode.MediumQuality);
            }
            catch (Exception e)
            {
                Log.LogDebug(
                    "Asset image raster decode failed (path={PathHash}, exception={ExceptionType})",
                    AppLogging.HashPath(path), e.GetType().Name);
                return null;
            }
        }
    }
}
