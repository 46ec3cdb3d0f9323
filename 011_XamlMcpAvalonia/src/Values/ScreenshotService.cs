/*
 * Captures a node, or the first root when no node is given, as PNG bytes. Capture resolves the
 * visual, rejects empty bounds and unparsable background colours, renders at the top level's
 * render scaling, optionally composites the render over a solid fill, then refuses output larger
 * than the smaller of the request's byte limit and the server ceiling. The result carries the
 * pixel size and scaling used.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Media.Imaging;
using XamlMcp.Avalonia.Nodes;
using XamlMcp.Protocol;
using XamlMcp.Protocol.JsonRpc;

namespace XamlMcp.Avalonia.Values;

/// <summary>
/// inspector.screenshot backend over <see cref="PngRender"/>. The output pixel size is
/// computed from the root's render scaling (1.0 when there is no root) and guarded
/// against the per-side and total pixel caps; the encoded PNG is held to the smaller of
/// the request's <c>maxBytes</c> and the 8,388,608-byte server ceiling.
/// </summary>
public sealed class ScreenshotService
{
    private readonly NodeRegistry _nodes;
    private readonly IRootsProvider _roots;

    private const int MaxSidePixels = 8192;
    /// <summary>
    /// 16,777,216 equals 4096 x 4096 pixels.
    /// </summary>
    private const int MaxTotalPixels = 16_777_216;
    /// <summary>
    /// 8 MiB, that is 8,388,608 bytes.
    /// </summary>
    private const int ServerMaxBytes = 8 * 1024 * 1024;

    public ScreenshotService(NodeRegistry nodes, IRootsProvider roots)
    {
        _nodes = nodes;
        _roots = roots;
    }

    public ScreenshotResult Capture(ScreenshotRequest request)
    {
        var visual = ResolveVisual(request);
        var bounds = visual.Bounds.Size;
        // A zero or negative width or height leaves nothing to render, so the request fails before
        // any rendering work.
        if (bounds.Width <= 0 || bounds.Height <= 0)
        {
            throw new InspectorRpcException(
                InspectorErrorCode.InvalidParams,
                "node has no rendered bounds - is it visible and laid out?");
        }

        Color? background = null;
        if (request.Background is not null)
        {
            // Background is optional, but a given string that Color.TryParse rejects is an error
            // rather than being ignored.
            if (!Color.TryParse(request.Background, out var parsed))
            {
                throw new InspectorRpcException(
                    InspectorErrorCode.InvalidParams,
                    $"background '{request.Background}' is not a valid color");
            }

            background = parsed;
        }

        // Without a TopLevel ancestor the scaling defaults to 1.0.
        var renderScaling = TopLevel.GetTopLevel(visual)?.RenderScaling ?? 1.0;
        if (!PngRender.TryGetRenderPixelSize(bounds, renderScaling, out var pixelSize))
        {
            GuardPixelSize(pixelSize);
        }

        // DPI follows the scaling, e.g. a scaling of 1.5 gives 144 x 144 DPI.
        var pixelDpi = new Vector(96 * renderScaling, 96 * renderScaling);
        // E.g. a request for 10,000,000 bytes is capped at 8,388,608, while a request for 500,000
        // stays 500,000.
        var serverMaxBytes = Math.Min(request.MaxBytes, ServerMaxBytes);

        using var rendered = PngRender.RenderToPngBitmap(visual, renderScaling);
        using var output = new System.IO.MemoryStream();

        if (background is { } fill)
        {
            // The fill is painted over the whole target first and the render drawn on top, so
            // transparent areas of the render show the background colour.
            using var composited = new RenderTargetBitmap(pixelSize, pixelDpi);
            using (var context = composited.CreateDrawingContext(true))
            {
                var destRect = new Rect(composited.Size);
                context.FillRectangle(new ImmutableSolidColorBrush(fill), destRect);
                context.DrawImage(rendered, destRect);
            }

            PngRender.SavePng(composited, output);
        }
        else
        {
            PngRender.SavePng(rendered, output);
        }

        // The whole PNG is encoded before its size is compared with the cap.
        var bytes = output.ToArray();

        // Output above the effective byte cap is rejected.
        if (bytes.Length > serverMaxBytes)
        {
            throw new InspectorRpcException(
                InspectorErrorCode.TooLarge,
                $"screenshot is {bytes.Length} bytes, exceeding maxBytes {serverMaxBytes}");
        }

        return new ScreenshotResult("png", pixelSize.Width, pixelSize.Height, renderScaling, bytes);
    }

    private static void GuardPixelSize(PixelSize pixelSize)
    {
        if (pixelSize.Width > MaxSidePixels || pixelSize.Height > MaxSidePixels)
        {
            throw new InspectorRpcException(
                InspectorErrorCode.TooLarge,
                $"screenshot dimension {pixelSize.Width}x{pixelSize.Height} exceeds the {MaxSidePixels}px per-side cap");
        }

        // Widening to long keeps the product from overflowing int; 8192 x 8192 passes the side
        // check but its 67,108,864 pixels exceed the total cap, while 4096 x 4096 sits exactly at
        // the cap and passes.
        var totalPixels = (long)pixelSize.Width * pixelSize.Height;
        if (totalPixels > MaxTotalPixels)
        {
            throw new InspectorRpcException(
                InspectorErrorCode.TooLarge,
                $"screenshot is {totalPixels} pixels ({pixelSize.Width}x{pixelSize.Height}), exceeding the {MaxTotalPixels} pixel cap");
        }
    }

    private Visual ResolveVisual(ScreenshotRequest request)
    {
        if (request.Ref is { } nodeRef)
        {
            var node = _nodes.Resolve(nodeRef);
            // With a node ref the node is resolved before maxBytes is checked; without one the
            // check comes before the roots are read.
            RequirePositiveMaxBytes(request.MaxBytes);
            if (node is not Visual visual)
            {
                throw new InspectorRpcException(
                    InspectorErrorCode.InvalidParams,
                    $"node {node.GetType().Name} is not a Visual");
            }

            return visual;
        }

        RequirePositiveMaxBytes(request.MaxBytes);
        var roots = _roots.GetRoots();
        if (roots.Count == 0)
        {
            throw new InspectorRpcException(InspectorErrorCode.InvalidParams, "no root to capture");
        }

        // When no ref is given, only the first root returned is captured.
        return roots[0];
    }

    /// <summary>
    /// Rejects a non-positive <c>maxBytes</c> before anything is rendered.
    /// </summary>
    private static void RequirePositiveMaxBytes(int maxBytes)
    {
        if (maxBytes <= 0)
        {
            throw new InspectorRpcException(
                InspectorErrorCode.InvalidParams,
                $"maxBytes must be positive; got {maxBytes}");
        }
    }
}
