/*
 * Declares immutable value shapes for tree nodes, plus a record that pairs a node ordinal with a
 * link ordinal.
 */
using System;
using System.Collections.Generic;
using Elvoro.VisualCore.Color;
using Elvoro.VisualCore.Geometry;

namespace Elvoro.AvaloniaUI.Analytics.Canvas.Composition.Messages;

/// <summary>
/// Only the first six fields are required and the rest have defaults, so callers name just what
/// they set; generated equality compares LabelLinkRects by the list's own Equals, not element by
/// element.
/// </summary>
public readonly record struct TreeNodeSpec(
    Guid Id,
    string Label,
    double Width,
    double Height,
    RgbaColor Fill,
    RgbaColor TextColor,
    double? LabelPaddingOverridePx = null,
    int? MaxLabelLines = null,
    TreeNodeMarker Marker = TreeNodeMarker.None,
    RgbaColor MarkerColor = default,
    RgbaColor BorderColor = default,
    RgbaColor? RelationshipAccentColor = null,
    string? ValenceGlyph = null,
    TreeOutcomeBadgeSpec? OutcomeBadge = null,
    string? SemanticGlyph = null,
    string? TerminalGlyph = null,
    IReadOnlyList<Rect>? LabelLinkRects = null,
    TreeNodePresentation Presentation = TreeNodePresentation.FocusCard);

/// <summary>
/// Neither ordinal is range-checked here; being a sealed record class, it compares by value but
/// travels by reference.
/// </summary>
public sealed record TreeNodeLabelLinkHoverMsg(
    int NodeOrdinal,
    int LinkOrdinal);
