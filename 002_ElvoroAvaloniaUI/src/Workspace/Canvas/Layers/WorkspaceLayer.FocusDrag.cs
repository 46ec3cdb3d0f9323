/*
 * Drives dragging of focus cards on the workspace canvas and reordering of the reason cards under
 * a focus's outgoing connections. A focus drag runs BeginFocusDrag, then UpdateFocusDragGhost on
 * each pointer move, then CommitFocusDrag. Begin fills the shared _dragFocus* fields. Each update
 * resolves a drop target through ResolveFocusDropTarget and checks it with whichever injected
 * validator fits the drop kind. Commit raises a completion event from the last target, after
 * ClearFocusDrag has reset all state. Reason-card reordering is armed by TryHandleReasonCardPress,
 * which hands begin, update and commit callbacks to _drag; the debug text and the insertion bar
 * read the same validity fields.
 */
using System;
using System.Linq;
using Avalonia;
using Avalonia.Input;
using Avalonia.Media;
using System.Collections.Generic;
using Elvoro.AppDomain.Workspace.Items;
using Elvoro.AppDomain.Workspace.Items.Focuses;
using Elvoro.AppDomain.Workspace.Items.Scenes;
using Elvoro.AppDomain.Workspace.Managers;
using Elvoro.AvaloniaUI.Canvas;
using Elvoro.AvaloniaUI.Workspace.Themes;
using Elvoro.Core.Geometry;
using Elvoro.Core.Ids;
using Elvoro.Core.Support.BaseClasses;
using Elvoro.Core.Structures.Tracks;
using Elvoro.Rendering.Workspace;
using Elvoro.VisualCore.Geometry;
using SkiaSharp;
using Rect = Elvoro.VisualCore.Geometry.Rect;

namespace Elvoro.AvaloniaUI.Workspace.Canvas.Layers;

public sealed partial class WorkspaceLayer : CanvasLayer
{
    /// <summary>
    /// BeginFocusDrag consults this only for a background focus, and only when the selection
    /// doesn't already give several background focuses including the grabbed one. Its group is used
    /// only if it has more than one member, contains the grabbed focus and holds only background
    /// focuses.
    /// </summary>
    internal Func<Focus, IReadOnlyList<Focus>>? FocusDragGroupResolver { get; set; }
    /// <summary>
    /// The validators are optional. When the one that matches the drop kind is unset,
    /// UpdateFocusDragGhost treats the drop as valid with the reason "not checked".
    /// </summary>
    internal Func<Focus, Lane, int, SceneDropValidation>? FocusDropValidator { get; set; }
    internal Func<IReadOnlyList<Focus>, Lane, int, SceneDropValidation>? BackgroundFocusGroupDropValidator { get; set; }
    internal Func<IReadOnlyList<Focus>, Lane, int, int, SceneDropValidation>? BackgroundFocusGroupDropToNewLaneValidator { get; set; }
    public event Action<Focus, Lane, int, int, Rect>? FocusDragCompletedToNewLane;
    internal Func<Focus, int, int, SceneDropValidation>? FocusDropToNewLaneValidator { get; set; }

