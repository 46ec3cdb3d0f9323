/*
 * Implements the connect-focus pointer gesture on the workspace layer. A press on an output port
 * starts a captured drag, and moving the pointer updates a target found by hit-test or by magnetic
 * snap. On release the gesture either requests a new connection, moves an existing connection's
 * endpoint, or cancels with feedback. The gesture state lives in shared fields such as the source,
 * target, retarget id and pointer flags, and CancelConnectionState resets them together. Validity
 * comes from calling CanExecute on the matching command and is memoized per source; after each
 * state change a ConnectionPreviewMsg goes to the content visual. Puck and source-handle drags
 * reuse the same flow with a remembered connection id.
 */
using System;
using System.Linq;
using Avalonia.Input;
using Elvoro.AppDomain.Workspace.Items.Focuses;
using Elvoro.AppDomain.Workspace.Managers;
using Elvoro.AvaloniaUI.Workspace.ViewModels;
using Elvoro.Commands.AppDomain.Workspace.Focuses;
using Elvoro.Rendering.Canvas.Composition.Messages;
using Elvoro.Rendering.Canvas.Composition.Support;
using Elvoro.Rendering.Workspace.Core;
using Elvoro.VisualCore.Color;
using Elvoro.VisualCore.Geometry;
using Point = Avalonia.Point;
using Rect = Elvoro.VisualCore.Geometry.Rect;

namespace Elvoro.AvaloniaUI.Workspace.Canvas.Layers;
/// <summary>
/// Overlays, draws, and hit-tests the live preview layer.
/// </summary>
public sealed partial class WorkspaceLayer
{
    /// <summary>Applies the placement tool's connection behavior on pointer-down.</summary>
    public bool HandleConnectionPress(double worldX, double worldY)
    {
        // Only the ConnectFocus tool handles presses here, and a false return reports the press as
        // not taken by the gesture.
        if (PlacementTool != WorkspacePlacementTool.ConnectFocus || Workspace is null) return false;
        // With no source yet, the press starts a drag. With a source kept from an earlier unmoved
        // click, the press picks the target instead.
        if (_connectionSource is null)
        {
            // Only output ports count as a source; a miss gives feedback and leaves all gesture
            // state untouched.
            var sourceCandidate = HitConnectionPort(worldX, worldY, outputPort: true);
            if (sourceCandidate is null)
            {
                FocusConnectionFeedbackRequested?.Invoke("Drag from a visible branch output port.");
                return false;
            }
            // True means the press began a pointer-captured drag.
            BeginConnectionPointer(sourceCandidate, worldX, worldY);
            return true;
        }
        // This second press of a click-click gesture uses the plain hit-test only, with no
        // magnetic fallback, and a miss cancels the whole pending connection.
        var candidate = HitConnectionTarget(worldX, worldY);
        if (candidate is null)
        {
            CancelConnectionState();
            FocusConnectionCanceled?.Invoke();
            return false;
        }
        // The target is stored and published even when invalid, so the preview shows the invalid
        // colour alongside the feedback message.
        var (isValid, reason) = ResolveConnectionValidity(_connectionSource, candidate.Focus, candidate.MergeIndex);
        var target = new ConnectionTarget(
            candidate.Focus, candidate.MergeIndex, isValid, reason);
        _connectionTarget = target;
        PublishConnectionPreview();
        if (!target.IsValid)
        {
            FocusConnectionFeedbackRequested?.Invoke(target.Reason);
            return false;
        }
        // A valid target commits; the method still returns false in this branch.
        RequestConnection(target.Focus, target.MergeIndex);
        return false;
    }

