/*
 * Commits or cancels a reorder of reason cards among a focus's outgoing connections, and supplies
 * the geometry used to pick a drop gap. Drag state lives in the `_reasonCard*` fields.
 * `CommitReasonCardReorder` checks that state, resets it through `ClearReasonCardReorder`, and
 * only then raises `ReasonCardReorderRequested`. The stack helpers collect card rects in
 * top-to-bottom order, and `NearestGapIndex` with `GapY` maps a world Y onto a gap. Insertion
 * markers reach the content visual as messages.
 */
using System;
using System.Collections.Generic;
using Avalonia.Input;
using Elvoro.AppDomain.Workspace.Items.Focuses;
using Elvoro.AppDomain.Workspace.Managers;
using Elvoro.Core.Ids;
using Elvoro.Rendering.Canvas.Composition.Messages;
using Elvoro.VisualCore.Geometry;
using Elvoro.AvaloniaUI.Shared.Media;

namespace Elvoro.AvaloniaUI.Workspace.Canvas.Layers;

public sealed partial class WorkspaceLayer
{
    /// <summary>
    /// Raises a request only when the drag state is complete, the source focus still exists and the
    /// drop index differs from the connection's current index. Every path leaves the drag state
    /// cleared.
    /// </summary>
    private void CommitReasonCardReorder()
    {
        if (_reasonCardSourceId is not { } sourceId ||
            _reasonCardConnectionId is not { } connectionId ||
            _reasonCardDropIndex < 0)
        {
            ClearReasonCardReorder();
            return;
        }

        var source = Workspace?.FindFocus(sourceId);
        if (source is null)
        {
            ClearReasonCardReorder();
            return;
        }

        // Dropping at the current position changes nothing, so no request is raised. A connection
        // that is not found yields -1, which never equals a non-negative drop index.
        if (CurrentIndex(source.Outgoing.Items, connectionId) == _reasonCardDropIndex)
        {
            ClearReasonCardReorder();
            return;
        }

        // The index is copied first because `ClearReasonCardReorder` resets the field to -1.
        var dropIndex = _reasonCardDropIndex;
        ClearReasonCardReorder();
        ReasonCardReorderRequested?.Invoke(sourceId, connectionId, dropIndex);
    }

    private void ClearReasonCardReorder()
    {
        // An empty id array withdraws the drag effect sent for the dragged items.
        SendDragEffect(Array.Empty<Guid>());
        if (_reasonCardInsertionSlot is not null)
            ClearReasonCardReorderInsertion();

        _reasonCardSourceId = null;
        _reasonCardConnectionId = null;
        _reasonCardDropIndex = -1;
        _reasonCardGapIndex = -1;
        _reasonCardInsertionSlot = null;
        Cursor = Cursor.Default;
    }

    private static double CenterY(Rect rect) => (rect.Top + rect.Bottom) / 2d;

    private void SendReasonCardReorderInsertion(FocusConnectId draggedConnectionId, Rect stackWorld, double insertionY)
    {
        if (_contentVisual is null)
            return;
        _contentVisual.Send(new ReasonCardReorderInsertionMsg(
            stackWorld,
            insertionY,
            HoverStyle.BorderColor.ToRgbaColor()));
    }

    private void ClearReasonCardReorderInsertion()
    {
        if (_contentVisual is null)
            return;
        // The message with a default rect, null Y and default colour is the cleared form that
        // `ClearReasonCardReorder` sends.
        _contentVisual.Send(new ReasonCardReorderInsertionMsg(default, null, default));
    }

    private bool TryGetReasonCardStack(
        Focus source,
        FocusConnect connection,
        out List<(int ConnectionIndex, FocusConnect Connection, Rect Rect)> stack)
    {
        stack = [];
        for (var index = 0; index < source.Outgoing.Items.Count; index++)
        {
            var domain = source.Outgoing.Items[index];
            if (!TryGetReasonCardRect(domain, out var rect))
                continue;
            stack.Add((index, domain, rect));
        }

        // Orders cards by on-screen vertical centre rather than by collection order, and breaks
        // ties by connection index. Example: centres 40, 10 and 40 at indexes 0, 1 and 2 sort to
        // 1, 0, 2.
        stack.Sort((left, right) =>
        {
            var centerOrder = CenterY(left.Rect).CompareTo(CenterY(right.Rect));
            return centerOrder != 0 ? centerOrder : left.ConnectionIndex.CompareTo(right.ConnectionIndex);
        });
        return true;
    }

    private static int CurrentIndex(IReadOnlyList<FocusConnect> connections, FocusConnectId connectionId)
    {
        for (var index = 0; index < connections.Count; index++)
        {
            if (connections[index].Id == connectionId)
                return index;
        }

        return -1;
    }

    /// <summary>
    /// A stack of n cards has n+1 gaps. Only a strictly smaller distance replaces the best, so ties
    /// keep the lower gap. The stack must be non-empty, because gap 0 reads `stack[0]`.
    /// </summary>
    private static int NearestGapIndex(
        IReadOnlyList<(int ConnectionIndex, FocusConnect Connection, Rect Rect)> stack,
        double worldY)
    {
        var bestGap = 0;
        var bestDistance = Math.Abs(worldY - GapY(stack, 0));
        for (var gapIndex = 1; gapIndex <= stack.Count; gapIndex++)
        {
            var distance = Math.Abs(worldY - GapY(stack, gapIndex));
            if (distance >= bestDistance)
                continue;
            bestGap = gapIndex;
            bestDistance = distance;
        }

        return bestGap;
    }

    /// <summary>
    /// Turns a gap counted with the dragged card still in place into its index once that card is
    /// removed. With the card at 1, gap 3 becomes 2 and gap 1 stays 1.
    /// </summary>
    private static int NormalizeGapAfterRemoval(int gapIndex, int currentIndex) =>
        gapIndex > currentIndex ? gapIndex - 1 : gapIndex;

    /// <summary>
    /// Example: for rects spanning 0–20 and 30–50, gap 0 is -7, gap 1 is 25 and gap 2 is 57.
    /// </summary>
    private static double GapY(IReadOnlyList<(int ConnectionIndex, FocusConnect Connection, Rect Rect)> stack, int gapIndex)
    {
        const double strutClearance = 7;
        if (gapIndex == 0)
            return stack[0].Rect.Top - strutClearance;
        if (gapIndex == stack.Count)
            return stack[^1].Rect.Bottom + strutClearance;
        return (stack[gapIndex - 1].Rect.Bottom + stack[gapIndex].Rect.Top) / 2d;
    }
}
