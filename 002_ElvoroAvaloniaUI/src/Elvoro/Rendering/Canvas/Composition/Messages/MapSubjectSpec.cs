using System;
using SkiaSharp;
using Elvoro.VisualCore.Color;

namespace Elvoro.Rendering.Canvas.Composition.Messages;

/// <summary>
/// Where a subject's identity <c>IdentityImage</c> came from — drives the
/// hairline a cached thumbnail wears (a full image is not chromed).
/// </summary>
public enum MapSubjectImageKind
{
    /// <summary>
    /// None pairs with a null IdentityImage, so the painter falls back to the Fill colour and the
    /// Initial letter instead of a bitmap.
    /// </summary>
    None,     // no image — the dot is the colour + initial chip
    /// <summary>
    /// A portrait is cropped to the full circle and wears no added chrome, unlike the logo-style
    /// kinds below.
    /// </summary>
    Portrait, // a square headshot — still read as a face, so a full circle
    /// <summary>
    /// A logo keeps its own silhouette, so it gets a hairline to stay readable against the map
    /// fill.
    /// </summary>
    Logo,     // a sourced logo — a mark, so its own shape, chromed so it reads
    /// <summary>
    /// Fallback stays separate from Logo so the painter can tell a generated tile from a sourced
    /// logo while still treating it as a mark.
    /// </summary>
    Fallback, // generated monogram tile (P28: source=generated) — no source logo, but a real logo-treatment mark; chromed as a borderless chip
}

/// <summary>
/// World-space projection of one paper (empathy "subject") for the paper-map
/// surface — the subject counterpart to <c>TagShapeSpec</c>. A protocol-layer
/// value type in RETAINED style: the constructor captures the subject's
/// identity, a pre-resolved fill, and a pre-resolved portrait bitmap so
/// <see cref="IMapPaintHost.PaintMapAsync"/> needs no model reference and draws
/// with the same primitives the topic map already uses (no div/effects needed).
/// </summary>
public readonly record struct MapSubjectSpec(
    Guid TagId,
    double WorldX,
    double WorldY,
    RgbaColor Fill,            // resolved from the persisted FillToken by the model
    string Name,               // feeds map_surface_describe (CanvasPublishedState)
    string Initial,            // first letter, painted when there is no portrait
    SKImage? IdentityImage,    // ContributorIdentityCache portrait, or null → monogram
    MapSubjectImageKind ImageKind, // provenance — drives the cached-image hairline
    double Opacity,            // identity opacity (encodes reference-only)
    double DiscScale,          // presentation diameter multiplier (P24 ambient size presets)
    bool Held,                 // dishonoured (strikethrough) + excluded from reads
    bool Tracked);             // in tracked mode it belongs to — drives accent ring