    /// <summary>
    /// Records the cursor and sets the sticky moved flag once the drag passes 4 screen points, then
    /// routes the move to the endpoint or target update.
    /// </summary>
    private void UpdateConnectionPointer(double worldX, double worldY)
    {
        _connectionCursorWorld = new Point(worldX, worldY);
        var camera = CanvasVm;
        if (camera is not null)
        {
            // The threshold is measured in screen points, as the world delta times the camera
            // scale. At scale 2, a world move of (1.5, 1.5) gives (3, 3); 9 + 9 = 18 ≥ 16, so it
            // counts as moved.
            var deltaX = (worldX - _connectionPressWorld.X) * camera.Scale;
            var deltaY = (worldY - _connectionPressWorld.Y) * camera.Scale;
            const double dragThresholdPoints = 4.0;
            // The |= keeps the flag set once reached, so returning near the press point does not
            // undo it. Without a camera the flag is never set here.
            _connectionPointerMoved |=
                (deltaX * deltaX) + (deltaY * deltaY) >= dragThresholdPoints * dragThresholdPoints;
        }
        // Source-endpoint drags only follow X to slide the branch end, while target drags hit-test
        // both axes.
        if (_movingConnectionSourceEndpoint)
        {
            UpdateSourceEndpointPreview(worldX);
        }
        else
        {
            UpdateConnectionTarget(worldX, worldY);
        }
        InvalidateVisual();
    }

    private void UpdateConnectionHover(double worldX, double worldY)
    {
        // Hover only applies between the presses of a click-click gesture; while the pointer is
        // captured, moves go through UpdateConnectionPointer instead.
        if (_connectionSource is null || _connectionPointerCaptured) return;
        _connectionCursorWorld = new Point(worldX, worldY);
        UpdateConnectionTarget(worldX, worldY);
        InvalidateVisual();
    }

    private void ReleaseConnectionPointer()
    {
        if (!_connectionPointerCaptured)
            return;
        _connectionPointerCaptured = false;
        // A release without movement cancels a source-endpoint drag. For a target drag it keeps
        // the source and clears only the target, so the next press in HandleConnectionPress
        // chooses the target.
        if (!_connectionPointerMoved)
        {
            if (_movingConnectionSourceEndpoint)
            {
                CancelConnectionState();
                FocusConnectionCanceled?.Invoke();
                return;
            }
            _connectionTarget = null;
            PublishConnectionPreview();
            InvalidateVisual();
            return;
        }
        if (_movingConnectionSourceEndpoint)
        {
            // A source move commits only when its preview is valid and the connection still
            // exists; otherwise it falls through to feedback and cancel.
            if (_sourceEndpointPreview is { IsValid: true } sourcePreview && _retargetConnectionId is { } sourceConnectionId)
            {
                var sourceConnection = Workspace?.FindConnect(sourceConnectionId);
                if (sourceConnection is not null)
                {
                    // Cancel runs before the event is raised, so the drag visuals and memos are
                    // already reset when the move request goes out.
                    CancelConnectionState();
                    FocusConnectionSourceMoveRequested?.Invoke(sourceConnection, sourcePreview.EndIndex);
                    return;
                }
            }
            if (_sourceEndpointPreview is not null)
            {
                FocusConnectionFeedbackRequested?.Invoke(_sourceEndpointPreview.Reason);
            }
            CancelConnectionState();
            FocusConnectionCanceled?.Invoke();
            return;
        }
        // A valid drop commits through RequestConnection, which handles both new connections and
        // retargets.
        if (_connectionTarget is { IsValid: true } target)
        {
            RequestConnection(target.Focus, target.MergeIndex);
            return;
        }
        // An invalid drop while retargeting an existing connection cancels without feedback; only
        // new connections report the rejection reason.
        if (_connectionTarget is { } rejected && _retargetConnectionId is null)
        {
            FocusConnectionFeedbackRequested?.Invoke(rejected.Reason);
        }
        CancelConnectionState();
        FocusConnectionCanceled?.Invoke();
    }

    /// <summary>
    /// Drops every in-progress connection visual (source anchor, target candidate,
    /// preview route) and cancels the pending connection.
    /// </summary>
    public void CancelConnectionState()
    {
        SendDragEffect();
        // Clears the published preview before the state it reads is reset.
        ClearConnectionPreview();
        _connectionSource = null;
        _connectionTarget = null;
        _connectionPreviewRouteUnavailable = false;
        _retargetConnectionId = null;
        _sourceEndpointPreview = null;
        _movingConnectionSourceEndpoint = false;
        _connectionPointerCaptured = false;
        _connectionPointerMoved = false;
        ResetConnectionValidationMemos();
        // The cursor returns to the default only when no placement tool is active; otherwise it
        // stays a crosshair for the next gesture.
        Cursor = PlacementTool == WorkspacePlacementTool.None
            ? Cursor.Default : new Cursor(StandardCursorType.Cross);
        InvalidateVisual();
    }

