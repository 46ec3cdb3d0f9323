using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Avalonia.Platform;
using XamlMcp.Agent.Hosting;
using XamlMcp.Protocol;
using XamlMcp.Protocol.JsonRpc;

namespace XamlMcp.Avalonia.Assets;

/// <summary>
/// Enumerates and reads the asset set as Avalonia resolves it: every non-dynamic loaded assembly
/// contributes the assets listed under its <c>avares://&lt;Name&gt;/</c> root.
/// </summary>
public sealed class AssetService
{
    /// <summary>Absolute cap on bytes returned per asset (8 MiB).</summary>
    internal const int ServerMaxBytes = 8 * 1024 * 1024;

    /// <summary><c>avares://</c> URIs of the assets of every non-dynamic loaded assembly,
    /// deduplicated and sorted ordinally.</summary>
    public AssetsResult GetAssets()
    {
        var found = new List<string>();
        foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
        {
            // Dynamic assemblies have no embedded resources to list, so they are skipped.
            if (assembly.IsDynamic)
            {
                continue;
            }

            var assemblyName = assembly.GetName().Name;
            if (string.IsNullOrEmpty(assemblyName))
            {
                continue;
            }

            // A failing assembly is traced and skipped so that one bad assembly does not empty the
            // whole listing.
            try
            {
                foreach (var assetUri in AssetLoader.GetAssets(new Uri("avares://" + assemblyName + "/"), null))
                {
                    found.Add(assetUri.ToString());
                }
            }
            catch (Exception exception)
            {
                Trace.WriteLine("getAssets: skipping '" + assemblyName + "': " + exception.GetType().Name);
            }
        }

        // Ordinal sort keeps the order stable across cultures; Distinct drops URIs reported by
        // more than one assembly.
        var distinct = found.Distinct().Order(StringComparer.Ordinal).ToList();
        return new AssetsResult(distinct);
    }

    /// <summary>Read a known Avalonia-resolved asset: must be an absolute <c>avares://</c> URI that
    /// <see cref="AssetLoader.Exists"/> resolves. Reads at most
    /// <c>min(maxBytes, 8 MiB)</c>+1 bytes; over-cap fails as too large, a negative maxBytes
    /// is a bad request.</summary>
    public OpenAssetResult OpenAsset(OpenAssetRequest request)
    {
        // Checks run from cheapest to costliest: URI syntax, then scheme, then existence, then the
        // size argument.
        if (!Uri.TryCreate(request.Uri, UriKind.Absolute, out var just))
        {
            throw new InspectorRpcException(InspectorErrorCode.InvalidParams,
                "'" + request.Uri + "' is not a valid absolute URI.");
        }

        if (!string.Equals(just.Scheme, "avares", StringComparison.OrdinalIgnoreCase))
        {
            throw new InspectorRpcException(InspectorErrorCode.InvalidParams,
                "Only avares:// assets are served (got scheme '" + just.Scheme + "').");
        }

        if (!AssetLoader.Exists(just, null))
        {
            throw new InspectorRpcException(InspectorErrorCode.InvalidParams,
                "Asset '" + request.Uri + "' does not exist.");
        }

        // A maxBytes of zero is allowed; it succeeds only for an empty asset.
        if (request.MaxBytes < 0)
        {
            throw new InspectorRpcException(InspectorErrorCode.InvalidParams,
                $"maxBytes must be non-negative (got {request.MaxBytes}).");
        }

        var effectiveMax = Math.Min(request.MaxBytes, ServerMaxBytes);
        using var stream = AssetLoader.Open(just, null);
        // One byte past the cap is read so that oversize can be detected without reading the whole
        // stream. For example, with maxBytes 100 the buffer holds 101 bytes, and filling all 101
        // means the asset is over the cap.
        var readLimit = effectiveMax + 1;
        var buffer = new byte[readLimit];
        var filled = 0;
        int readCount;
        // Stream.Read may return fewer bytes than asked for, so reading loops until the buffer is
        // full or the stream ends.
        while (filled < buffer.Length
               && (readCount = stream.Read(buffer, filled, buffer.Length - filled)) > 0)
        {
            filled += readCount;
        }

        if (filled > effectiveMax)
        {
            throw new InspectorRpcException(InspectorErrorCode.TooLarge,
                $"Asset '{request.Uri}' exceeds the {effectiveMax}-byte cap (at least {filled} bytes).");
        }

        // Trims the buffer to the bytes actually read, so ByteSize is the real length.
        var bytes = buffer[..filled];
        return new OpenAssetResult(
            Uri: request.Uri,
            ContentType: MimeTypes.ForExtension(just.AbsolutePath),
            Length: bytes.LongLength,
            Data: bytes);
    }
}