    /// <summary>
    /// The grabbed focus is always part of the dragged set. A multi-item set is only built for
    /// background focuses, and it is sorted by Start so that group operations see the items in
    /// timeline order.
    /// </summary>
    internal void BeginFocusDrag(Focus focus, Lane lane, int worldX, int worldY)
    {
        _dragFocusItem = focus;
        _dragFocusItems = [focus];
        _dragFocusOriginLane = lane;
        _dragFocusIsBackground = Workspace?.IsBackgroundFocus(focus.Id) ?? false;
        if (_dragFocusIsBackground)
        {
            var selected = _selectedFocusIds.Select(id => _focusesById.GetValueOrDefault(id.Value)).OfType<Focus>()
                .Where(candidate => Workspace!.IsBackgroundFocus(candidate.Id)).ToList();
            // A selection of background focuses wins over the resolver group, but only when it
            // holds more than one focus and includes the one being grabbed.
            if (selected.Count > 1 && selected.Any(candidate => candidate.Id.Equals(focus.Id)))
                _dragFocusItems = selected.OrderBy(candidate => candidate.Start).ToList();
            else
            {
                var group = FocusDragGroupResolver?.Invoke(focus);
                if (group != null && group.Count > 1 && group.Any(candidate => candidate.Id.Equals(focus.Id)) &&
                    group.All(candidate => Workspace!.IsBackgroundFocus(candidate.Id)))
                    _dragFocusItems = group.OrderBy(candidate => candidate.Start).ToList();
            }
        }
        SendDragEffect(_dragFocusItems.Select(item => item.Id.Value).ToArray());
        _focusDragOriginRect = VisualBoundsOf(focus);
        // The grab offset keeps the card's left edge at the same distance from the pointer. For
        // example, a press at X 530 on a card whose left edge is at 500 gives an offset of 30, so
        // a pointer at 730 anchors the drop at 700.
        _focusDragGrabOffsetWorldX = _drag.PressPoint.X - _focusDragOriginRect.Left;
        // The filter rejects every item, which suppresses hover highlighting while the drag runs.
        // ClearFocusDrag restores it to null.
        HoverFilter = _ => false;
        // The memo is reset so that cached results from an earlier drag, made with different
        // items, are never reused.
        _focusDropValidationMemo.Reset();
        PublishFocusDragDebug("begin", target: null);
        UpdateFocusDragGhost(worldX, worldY);
    }

    internal void UpdateFocusDragGhost(int worldX, int worldY)
    {
        if (_dragFocusItem == null || _dragFocusOriginLane == null || _layout == null) return;
        var resolved = ResolveFocusDropTarget(worldX, worldY, _dragFocusItem.Length,
            worldX - _focusDragGrabOffsetWorldX);
        // The flag records whether a target was resolved. When none is found, the previous
        // _lastFocusDropTarget and its validity are kept, so a commit still uses the last good
        // target.
        LastFocusDragUpdateResolvedForTests = resolved != null;
        if (resolved == null)
        {
            PublishFocusDragDebug("target: none");
            return;
        }
        _lastFocusDropTarget = resolved;
        // A multi-item background drag may only move within its origin lane or into a new lane.
        // Any other existing lane is rejected here, before any validator runs or the memo is
        // touched.
        if (_dragFocusItems.Count > 1 && !resolved.IsNewLane &&
            !resolved.ExistingLane!.Id.Equals(_dragFocusOriginLane.Id))
        {
            _focusDropIsValid = false;
            _focusDropValidationReason = "selected background focuses must stay in their lane";
            PublishFocusDragDebug("move", resolved);
            _focusDragGhostRect = resolved.AnchorRect;
            InvalidateVisual();
            return;
        }
        // The memo key identifies a drop spot: new lane or not, the target lane id (null for a new
        // lane), the insert index (0 for an existing lane) and the start index. Pointer moves that
        // land on the same spot skip the validators.
        var key = resolved.IsNewLane
            ? (true, null as LaneId?, resolved.NewLaneInsertIndex!.Value, resolved.StartIndex)
            : (false, resolved.ExistingLane!.Id, 0, resolved.StartIndex);
        if (!_focusDropValidationMemo.TryGet(key, out _focusDropIsValid, out _focusDropValidationReason))
        {
            // Group validators are chosen only for multi-item background drags. Single drags pass
            // just the grabbed focus. The new-lane group validator also gets the origin lane, but
            // the single new-lane validator does not.
            var result = resolved.IsNewLane
                ? _dragFocusItems.Count > 1 && _dragFocusIsBackground
                    ? BackgroundFocusGroupDropToNewLaneValidator?.Invoke(_dragFocusItems, _dragFocusOriginLane,
                        resolved.NewLaneInsertIndex!.Value, resolved.StartIndex)
                    : FocusDropToNewLaneValidator?.Invoke(_dragFocusItem, resolved.NewLaneInsertIndex!.Value,
                        resolved.StartIndex)
                : _dragFocusItems.Count > 1 && _dragFocusIsBackground
                    ? BackgroundFocusGroupDropValidator?.Invoke(_dragFocusItems, resolved.ExistingLane!,
                        resolved.StartIndex)
                    : FocusDropValidator?.Invoke(_dragFocusItem, resolved.ExistingLane!, resolved.StartIndex);
            _focusDropIsValid = result?.IsValid ?? true;
            _focusDropValidationReason = result?.Reason ?? "not checked";
            _focusDropValidationMemo.Store(key, _focusDropIsValid, _focusDropValidationReason);
        }
        PublishFocusDragDebug("move", resolved);
        _focusDragGhostRect = resolved.AnchorRect;
        InvalidateVisual();
    }