    /// <summary>
    /// The press point anchors both the drag threshold and the initial cursor. The memos are
    /// cleared because the source has just changed.
    /// </summary>
    private void BeginConnectionPointer(Focus source, double worldX, double worldY)
    {
        _connectionSource = source;
        _connectionTarget = null;
        _connectionPressWorld = new Point(worldX, worldY);
        _connectionCursorWorld = _connectionPressWorld;
        _connectionPointerCaptured = true;
        _connectionPointerMoved = false;
        ResetConnectionValidationMemos();
        Cursor = new Cursor(StandardCursorType.Cross);
        PublishConnectionPreview();
        InvalidateVisual();
    }

    private void RequestConnection(Focus target, int mergeIndex)
    {
        // Without a source this is a no-op.
        if (_connectionSource is not { } source) return;
        // The committed connection draws on its own, so the preview is cleared first.
        ClearConnectionPreview();
        _connectionPreviewRouteUnavailable = false;
        _connectionPointerCaptured = false;
        // A retarget id whose connection still exists turns the commit into a move. If that
        // connection is gone, it falls back to a new connection from the same source.
        if (_retargetConnectionId is { } connectionId
            && Workspace?.FindConnect(connectionId) is { } connection)
        {
            FocusConnectionMoveRequested?.Invoke(connection, target, mergeIndex);
            return;
        }
        FocusConnectionRequested?.Invoke(source, target, mergeIndex);
    }

    /// <summary>
    /// Sends an empty <c>ConnectionPreviewMsg</c> so the content visual drops the preview.
    /// </summary>
    private void ClearConnectionPreview()
    {
        var clearMessage = new ConnectionPreviewMsg(
            Connector: null, SourceBounds: null, PreviewColor: default);
        // The clear message is also kept in LastConnectionPreviewForTests, so the last message
        // sent stays observable.
        LastConnectionPreviewForTests = clearMessage;
        _contentVisual?.Send(clearMessage);
    }

    /// <summary>
    /// Publishes the candidate preview connector to the content visual as a
    /// <c>ConnectionPreviewMsg</c>. The connector is built by the same
    /// <see cref="BuildConnectorSpec"/> path as committed connections and routed by
    /// <see cref="ComposePreviewRoute"/>. When there is no candidate, or no route can be
    /// composed, the preview is cleared instead.
    /// </summary>
    private void PublishConnectionPreview()
    {
        // The flag is reset first, so every early return leaves it false; only a candidate whose
        // route fails can set it below.
        _connectionPreviewRouteUnavailable = false;
        // Without a content visual nothing is sent, not even a clear.
        if (_contentVisual is null)
            return;
        var source = _connectionSource;
        if (source is null || _layout is null || _snapshot is null)
        {
            ClearConnectionPreview();
            return;
        }
        var connection = _retargetConnectionId is { } connectionId ? Workspace?.FindConnect(connectionId) : null;
        var candidate = _connectionTarget;
        if (candidate is null)
        {
            ClearConnectionPreview();
            return;
        }
        // These give the preview's slot among the source's outputs. With 3 outgoing items, a new
        // connection gets index 3 of 4, and retargeting the second item gets index 1 of 3. When
        // the id is absent from Outgoing, TakeWhile counts every item.
        var outgoingBeforePreview = connection is null
            ? source.Outgoing.Items.Count
            : source.Outgoing.Items.TakeWhile(item => item.Id != connection.Id).Count();
        var previewOutputCount = connection is null
            ? source.Outgoing.Items.Count + 1
            : source.Outgoing.Items.Count;
        // Target X comes from the left pixel of the merge index. The reason-card centre comes from
        // the source's end index (Start + Length) together with the preview output count.
        var previewConnection = BuildConnectorSpec(
            source,
            candidate.Focus,
            connection,
            _layout.GapMap.LeftPx(candidate.MergeIndex),
            outgoingBeforePreview,
            previewOutputCount,
            _snapshot,
            _layout.GapMap.ReasonCardCenterPx(source.Start + source.Length, previewOutputCount),
            candidate.MergeIndex);
        ConnectorSpec? message;
        try
        {
            message = ComposePreviewRoute(previewConnection);
        }
        catch (Exception)
        {
            // A failed route composition only suppresses the preview.
            message = null;
        }
        if (message is null)
        {
            // Only a valid candidate marks the route as unavailable; an invalid one just clears
            // the preview.
            _connectionPreviewRouteUnavailable = candidate.IsValid;
            ClearConnectionPreview();
            return;
        }
        // Dirty rect: the source card's visual bounds.
        var previewMessage = new ConnectionPreviewMsg(
            Connector: message,
            SourceBounds: VisualBoundsOf(source),
            PreviewColor: PreviewColor(candidate.IsValid));
        LastConnectionPreviewForTests = previewMessage;
        _contentVisual.Send(previewMessage);
    }

