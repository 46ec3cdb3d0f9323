/*
 * Immutable records carrying canvas updates: snippet and connection batches, group drag start,
 * delta and end, background bounds, rendered snippet pictures and exclusion flags.
 */
using System.Collections.Generic;
using SkiaSharp;
using Elvoro.Core.Ids;
using Elvoro.VisualCore.Geometry;

namespace Elvoro.AvaloniaUI.Corkboard.Canvas.Composition;

/// <summary>
/// BackgroundElements defaults to null, so callers may leave it out.
/// </summary>
public sealed record SnippetBatchMsg(
    IReadOnlyList<SnippetPlacement> Snippets,
    IReadOnlyList<ConnectionLink> Connections,
    long Stamp,
    IReadOnlyList<BackgroundElementPlacement>? BackgroundElements = null);
public sealed record SnippetGroupDragStartMsg(IReadOnlyList<SnippetId> Ids, IReadOnlyList<System.Guid>? BackgroundIds = null);
/// <summary>
/// The offsets are whole ints, so fractional movement cannot be expressed.
/// </summary>
public sealed record SnippetGroupDragDeltaMsg(int DeltaX, int DeltaY);
public sealed record SnippetGroupDragEndMsg();
public sealed record BackgroundPositionMsg(System.Guid Id, Rect Bounds);

public sealed record SnippetContentMsg(
    SnippetId Id,
    SKPicture Picture,
    int Version,
    Rect NativeBounds);

public sealed record SnippetExcludeMsg(SnippetId Id, bool Excluded);