    internal void CommitFocusDrag()
    {
        if (_dragFocusItem == null || _dragFocusOriginLane == null ||
            _lastFocusDropTarget == null || !_focusDropIsValid)
        {
            ClearFocusDrag();
            return;
        }

        // The state is copied into locals first, because ClearFocusDrag nulls these fields before
        // the completion events run.
        var focus = _dragFocusItem;
        var originLane = _dragFocusOriginLane;
        var target = _lastFocusDropTarget;
        var originRect = _focusDragOriginRect;
        var dragItems = _dragFocusItems;
        PublishFocusDragDebug("commit", target);
        ClearFocusDrag();

        // Four outcomes are possible: a group or a single focus, each going either to a new lane
        // or to an existing lane. Only the group events receive the full item list.
        if (dragItems.Count > 1)
        {
            if (target.IsNewLane)
            {
                BackgroundFocusGroupDragCompletedToNewLane?.Invoke(dragItems, focus, originLane,
                    target.NewLaneInsertIndex!.Value, target.StartIndex, originRect);
                return;
            }
            BackgroundFocusGroupDragCompleted?.Invoke(dragItems, focus, originLane, target.ExistingLane!,
                target.StartIndex, originRect);
            return;
        }

        if (target.IsNewLane)
        {
            FocusDragCompletedToNewLane?.Invoke(focus, originLane, target.NewLaneInsertIndex!.Value,
                target.StartIndex, originRect);
            return;
        }

        FocusDragCompleted?.Invoke(focus, originLane, target.ExistingLane!, target.StartIndex, originRect);
    }