    private RgbaColor PreviewColor(bool isValid)
    {
        // A valid preview takes the hover border colour. An invalid one takes the palette's
        // Invalid colour, or IndianRed when there is no palette, and is copied channel by channel
        // into RgbaColor.
        var colors = _palette;
        var color = isValid
            ? HoverStyle.BorderColor
            : colors?.Invalid ?? Avalonia.Media.Colors.IndianRed;
        return RgbaColor.FromArgb(color.A, color.R, color.G, color.B);
    }

    /// <summary>
    /// Composes the route for one preview connector and returns it, or null when no
    /// route is composed. When the connector belongs to an already rendered connection,
    /// its rendered target and route slots are reused.
    /// </summary>
    private ConnectorSpec? ComposePreviewRoute(ConnectorRouteSpec connector)
    {
        if (Workspace is null)
        {
            return null;
        }
        // Reuse the rendered connection's target index/count and route index/count.
        if (_connectorSpecsById.TryGetValue(connector.ConnectionId, out var rendered))
        {
            // Reusing the rendered slots keeps a retargeted connector in the same lanes as its
            // drawn form; connectors without a rendered spec keep the slots given by
            // BuildConnectorSpec.
            connector = connector with
            {
                TargetIndex = rendered.TargetIndex,
                TargetCount = rendered.TargetCount,
                RouteIndex = rendered.RouteIndex,
                RouteCount = rendered.RouteCount,
            };
        }
        // Routing runs on a one-element list, and an empty result becomes null.
        var message = WorkspaceVisualBuilder.ComposeRoutes([connector], _routeFocusBounds, _routeObstacles, _routeLaneRects);
        return message.Count > 0 ? message[0] : null;
    }

    /// <summary>
    /// Builds the connector spec for one connection; committed connectors and the
    /// candidate preview share this construction.
    ///
    /// The optional <paramref name="previewMergeIndex"/> decides the target entry from a
    /// hypothetical merge index instead of the connection's actual merge offset.
    /// </summary>
    internal static ConnectorRouteSpec BuildConnectorSpec(
        Focus source,
        Focus target,
        FocusConnect? connection,
        int targetWorldX,
        int index,
        int count,
        WorkspacePaletteSnapshot palette,
        double reasonCardCenterWorldX,
        int? previewMergeIndex = null) => WorkspaceVisualBuilder.Connector(
            connection?.Id.Value ?? Guid.Empty,
            source.Id.Value,
            target.Id.Value,
            targetWorldX,
            index,
            count,
            source.Color.BodyColor,
            target.Color.BodyColor,
            connection?.ConnectReason,
            palette,
            reasonCardCenterWorldX,
            previewMergeIndex is int preview
                ? (preview == target.Start ? WorkspaceConnectorTargetEntry.Left : WorkspaceConnectorTargetEntry.Top)
                : connection is not null && connection.MergeOffset != 0
                    ? WorkspaceConnectorTargetEntry.Top
                    : WorkspaceConnectorTargetEntry.Left);

    /// <summary>
    /// Begins moving the target endpoint of an existing connection from its puck handle.
    /// The connection's origin becomes the gesture source and the connection is remembered
    /// by id, so release requests a move rather than a new connection.
    /// </summary>
    public void BeginConnectionPuckDrag(FocusConnect connection, double worldX, double worldY)
    {
        // Unlike BeginConnectionPointer, this remembers the connection id and selects the Target
        // handle. It clears the source-endpoint flag so release takes the target path, and it
        // quietly does nothing when the origin focus is missing.
        if (Workspace?.FindFocus(connection.FromId) is not { } source) return;
        _retargetConnectionId = connection.Id;
        SendDragEffect(connection.Id.Value);
        _connectionSource = source;
        _connectionTarget = null;
        _connectionPressWorld = new Point(worldX, worldY);
        _connectionCursorWorld = _connectionPressWorld;
        _connectionPointerCaptured = true;
        _connectionPointerMoved = false;
        _movingConnectionSourceEndpoint = false;
        _selectedConnectionHandle = ConnectionHandleKind.Target;
        ResetConnectionValidationMemos();
        Cursor = new Cursor(StandardCursorType.Hand);
        PublishConnectionPreview();
        InvalidateVisual();
    }

