/*
 * Declares the private records the snippet layer uses to hold copied board content, and to
 * describe the alignment and size snaps found while items are moved or resized.
 */
using System;
using Elvoro.AppDomain.Corkboard;
using Elvoro.AppDomain.GlobalSupport.Structures;
using Elvoro.AppDomain.Workspace.Support.Properties;
using Elvoro.AvaloniaUI.Canvas;
using Elvoro.VisualCore.Geometry;
namespace Elvoro.AvaloniaUI.Corkboard.Canvas.Layers;

internal sealed partial class SnippetLayer : CanvasLayer
{
    private sealed partial record ClipboardSnippet;
    private sealed record ClipboardBackground(
        CorkboardBackgroundElementKind Kind,
        string Text,
        Rect Bounds,
        ItemColor Color,
        CorkboardBackgroundTextStyle TextStyle);
    /// <summary>
    /// A link between two copied items, identified by their source Guids.
    /// </summary>
    private sealed record ClipboardConnection(Guid FromSourceId, Guid ToSourceId);

    private record struct MoveSnapAxis(Rect ActiveBounds, Rect NeighborGuidanceBounds, MoveSnapKind Kind, bool IsFrameContentCenter = false);
    /// <summary>
    /// Either axis may be null, since each direction holds its own optional snap.
    /// </summary>
    private readonly record struct MoveAlignmentSnap(MoveSnapAxis? Horizontal, MoveSnapAxis? Vertical);
    private readonly record struct ResizeSnapAxis(Rect ActiveBounds, Rect NeighborBounds, MoveSnapKind NeighborKind);
    private readonly record struct ResizeAlignmentSnap(ResizeSnapAxis? Horizontal, ResizeSnapAxis? Vertical);
    /// <summary>
    /// Names the neighbor to match; the two flags pick width, height or both.
    /// </summary>
    private readonly record struct ResizeSizeSnap(CorkboardItem Neighbor, bool MatchWidth, bool MatchHeight);
}