    private FocusDropTarget? ResolveFocusDropTarget(double pointerWorldX, double worldY,
        int focusLength, double anchorWorldX)
    {
        if (_layout == null || Workspace == null || _dragFocusItem == null) return null;

        // The start index comes from the anchored left edge, not from the pointer. It is rounded
        // to a whole pixel before GapMap turns it into an index.
        var rawIndex = _layout.GapMap.PixelToIndex((int)Math.Round(anchorWorldX));
        // A background focus needs only its own length. Any other focus needs at least 16, or the
        // end of its scenes' segment span if that is larger. A span ending at 10 gives 16; one
        // ending at 40 gives 40.
        var minimumFocusLength = _dragFocusIsBackground
            ? focusLength
            : Math.Max(16, _dragFocusItem.Scenes.GetSegmentsSpan().End);
        var hasOutgoingConnectors = _dragFocusItem.Outgoing.Count > 0;
        var (reasonStartLane, reasonCardLaneIndex) = ResolveReasonCardDropLane(pointerWorldX, worldY);

        // Hitting the target lane yields null when ResolveFocusDropInLane rejects the drop. The
        // new-lane case always yields a target, with its ghost built at rawIndex using the dragged
        // length.
        FocusDropTarget? DropInLane(Lane lane) =>
            ResolveFocusDropInLane(lane, rawIndex, hasOutgoingConnectors, minimumFocusLength);

        FocusDropTarget DropToNewLane(int insertIndex, int boundaryY) => new FocusDropTarget
        {
            NewLaneInsertIndex = insertIndex,
            InsertionBarY = boundaryY,
            StartIndex = rawIndex,
            AnchorRect = _layout.GetFocusRect(rawIndex, focusLength, 0, 160, 28)
        };

        // When the pointer is over a reason card, the lane that holds the card's source focus is
        // tried first. If that lane rejects the drop, a new lane is inserted directly below it.
        // Its bar is placed at the next lane's top, or at this lane's bottom when it is the last
        // lane.
        if (reasonStartLane != null)
        {
            var inReasonLane = DropInLane(reasonStartLane);
            if (inReasonLane != null) return inReasonLane;
            var sectionLanes = _dragFocusIsBackground ? Workspace.BackgroundLanes.Items : Workspace.Lanes.Items;
            var boundaryY = reasonCardLaneIndex + 1 < sectionLanes.Count
                ? VisualBoundsOf(sectionLanes[reasonCardLaneIndex + 1]).Top
                : VisualBoundsOf(reasonStartLane).Bottom;
            return DropToNewLane(reasonCardLaneIndex + 1, boundaryY);
        }

        // Without a reason card, the target is chosen by vertical position alone. This yields
        // either a new-lane slot or an existing lane; the result is null only when that lane
        // rejects the drop.
        var verticalTarget = ResolveFocusVerticalDropTarget((int)Math.Round(worldY),
            _dragFocusIsBackground);
        if (verticalTarget.newLaneInsertIndex.HasValue)
            return DropToNewLane(verticalTarget.newLaneInsertIndex.Value, verticalTarget.boundaryY);
        return verticalTarget.existingLane != null
            ? DropInLane(verticalTarget.existingLane)
            : null;
    }

    /// <summary>
    /// Returns the lane containing the source focus of the reason card under the point, together
    /// with its index in the section being dragged (background or main). It returns (null, -1) when
    /// there is no card, no source, or the source isn't in that section.
    /// </summary>
    private (Lane? lane, int index) ResolveReasonCardDropLane(double worldX, double worldY)
    {
        if (!TryGetReasonCardAt(worldX, worldY, out var connection, out _))
            return (null, -1);
        var source = Workspace!.FindFocus(connection.FromId);
        if (source == null) return (null, -1);
        var lanes = _dragFocusIsBackground ? Workspace.BackgroundLanes.Items : Workspace.Lanes.Items;
        for (int i = 0; i < lanes.Count; i++)
            if (lanes[i].Focuses.Contains(source.Id.Value))
                return (lanes[i], i);
        return (null, -1);
    }

    private (Lane? existingLane, int? newLaneInsertIndex, int boundaryY) ResolveFocusVerticalDropTarget(
        int worldY, bool backgroundSection)
    {
        var lanes = backgroundSection ? Workspace!.BackgroundLanes.Items : Workspace!.Lanes.Items;
        // With no lanes, the only possible target is a new lane at index 0.
        if (lanes.Count == 0) return (null, 0, 72);

        // All lane bounds are gathered first and converted from edges to a position and size. They
        // are only used for the insertion fallback below.
        var laneBounds = new RectD[lanes.Count];
        for (int i = 0; i < lanes.Count; i++)
        {
            var b = VisualBoundsOf(lanes[i]);
            laneBounds[i] = new RectD(b.Left, b.Top, b.Right - b.Left, b.Bottom - b.Top);
        }

        for (int i = 0; i < lanes.Count; i++)
        {
            // The hit test uses the vertical extent of the lane's first focus, or of the lane
            // itself when it is empty. A Y that falls inside the lane but outside that focus's
            // extent drops through to the new-lane insertion. Both edges count as a hit, and the
            // first matching lane wins.
            var bounds = lanes[i].Focuses.Items.Count > 0 ? VisualBoundsOf(lanes[i].Focuses.Items[0]) : VisualBoundsOf(lanes[i]);
            if (worldY >= bounds.Top && worldY <= bounds.Bottom)
                return (lanes[i], null, 0);
        }

        var insertion = WorkspaceDragGeometry.ResolveEmptyFocusLaneInsertion(laneBounds, worldY);
        return (null, insertion.NewLaneInsertIndex, (int)insertion.BoundaryY);
    }

