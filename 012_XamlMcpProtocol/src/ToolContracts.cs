/*
 * Immutable request and result records for the resources, screenshot and styles tools: requests
 * use init-only properties with defaults, and results are positional records that carry read-only
 * lists or raw bytes.
 */
using System.Collections.Generic;

namespace XamlMcp.Protocol;

// ---------------------------------------------------------------------------
// resources
// ---------------------------------------------------------------------------

public sealed record ResourcesRequest
{
    public NodeRef? Ref { get; init; }
    /// <summary>
    /// Defaults to 500 when a caller's object initializer leaves it unset.
    /// </summary>
    public int MaxResources { get; init; } = 500;
}

public sealed record ResourceInfoDto(string Key, string DefinedIn, ValueDto Value);

public sealed record ResourcesResult(IReadOnlyList<ResourceInfoDto> Resources, bool Truncated);

// ---------------------------------------------------------------------------
// screenshot
// ---------------------------------------------------------------------------

public sealed record ScreenshotRequest
{
    public NodeRef? Ref { get; init; }
    public string? Background { get; init; }
    /// <summary>
    /// 2097152 is 2 × 1024 × 1024, so the default cap is 2 MiB.
    /// </summary>
    public int MaxBytes { get; init; } = 2097152;
}

/// <summary>
/// Record equality compares Data by array reference, not by content, so two results with identical
/// bytes in separate arrays are unequal.
/// </summary>
public sealed record ScreenshotResult(
    string Format,
    int PixelWidth,
    int PixelHeight,
    double Scaling,
    byte[] Data);

// ---------------------------------------------------------------------------
// styles
// ---------------------------------------------------------------------------

public sealed record StyleSetterDto(string Property, string ValueText);

public sealed record StyleFrameDto(
    string FrameType,
    string Selector,
    bool IsActive,
    string Priority,
    IReadOnlyList<StyleSetterDto> Setters);

/// <summary>
/// DegradationReason is nullable, so a result that is not degraded can carry no reason.
/// </summary>
public sealed record StylesResult(
    IReadOnlyList<StyleFrameDto> Frames,
    bool Degraded,
    string? DegradationReason);
