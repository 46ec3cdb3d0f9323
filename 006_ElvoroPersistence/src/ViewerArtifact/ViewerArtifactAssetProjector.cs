/*
 * Projects the image assets that a library viewer snapshot references into an asset inventory and
 * the byte payloads written into a viewer artifact. Project gathers the distinct referenced ids,
 * sorts them, resolves each through ImageAssetHomes and hands it to CaptureAsset. CaptureAsset
 * reads the local file, rasterizes vector artwork to PNG and checks raster dimensions against
 * MediaAdmissionPolicy limits. Every referenced id gets an inventory entry, but only assets whose
 * bytes survive capture get a payload. All members are static and keep no state between calls.
 */
using SkiaSharp;
using Svg.Skia;
using Elvoro.AppDomain.GlobalSupport.Structures;
using Elvoro.AppDomain.Library;
using Elvoro.AppDomain.Project;
using Elvoro.Core.Ids;
using Elvoro.Viewer.Contracts;
using Elvoro.Viewer.Contracts.Library;
using Elvoro.Viewer.Contracts.Media;

namespace Elvoro.Persistence.ViewerArtifact;

internal sealed record ViewerArtifactAssetPayload(
    Guid AssetId,
    string EntryName,
    global::System.Collections.Immutable.ImmutableArray<byte> Bytes);

internal sealed record ViewerArtifactAssetProjection(
    ViewerAssetInventory AssetInventory,
    ViewerArtifactAssetPayload[] AssetPayloads);

internal static class ViewerArtifactAssetProjector
{
    private const string FallbackAssetExtension = "bin";
    private const string ViewerRasterExtension = "png";
    private const string ViewerRasterMimeType = "image/png";
    private const float MaximumVectorRasterDimension = 4096;

    internal static ViewerArtifactAssetProjection Project(
        ProjectManager projectManager,
        LibraryViewerSnapshot library,
        ViewerPublishScope scope)
    {
        ArgumentNullException.ThrowIfNull(projectManager);
        ArgumentNullException.ThrowIfNull(library);
        ArgumentNullException.ThrowIfNull(scope);
        if (!scope.Includes(ViewerSectionKind.Images))
        {
            return new ViewerArtifactAssetProjection(
                new ViewerAssetInventory(Array.Empty<ViewerAsset>()),
                Array.Empty<ViewerArtifactAssetPayload>());
        }

        // Sorting by Guid keeps both output arrays in the same order however the snapshot
        // enumerates its parts. Resolve may return null, and CaptureAsset still records such an
        // id.
        var capturedAssets = ReferencedAssetIds(library)
            .OrderBy(assetId => assetId)
            .Select(assetId => CaptureAsset(
                assetId,
                ImageAssetHomes.Resolve(projectManager.LibraryManager, projectManager.LibraryRecycleBin, new AssetId(assetId))))
            .ToArray();

        // OfType drops the null payloads of failed or missing assets, so the payload array can be
        // shorter than the inventory.
        return new ViewerArtifactAssetProjection(
            new ViewerAssetInventory(capturedAssets.Select(asset => asset.Facts).ToArray()),
            capturedAssets.Select(asset => asset.Payload).OfType<ViewerArtifactAssetPayload>().ToArray());
    }

    private static IEnumerable<Guid> ReferencedAssetIds(LibraryViewerSnapshot library)
    {
        // Ids come from every icon, profile, gallery and image field of the snapshot; OfType
        // strips absent optional ids, and Distinct makes an asset used in several places captured
        // once.
        return library.Nodes.Select(node => node.IconAssetId).OfType<Guid>()
            .Concat(library.TagTypes.Select(type => type.IconAssetId).OfType<Guid>())
            .Concat(library.MarkerIcons.Select(icon => icon.IconAssetId).OfType<Guid>())
            .Concat(library.TagDetails.Select(detail => detail.ProfileAssetId).OfType<Guid>())
            .Concat(library.TagDetails.Select(detail => detail.IconAssetId).OfType<Guid>())
            .Concat(library.TagDetails.SelectMany(detail => detail.GalleryAssetIds))
            .Concat(library.TagArticleBlocks.SelectMany(block => block.ImageAssetIds))
            .Concat(library.BackgroundNoteBodies.SelectMany(body => body.ImageAssetIds))
            .Distinct();
    }

    private sealed record CapturedAsset(
        ViewerAsset Facts,
        ViewerArtifactAssetPayload? Payload);