    internal bool FocusDropCreatesNewLaneForTests =>
        _lastFocusDropTarget?.IsNewLane == true;

    internal int? FocusDropLaneInsertIndexForTests =>
        _lastFocusDropTarget?.NewLaneInsertIndex;

    internal Lane? FocusDropExistingLaneForTests =>
        _lastFocusDropTarget?.ExistingLane;

    internal int? FocusDropStartIndexForTests =>
        _lastFocusDropTarget?.StartIndex;

    internal bool FocusDropIsValidForTests => _focusDropIsValid;

    internal bool LastFocusDragUpdateResolvedForTests { get; private set; }

    /// <summary>
    /// The message is only built and published while the debug chrome is visible. It has four lines
    /// (phase, payload, source lane and target) followed by the current validation reason.
    /// </summary>
    private void PublishFocusDragDebug(string phase, FocusDropTarget? target = null)
    {
        if (!DebugChromeVisible) return;
        var payload = _dragFocusItem == null
            ? "payload: none"
            : $"payload: focus {_dragFocusItem.Concept} start={_dragFocusItem.Start}";
        var source = _dragFocusOriginLane == null
            ? "source: none"
            : $"source: lane {_dragFocusOriginLane.Id}";
        var outcome = target switch
        {
            null => "target: none",
            { IsNewLane: true } =>
                $"target: NEW LANE insert={target.NewLaneInsertIndex}, start={target.StartIndex}, valid={_focusDropIsValid}",
            _ =>
                $"target: lane {target.ExistingLane!.Id}, start={target.StartIndex}, valid={_focusDropIsValid}"
        };
        SceneDragDebugChanged?.Invoke($"focus drag {phase}\n{payload}\n{source}\n{outcome}\nreason: {_focusDropValidationReason}");
    }

    /// <summary>
    /// This restores every drag field to its idle default, including validity true with the reason
    /// "not checked". It also clears hover and alt-hover state and re-sends hover to the
    /// compositor, so nothing highlighted before the drag stays highlighted.
    /// </summary>
    private void ClearFocusDrag()
    {
        SendDragEffect();
        _dragFocusItem = null;
        _dragFocusItems = [];
        _dragFocusOriginLane = null;
        _dragFocusIsBackground = false;
        _lastFocusDropTarget = null;
        _focusDragGhostRect = default;
        _focusDragOriginRect = default;
        _focusDragGrabOffsetWorldX = 0;
        _focusDropIsValid = true;
        _focusDropValidationReason = "not checked";
        _focusDropValidationMemo.Reset();
        HoverFilter = null;
        _hoveredItem = null;
        _altHoveredIds.Clear();
        SendCompositorHover();
        InvalidateVisual();
    }

    private void DrawFocusInsertionBar(DrawingContext ctx, FocusDropTarget target,
        double offsetX, double offsetY, double scale)
    {
        // Only the Y coordinate is converted to screen space. The bar always spans the full layer
        // width, whatever the scroll position.
        var (_, sy) = WorldViewport.WorldToScreen(0, target.InsertionBarY, offsetX, offsetY, scale);
        // Valid drops use the hover border color. Invalid drops use the palette's invalid color,
        // or IndianRed when there is no palette.
        var color = _focusDropIsValid ? HoverStyle.BorderColor : _palette?.Invalid ?? Colors.IndianRed;
        var pen = new Pen(new SolidColorBrush(color, 1), 3);
        const double x1 = 0;
        double x2 = Bounds.Width;
        ctx.DrawLine(pen, new(x1, sy), new(x2, sy));
        const double w = 6;
        // These end ticks extend 6 pixels above and below the bar at both edges.
        ctx.DrawLine(pen, new(x1, sy - w), new(x1, sy + w));
        ctx.DrawLine(pen, new(x2, sy - w), new(x2, sy + w));
    }

