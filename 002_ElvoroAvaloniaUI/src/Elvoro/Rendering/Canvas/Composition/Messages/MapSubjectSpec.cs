using System;
using SkiaSharp;
using Elvoro.VisualCore.Color;

namespace Elvoro.Rendering.Canvas.Composition.Messages;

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
    double DiscScale,          // presentation diameter multiplier (ambient size presets)
    bool Held,                 // dishonoured (strikethrough) + excluded from reads
    bool Tracked);             // in tracked mode it belongs to — drives accent ring
