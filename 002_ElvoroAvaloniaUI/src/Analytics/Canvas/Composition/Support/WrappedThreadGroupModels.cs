using System;
using System.Collections.Generic;
using Elvoro.AvaloniaUI.Analytics.Canvas.Composition.Messages;
using Elvoro.VisualCore.Color;
using Elvoro.VisualCore.Geometry;

namespace Elvoro.AvaloniaUI.Analytics.Canvas.Composition.Support;

/// <summary>
/// One neutral node fact (host-neutral, no third-party types): an inline element or an offshoot
/// root, with its nested offshoot continuations.
/// </summary>
/// <param name="Id">The element the glyph animates (the element's id, or an offshoot's root id).</param>
/// <param name="Label">The selectable text-link label (the target element's title).</param>
/// <param name="Detail">The always-on breakdown body text.</param>
/// <param name="Offshoots">Nested or sibling offshoot continuation roots hanging off this node.</param>
internal readonly record struct WrappedThreadNodeFact(
    Guid Id,
    string Label,
    string Detail,
    RgbaColor Fill,
    IReadOnlyList<WrappedThreadOffshootFact> Offshoots);

/// <summary>A wrapped-thread group source: an ordered inline spine, with optional title.</summary>
internal sealed record WrappedThreadGroupFact(
    IReadOnlyList<WrappedThreadNodeFact> Nodes,
    string? Title = null);

/// <summary>Computed absolute card position plus metadata.</summary>
internal readonly record struct WrappedThreadNodePlacement(
    int Ordinal,
    Guid Id,
    bool IsOffshoot,
    string Detail,
    Rect WorldRect);

/// <summary>
/// Computed absolute position of one ordered text-link label, bound by the parent element's
/// ordinal.
/// </summary>
internal readonly record struct WrappedThreadLabelLinkPlacement(
    int NodeOrdinal,
    int LinkOrdinal,
    Guid Id,
    Rect WorldRect);

/// <summary>Host-ready output: render batch plus measured world bounds and placements.</summary>
internal sealed record WrappedThreadBatchBuild(
    TreeBatchMsg Batch,
    Rect ContentBounds,
    IReadOnlyList<WrappedThreadNodePlacement> Nodes,
    IReadOnlyList<WrappedThreadLabelLinkPlacement> LabelLinks);