    internal void BeginConnectionSourceDrag(FocusConnect connection, double worldX, double worldY)
    {
        // Same setup as the puck drag, but with the source-endpoint flag set, so moves slide the
        // branch end. The endpoint preview is computed at once from the press X.
        if (Workspace?.FindFocus(connection.FromId) is not { } source) return;
        _retargetConnectionId = connection.Id;
        SendDragEffect(connection.Id.Value);
        _connectionSource = source;
        _connectionTarget = null;
        _connectionPressWorld = new Point(worldX, worldY);
        _connectionCursorWorld = _connectionPressWorld;
        _connectionPointerCaptured = true;
        _connectionPointerMoved = false;
        _movingConnectionSourceEndpoint = true;
        _selectedConnectionHandle = ConnectionHandleKind.Source;
        ResetConnectionValidationMemos();
        Cursor = new Cursor(StandardCursorType.SizeWestEast);
        UpdateSourceEndpointPreview(worldX);
        InvalidateVisual();
    }

    private void UpdateConnectionTarget(double worldX, double worldY)
    {
        // With no source the target is cleared. Otherwise the direct hit-test wins, and the
        // magnetic snap runs only when nothing is hit.
        if (_connectionSource is null)
        {
            _connectionTarget = null;
            PublishConnectionPreview();
            return;
        }
        var candidate = HitConnectionTarget(worldX, worldY)
            ?? ResolveMagneticConnectionTarget(_connectionSource, worldX, worldY);
        if (candidate is null)
        {
            _connectionTarget = null;
            PublishConnectionPreview();
            return;
        }
        var (isValid, reason) = ResolveConnectionValidity(_connectionSource, candidate.Focus, candidate.MergeIndex);
        _connectionTarget = new ConnectionTarget(
            candidate.Focus,
            candidate.MergeIndex,
            isValid,
            reason);
        PublishConnectionPreview();
    }

    private void UpdateSourceEndpointPreview(double worldX)
    {
        // Every failed guard clears the source preview, so a later release cancels without
        // feedback.
        if (Workspace is { } workspace
            && _layout is not null
            && _connectionSource is { } source
            && _retargetConnectionId is { } connectionId
            && workspace.FindConnect(connectionId) is { } connection)
        {
            // The lane is the first one whose focus list contains the source id; with no such lane
            // there is no preview.
            var lane = workspace.Lanes.Items.FirstOrDefault(lane => lane.Focuses.Contains(source.Id.Value));
            if (lane is null)
            {
                _sourceEndpointPreview = null;
                PublishConnectionPreview();
                return;
            }
            // Pointer X is rounded to a pixel, mapped to a gap index, passed through SpaceFloor,
            // then clamped to [source.Start + 16, lane.Length]. If the floored index is 5 and
            // Start is 10, the end becomes 26.
            var endIndex = Math.Clamp(SpaceFloor(_layout.GapMap.PixelToIndex((int)Math.Round(worldX))), source.Start + 16, lane.Length);
            var footprint = VisualBoundsOf(source);
            // The candidate bounds keep the card's left, top and bottom, and take the inclusive
            // right pixel of endIndex.
            var candidateBounds = new Rect(
                footprint.Left,
                footprint.Top,
                _layout.GapMap.RightInclusivePx(endIndex),
                footprint.Bottom);
            var command = new MoveFocusConnectSourceEndpointCommand(workspace, connection, endIndex);
            // CanExecute checks the move without running it, and a generic message stands in when
            // no error is given.
            var result = command.CanExecute();
            _sourceEndpointPreview = new SourceEndpointPreview(
                endIndex,
                candidateBounds,
                result.Success,
                result.Error?.Message ?? "The source branch cannot end there.");
            PublishConnectionPreview();
            return;
        }
        _sourceEndpointPreview = null;
        PublishConnectionPreview();
    }

