using System;
using System.Linq;
using Elvoro.AppDomain.Workspace.Managers;
using Elvoro.AppDomain.Workspace.Rendering;
using Elvoro.AvaloniaUI.Canvas;
using Elvoro.Core.Geometry;
using Elvoro.Core.Ids;
using Rect = Elvoro.VisualCore.Geometry.Rect;

namespace Elvoro.AvaloniaUI.Workspace.Canvas.Layers;

/// <summary>
/// Hover, resize-affordance and focus-drop helpers the other pieces of
/// <see cref="WorkspaceLayer"/> share.
/// </summary>
public sealed partial class WorkspaceLayer : CanvasLayer
{
    /// <summary>
    /// Drops the lit hover (item and connection) and tells the listeners and the compositor.
    /// Returns true when there was a hover to clear, in which case the layer has already been
    /// invalidated; false when nothing was lit.
    /// </summary>
    private bool ClearTransientHover()
    {
        if (_hoveredItem == null && _hoveredConnectionId == null)
            return false;

        bool hadItem = _hoveredItem != null;
        bool hadConnection = _hoveredConnectionId != null;
        _hoveredItem = null;
        _hoveredConnectionId = null;
        _hoveredHitKind = null;

        if (hadItem)
            HoveredItemChanged?.Invoke(null);
        if (hadConnection)
            HoveredConnectionChanged?.Invoke(null);

        SendCompositorHover();
        SendTraceEffects();
        InvalidateVisual();
        return true;
    }

    /// <summary>
    /// The resize grips an idle hover offers (scene, timestamp and background focus edges) are
    /// withheld while hover itself is: when a menu or editor holds it, or a gesture (placement
    /// tool, connection, drag, resize, shift, region selection) owns the pointer.
    /// </summary>
    private bool IdleResizeAffordancesSuppressed() => HoverSuppressed || GestureScopedHoverSuppressed;

    /// <summary>
    /// True when a resize grip under the point would take the press, so a lit connection there
    /// gives its hover up to the grip.
    /// </summary>
    private bool ClaimedByHigherPriorityResizeHandleNow(double worldX, double worldY)
    {
        // The same 3-pixel grab slop the lit-item check uses, in world units.
        double slop = 3.0 / (CanvasVm?.Scale ?? 1.0);
        return HitTestSceneResizeHandle(worldX, worldY, slop) != null
            || HitTestTimestampResizeHandle(worldX, worldY, slop) != null
            || HitTestBackgroundFocusResizeHandle(worldX, worldY, slop) != null;
    }

    /// <summary>
    /// Vertical distance from <paramref name="worldY"/> to <paramref name="bounds"/>: zero inside
    /// its rows, else the gap to the nearer edge.
    /// </summary>
    private static double Distance(Rect bounds, double worldY)
    {
        if (worldY < bounds.Top)
            return bounds.Top - worldY;
        if (worldY > bounds.Bottom)
            return worldY - bounds.Bottom;
        return 0d;
    }

    /// <summary>
    /// The drop of the dragged focus into an existing <paramref name="lane"/> at
    /// <paramref name="rawIndex"/>: clamped into the lane, refused on top of another focus, and
    /// sized like a move commits it (up to the next focus unless it has outgoing connectors).
    /// Null when no focus of at least <paramref name="minimumFocusLength"/> fits there.
    /// </summary>
    private FocusDropTarget? ResolveFocusDropInLane(Lane lane, int rawIndex, bool hasOutgoingConnectors,
        int minimumFocusLength)
    {
        if (_layout == null || _dragFocusItem == null)
            return null;

        var draggedIds = _dragFocusItems.Select(item => item.Id).ToHashSet();
        var others = lane.Focuses.Items.Where(focus => !draggedIds.Contains(focus.Id)).ToList();
        int start = WorkspaceDragGeometry.ClampStartIndex(lane.Length, rawIndex, minimumFocusLength);
        if (others.Any(focus => start >= focus.Start && start < focus.Start + focus.Length))
            return null;

        int length = WorkspaceDragGeometry.ResolveMoveCommittedLength(
            start,
            _dragFocusItem.Length,
            hasOutgoingConnectors,
            lane.Length,
            others.Select(focus => focus.Start).ToList());
        if (length < minimumFocusLength)
            return null;

        var laneBounds = VisualBoundsOf(lane);
        var anchor = new Rect(
            _layout.GapMap.LeftPx(start),
            laneBounds.Top,
            _layout.GapMap.RightInclusivePx(start + length),
            laneBounds.Bottom);
        return new FocusDropTarget(lane, start, anchor, null, laneBounds.Top, length);
    }

    /// <summary>
    /// The drop of <paramref name="totalLength"/> scene units at the keyboard cursor: the focus on
    /// lane <paramref name="laneId"/> that holds <paramref name="position"/>, entered at the
    /// matching local index. Null when the lane is gone or no focus holds the position.
    /// </summary>
    internal SceneDropTarget? ResolveKeyboardSceneDropTarget(LaneId laneId, int position, int totalLength)
    {
        if (_layout == null || Workspace == null)
            return null;

        var lane = Workspace.AllLanes.FirstOrDefault(candidate => candidate.Id == laneId);
        var focus = lane?.Focuses.Items.FirstOrDefault(candidate =>
            position >= candidate.Start && position < candidate.Start + candidate.Length);
        if (focus == null)
            return null;

        int localIndex = position - focus.Start;
        var focusBounds = VisualBoundsOf(focus);
        var anchor = new Rect(
            _layout.GapMap.LeftPx(position),
            focusBounds.Top,
            _layout.GapMap.RightInclusivePx(position + Math.Max(1, totalLength)),
            focusBounds.Bottom);
        return new SceneDropTarget(focus, position, localIndex, localIndex, anchor);
    }
}

/// <summary>Focus geometry read off a computed workspace layout.</summary>
internal static class LayoutResultFocusGeometry
{
    /// <summary>
    /// The world rect of a focus spanning <paramref name="length"/> indices from
    /// <paramref name="startIndex"/>, with its top at <paramref name="top"/> and
    /// <paramref name="height"/> tall, never shorter than <paramref name="minimumHeight"/>. Used for
    /// the ghost of a focus dropped into a lane that does not exist yet.
    /// </summary>
    public static Rect GetFocusRect(this LayoutResult layout, int startIndex, int length, int top, int height,
        int minimumHeight)
    {
        var rows = Math.Max(height, minimumHeight);
        return new Rect(
            layout.GapMap.LeftPx(startIndex),
            top,
            layout.GapMap.RightInclusivePx(startIndex + Math.Max(1, length)),
            top + rows - 1);
    }
}