    private static CapturedAsset CaptureAsset(Guid assetId, ImageAsset? asset)
    {
        // An id that resolves to no asset is still listed, with no entry name, a generic MIME type
        // and no dimensions, and is marked as not captured.
        if (asset is null)
        {
            return new CapturedAsset(
                new ViewerAsset(assetId, null, "application/octet-stream", false, null, null, false),
                null);
        }

        byte[]? bytes = null;
        // A read failure of the listed kinds only leaves bytes null, so one unreadable file marks
        // that asset as uncaptured instead of failing the whole projection.
        if (asset.IsAvailable && !string.IsNullOrWhiteSpace(asset.LocalPath))
        {
            try
            {
                bytes = File.ReadAllBytes(asset.LocalPath);
            }
            catch (Exception error) when (
                error is IOException
                || error is UnauthorizedAccessException
                || error is ArgumentException
                || error is NotSupportedException)
            {
                bytes = null;
            }
        }

        string mimeType = string.IsNullOrWhiteSpace(asset.MimeType)
            ? "application/octet-stream"
            : asset.MimeType;

        bool isVector = asset.IsVector;
        var captured = bytes;
        // When rasterization fails, captured becomes null while isVector stays true, so the asset
        // is listed as a vector with no payload.
        if (captured is not null && asset.IsVector)
        {
            (byte[] Bytes, int Width, int Height)? rasterized = RasterizeVector(captured);
            captured = rasterized?.Bytes;
            if (rasterized is not null)
            {
                mimeType = ViewerRasterMimeType;
                isVector = false;
            }
        }

        (int? width, int? height) = isVector ? ((int?)null, (int?)null) : Dimensions(captured);

        // A raster whose size cannot be decoded or breaks the admission limits is dropped rather
        // than published with unknown dimensions.
        if (captured is not null && !isVector && width is null)
        {
            captured = null;
        }

        // The original IsVector flag is tested here, so rasterized vector artwork is named with
        // the png extension instead of its file's own extension.
        string? entryName = captured is null ? null : AssetEntryName(asset, asset.IsVector ? ViewerRasterExtension : null);
        ViewerAsset facts = new(
            asset.Id.Value,
            entryName,
            mimeType,
            isVector,
            width,
            height,
            captured is not null);

        return new CapturedAsset(
            facts,
            captured is null ? null : new ViewerArtifactAssetPayload(
                asset.Id.Value,
                entryName!,
                global::System.Collections.Immutable.ImmutableArray.CreateRange(captured)));
    }

    private static (byte[] Bytes, int Width, int Height)? RasterizeVector(byte[] bytes)
    {
        try
        {
            using var input = new MemoryStream(bytes, writable: false);
            using var svg = new SKSvg();
            svg.Settings.EnableJavaScript = false;
            // A failed load gives null bounds; empty, negative or non-finite bounds also reject
            // the artwork.
            SKRect? bounds = svg.Load(input)?.CullRect;
            if (bounds is not { Width: > 0, Height: > 0 } || !float.IsFinite(bounds.Value.Width) || !float.IsFinite(bounds.Value.Height))
            {
                return null;
            }

            // Small artwork keeps its authored size; larger artwork is scaled
            // down so its longer side fits the 4096-pixel maximum.
            float scale = Math.Min(1f, MaximumVectorRasterDimension / Math.Max(
                bounds.Value.Width,
                bounds.Value.Height));
            using var output = new MemoryStream();
            // The scale applies to both axes; for example bounds of 8192 by 2048 give a scale of
            // 4096 / 8192 = 0.5 and a 4096 by 1024 PNG, while 1000 by 500 keeps a scale of 1.
            if (!svg.Save(output, SKColors.Transparent, SKEncodedImageFormat.Png, 100, scale, scale))
            {
                return null;
            }

            // Decoding the encoded bytes confirms that the output is a readable image; a null
            // decode makes the whole result null.
            byte[] rasterBytes = output.ToArray();
            using SKBitmap? raster = SKBitmap.Decode(rasterBytes);
            return raster is null ? null : (rasterBytes, raster.Width, raster.Height);
        }
        catch (Exception error) when (error is not OutOfMemoryException)
        {
            // Any failure except running out of memory is treated as artwork that cannot be
            // rasterized.
            return null;
        }
    }

    private static (int? Width, int? Height) Dimensions(byte[]? bytes)
    {
        if (bytes is null)
        {
            return (null, null);
        }

        try
        {
            using var stream = new SKMemoryStream(bytes);
            using SKCodec? codec = SKCodec.Create(stream);
            SKImageInfo? info = codec?.Info;
            // The area is multiplied as long so that large sides such as 50000 by 50000, whose
            // product exceeds int range, are compared without overflow.
            return info is { Width: > 0, Height: > 0 }
                && info.Value.Width <= MediaAdmissionPolicy.MaxPixelWidth
                && info.Value.Height <= MediaAdmissionPolicy.MaxPixelHeight
                && (long)info.Value.Width * info.Value.Height <= MediaAdmissionPolicy.MaxPixelArea
                ? (info.Value.Width, info.Value.Height)
                : (null, null);
        }
        catch (Exception error) when (error is not OutOfMemoryException)
        {
            return (null, null);
        }
    }

    private static string AssetEntryName(ImageAsset asset, string? extensionOverride = null)
    {
        string extension = extensionOverride
            ?? Path.GetExtension(asset.LocalPath).TrimStart('.').ToLowerInvariant();
        // The extension must be 1 to MaximumAssetExtensionLength ASCII letters or digits; for
        // example "Photo.JPG" gives "jpg", while a path with no extension gives "" and falls back
        // to "bin".
        if (extension.Length is < 1 or > ViewerArtifactContract.MaximumAssetExtensionLength || !extension.All(char.IsAsciiLetterOrDigit))
        {
            extension = FallbackAssetExtension;
        }

        // The D format writes the Guid as 32 hex digits with hyphens, so every entry sits under
        // assets/ and is named by its asset id.
        return $"assets/{asset.Id.Value:D}.{extension}";
    }
}