    private (bool IsValid, string Reason) ResolveConnectionValidity(
        Focus source,
        Focus target,
        int mergeIndex)
    {
        // The cache is keyed by target and index for one source; a new source clears it.
        if (_connectionValidityCacheSourceId != source.Id)
        {
            _connectionValidityCache.Clear();
            _connectionValidityCacheSourceId = source.Id;
        }
        // The key holds no retarget id; mixing entries is prevented because every gesture start
        // resets the memos.
        var cacheKey = (target.Id, mergeIndex);
        if (_connectionValidityCache.TryGetValue(cacheKey, out var cached))
        {
            return cached;
        }
        // A retarget is validated as an endpoint move and a new link as ConnectFocusCommand. Both
        // results, success or failure, are memoized.
        if (_retargetConnectionId is { } connectionId
            && Workspace.FindConnect(connectionId) is { } connection)
        {
            var moveResult = new MoveFocusConnectEndpointCommand(
                Workspace, connection, target, mergeIndex).CanExecute();
            var moveResolution = (
                moveResult.Success,
                moveResult.Error?.Message ?? "The connector endpoint cannot move there.");
            _connectionValidityCache[cacheKey] = moveResolution;
            return moveResolution;
        }
        var addResult = new ConnectFocusCommand(Workspace, source, target, mergeIndex).CanExecute();
        var addResolution = (addResult.Success, addResult.Error?.Message ?? "These branches cannot be connected.");
        _connectionValidityCache[cacheKey] = addResolution;
        return addResolution;
    }

    private void ResetConnectionValidationMemos()
    {
        // This runs at each gesture start and on cancel, so no verdict outlives the gesture it was
        // computed for.
        _connectionValidityCache.Clear();
        _connectionValidityCacheSourceId = null;
    }

    private ConnectionCandidate? ResolveMagneticConnectionTarget(
        Focus source,
        double worldX,
        double worldY)
    {
        // Snaps to the nearest non-source, non-background focus within 72 screen points of the
        // card's top band. Ties go to the lower Start.
        if (Workspace is null || CanvasVm is not { } camera || _layout is null)
            return null;
        // Snap distance in screen points.
        const double maximumDistancePoints = 72.0;
        const double maximumDistanceSquared = maximumDistancePoints * maximumDistancePoints;
        var nearest = Workspace.GetAllFocuses()
            .Where(target => !target.Id.Equals(source.Id))
            .Where(target => !Workspace.IsBackgroundFocus(target.Id))
            .Select(target => (Target: target, Bounds: VisualBoundsOf(target)))
            .Select(target =>
            {
                // Vertical reach is limited to the card's top row.
                var height = target.Bounds.Top + 48;
                // Each axis distance is zero inside the card's span and otherwise runs to the
                // nearest edge. At scale 1.5, a pointer 40 world units left of a card and inside
                // its band is 60 points away; 3600 ≤ 5184, so the card qualifies.
                var deltaX = worldX < target.Bounds.Left
                    ? target.Bounds.Left - worldX
                    : worldX > target.Bounds.Right ? worldX - target.Bounds.Right : 0;
                var deltaY = worldY < target.Bounds.Top
                    ? target.Bounds.Top - worldY
                    : worldY > height ? worldY - height : 0;
                var screenDeltaX = deltaX * camera.Scale;
                var screenDeltaY = deltaY * camera.Scale;
                return (target.Target, DistanceSquared: screenDeltaX * screenDeltaX + screenDeltaY * screenDeltaY);
            })
            .Where(target => target.DistanceSquared <= maximumDistanceSquared)
            .OrderBy(target => target.DistanceSquared)
            .ThenBy(target => target.Target.Start)
            .FirstOrDefault();
        // FirstOrDefault on the tuple yields a default value with a null Target when no focus
        // qualifies.
        if (nearest.Target is null) return null;
        // The merge index follows the pointer but is clamped to [Start, Start + Length - 16] of
        // the snapped focus.
        var index = Math.Clamp(
            SpaceFloor(_layout.GapMap.PixelToIndex(
                (int)Math.Round(worldX))),
            nearest.Target.Start,
            nearest.Target.Start + nearest.Target.Length - 16);
        return new ConnectionCandidate(nearest.Target, index);
    }
}
