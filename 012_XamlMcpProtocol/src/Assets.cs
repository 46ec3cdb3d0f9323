using System;
using System.Collections.Generic;

namespace XamlMcp.Protocol;

/// <summary>Result of <c>xaml/assets</c>: every registered asset URI.</summary>
public sealed record AssetsResult(IReadOnlyList<string> Assets);

/// <summary>
/// Parameters for <c>xaml/open-asset</c>.
/// </summary>
public sealed record OpenAssetRequest
{
    /// <summary>The asset URI to serve.</summary>
    public string Uri { init; get; } = "";

    /// <summary>
    /// Response-size cap.
    /// </summary>
    public int MaxBytes { init; get; } = 2 * 1024 * 1024;
}

/// <summary>
/// Result of <c>xaml/open-asset</c>.
/// </summary>
public sealed record OpenAssetResult(string Uri, string? ContentType, long Length, byte[] Data);

/// <summary>
/// URL-safe base64 encoding.
/// </summary>
public static class Base64Url
{
    /// <summary>
    /// Encodes the bytes as base64 with the URL-safe alphabet (<c>-</c> and <c>_</c>) and
    /// without <c>=</c> padding.
    /// </summary>
    public static string Encode(ReadOnlySpan<byte> bytes)
        => Convert.ToBase64String(bytes, Base64FormattingOptions.None).TrimEnd('=').Replace('+', '-').Replace('/', '_');
}