    internal Rect? ReasonCardInsertionSlot => _reasonCardInsertionSlot;

    public event Action<FocusId, FocusConnectId, int>? ReasonCardReorderRequested;

    /// <summary>
    /// The press is consumed only when it lands on a reason card whose source focus has a stack of
    /// at least two cards. Otherwise it returns false and leaves the press to other handlers. The
    /// armed callbacks ignore X, because reordering is purely vertical.
    /// </summary>
    internal bool TryHandleReasonCardPress(double worldX, double worldY, KeyModifiers keyModifiers)
    {
        if (!TryGetReasonCardAt(worldX, worldY, out var connection, out _))
            return false;
        var source = Workspace?.FindFocus(connection.FromId);
        if (source == null || !TryGetReasonCardStack(source, connection, out var stack) || stack.Count < 2)
            return false;
        _drag.Arm(worldX, worldY, (_, y) => BeginReasonCardReorder(source, connection, y),
            (_, y) => UpdateReasonCardReorder(y), (_, _) => CommitReasonCardReorder());
        return true;
    }

    private void BeginReasonCardReorder(Focus source, FocusConnect connection, double worldY)
    {
        _reasonCardSourceId = source.Id;
        _reasonCardConnectionId = connection.Id;
        SendDragEffect(connection.Id.Value);
        // If the card's rectangle can't be found, the reorder is abandoned right away instead of
        // running without geometry.
        if (!TryGetReasonCardRect(connection, out _))
        {
            ClearReasonCardReorder();
            return;
        }
        Cursor = new Cursor(StandardCursorType.SizeNorthSouth);
        // The first update runs immediately, so the insertion slot appears at the press position
        // before any pointer move.
        UpdateReasonCardReorder(worldY);
    }

    private void UpdateReasonCardReorder(double worldY)
    {
        // The source focus and the connection are looked up again by id on every move. If either
        // has disappeared during the drag, or the stack can't be built, the reorder is cleared
        // instead of working on stale objects.
        if (_reasonCardSourceId == null || _reasonCardConnectionId == null ||
            Workspace?.FindFocus(_reasonCardSourceId.Value) is not { } source)
        {
            ClearReasonCardReorder();
            return;
        }
        var connectionId = _reasonCardConnectionId.Value;
        var connection = source.Outgoing.Items.FirstOrDefault(item => item.Id == connectionId);
        if (connection == null || !TryGetReasonCardStack(source, connection, out var ordered))
        {
            ClearReasonCardReorder();
            return;
        }
        // The drop index comes from the nearest gap and the dragged card's current position in the
        // stack. The drawn slot still uses the raw gap position.
        _reasonCardGapIndex = NearestGapIndex(ordered, worldY);
        var sourceIndex = ordered.FindIndex(item => item.Item2.Id == connectionId);
        _reasonCardDropIndex = NormalizeGapAfterRemoval(_reasonCardGapIndex, sourceIndex);
        var gapY = GapY(ordered, _reasonCardGapIndex);
        // The rectangles of all cards are unioned. The insertion slot is then recorded at the
        // gap's rounded Y, using the stack's left and right edges.
        var stack = ordered.Select(item => item.Item3).Aggregate((left, right) => left.Union(right));
        var y = (int)Math.Round(gapY);
        _reasonCardInsertionSlot = new Rect(stack.Left, y, stack.Right, y);
        SendReasonCardReorderInsertion(connectionId, stack, gapY);
    }
}
