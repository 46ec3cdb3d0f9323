using Avalonia.Input;
using Elvoro.AppDomain.Workspace;
using Elvoro.AppDomain.Workspace.Items.Focuses;
using Elvoro.AppDomain.Workspace.Managers;
using Elvoro.AppDomain.Workspace.Items.Scenes.Presentation;
using Elvoro.AppDomain.Workspace.Support.Enums;
using Elvoro.AvaloniaUI.Canvas;
using Elvoro.AvaloniaUI.Workspace.ViewModels;
using Elvoro.Core.Ids;
using Elvoro.Core.Support.BaseClasses;
using Elvoro.Rendering.Canvas.Composition.Messages;
using Elvoro.Rendering.Canvas.Composition.Support;
using Elvoro.Rendering.Workspace.Components;
using Elvoro.VisualCore.Geometry;

namespace Elvoro.AvaloniaUI.Workspace.Canvas.Layers;

/// <summary>
/// Paints the workspace data over the surface and is the workspace layer's hit-testing authority:
/// it answers what is under the pointer from the composed, screen-space regions, and translates
/// left-presses and hover into clicks, drags, resizes and hover highlighting.
/// </summary>
public sealed partial class WorkspaceLayer : CanvasLayer
{
    /// <summary>Resolves the smallest accepted item under the pointer into a hit; hover uses the hover filter as well.</summary>
    private WorkspaceHit? ResolveItemHit(double worldX, double worldY, bool forHover)
    {
        int pixelX = (int)Math.Round(worldX);
        int pixelY = (int)Math.Round(worldY);
        if (pixelX < 0 || pixelY < 0) return null;
        (GridIdentity? item, bool isExact) = SmallestAt(
            pixelX,
            pixelY,
            forHover ? new Predicate<GridIdentity>(Accept) : DefaultAccept,
            Hitboxes);
        if (item == null) return null;
        return BuildItemHit(item, isExact);
    }

    private bool DefaultAccept(GridIdentity item) => IsActiveAreaContent(item);

    /// <summary>The selected focus whose visual rect contains the pointer, if any.</summary>
    private Focus? ResolveSelectedFocusInteriorHit(double worldX, double worldY)
    {
        if (Workspace == null || _selectedFocusIds.Count == 0) return null;
        foreach (FocusId focusId in _selectedFocusIds)
        {
            Focus? focus = Workspace.FindFocus(focusId);
            if (focus == null || !IsActiveAreaContent(focus)) continue;
            Rect bounds = VisualBoundsOf(focus);
            if (worldX >= bounds.Left && worldX <= bounds.Right && worldY >= bounds.Top && worldY <= bounds.Bottom)
                return focus;
        }
        return null;
    }

    private WorkspaceHit BuildItemHit(GridIdentity item, bool isExact) => item switch
    {
        WorkspaceScene scene => WorkspaceHit.ForScene(scene, isExact),
        Focus focus => WorkspaceHit.ForFocus(focus, isExact),
        Timestamp timestamp => WorkspaceHit.ForTimestamp(timestamp, TimestampAreaOf(timestamp), isExact),
        _ => WorkspaceHit.Empty,
    };

    /// <summary>Extra predicate applied to hover candidates; null accepts every item.</summary>
    public Predicate<GridIdentity>? HoverFilter { get; set; }

    /// <summary>Returns the nearest item of type TItem from the spatial index.</summary>
    public TItem? FindNearest<TItem>(double worldX, double worldY) where TItem : GridIdentity
        => _quadTree.FindNearestItem<TItem>(worldX, worldY);

    /// <summary>
    /// Returns the smallest item of type TItem in an active area whose hitbox contains the pointer,
    /// else the smallest one whose hitbox is within the touching tolerance; null when none is.
    /// </summary>
    public TItem? ItemAt<TItem>(double worldX, double worldY) where TItem : GridIdentity
        => ItemAt<TItem>(worldX, worldY, Hitboxes);

    /// <summary>Profile-parameterized ItemAt surface for callers that carry a specific hit-test geometry.</summary>
    public TItem? ItemAt<TItem>(double worldX, double worldY, HitTestProfile profile) where TItem : GridIdentity
    {
        int pixelX = (int)Math.Round(worldX);
        int pixelY = (int)Math.Round(worldY);
        if (pixelX < 0 || pixelY < 0) return null;
        (GridIdentity? item, _) = SmallestAt(
            pixelX,
            pixelY,
            item => item is TItem && IsActiveAreaContent(item),
            profile);
        return item as TItem;
    }

    /// <summary>Returns the drop target of type TItem under the pointer, hit-tested with the drop hitboxes.</summary>
    public TItem? DropTargetAt<TItem>(double worldX, double worldY) where TItem : GridIdentity
        => ItemAt<TItem>(worldX, worldY, DropHitboxes);

    /// <summary>Whether an item may be hovered: it lies in an active area and passes the hover filter.</summary>
    private bool Accept(GridIdentity item)
    {
        if (!IsActiveAreaContent(item)) return false;
        return HoverFilter?.Invoke(item) ?? true;
    }

    /// <summary>
    /// Sticky-hover predicate: whether the pointer is still within the currently hovered item's
    /// hitbox, widened by a small screen-space margin.
    /// </summary>
    private bool TryStickToHovered(int pixelX, int pixelY)
    {
        if (_hoveredItem == null || !Accept(_hoveredItem))
            return false;
        if (Hitboxes.HitboxOf(_hoveredItem, VisualBoundsOf(_hoveredItem)) is not { } hitbox)
            return false;
        int stickyMargin = (int)Math.Ceiling(3d / (CanvasVm?.Scale ?? 1));
        Rect sticky = new(hitbox.Left - stickyMargin, hitbox.Top - stickyMargin,
                          hitbox.Right + stickyMargin, hitbox.Bottom + stickyMargin);
        return sticky.Contains(pixelX, pixelY);
    }

    /// <summary>
    /// Shared core: the smallest item passing <paramref name="accept"/> whose hitbox under
    /// <paramref name="profile"/> contains the pixel (borders included), returned with isExact=true.
    /// When no hitbox contains the pixel, falls back to the smallest item whose hitbox lies within the
    /// query radius of the pixel, returned with isExact=false.
    /// </summary>
    private (GridIdentity? Item, bool IsExact) SmallestAt(
        int pixelX,
        int pixelY,
        Predicate<GridIdentity> accept,
        HitTestProfile profile)
    {
        int queryRadius = (int)Math.Max(1, Math.Ceiling(3d / (CanvasVm?.Scale ?? 1)));
        Rect queryArea = new(
            Math.Max(0, pixelX - queryRadius), Math.Max(0, pixelY - queryRadius),
            pixelX + queryRadius, pixelY + queryRadius);
        GridIdentity? exactItem = null;
        long exactArea = long.MaxValue;
        GridIdentity? fallbackItem = null;
        long fallbackArea = long.MaxValue;
        _quadTree.Query(queryArea, _hitTestBuffer);
        foreach (GridIdentity item in _hitTestBuffer)
        {
            if (!accept(item)) continue;
            if (profile.HitboxOf(item, VisualBoundsOf(item)) is not { } bounds)
                continue; // no hit region this frame
            bool strictlyInside = pixelX >= bounds.Left && pixelX <= bounds.Right && pixelY >= bounds.Top && pixelY <= bounds.Bottom;
            // An exact hit always beats any fallback; within each group the smallest area wins.
            if (strictlyInside)
            {
                long area = (long)bounds.Width * bounds.Height;
                if (area < exactArea) { exactArea = area; exactItem = item; }
                continue;
            }
            if (pixelX >= bounds.Left - queryRadius && pixelX <= bounds.Right + queryRadius
                                                   && pixelY >= bounds.Top - queryRadius && pixelY <= bounds.Bottom + queryRadius)
            {
                long area = (long)bounds.Width * bounds.Height;
                if (area < fallbackArea) { fallbackArea = area; fallbackItem = item; }
            }
        }

        return exactItem == null
            ? (fallbackItem, false)
            : (exactItem, true);
    }

    /// <summary>Composed visual rect of one item, for hover consumers.</summary>
    internal Rect VisualBoundsOfForHover(GridIdentity item) => VisualBoundsOf(item);

    private Rect VisualBoundsOf(GridIdentity item)
        => _recipeMirror.Resolve(item.Id, item.Bounds, RenderClock.NowTicks);

    /// <summary>The composed visual rect of a timestamp.</summary>
    internal Rect VisualTimestampBounds(Timestamp timestamp) => VisualBoundsOf(timestamp);

    /// <summary>The FocusConnect hit at a position, or null when the position hits no connection. Hit-test only.</summary>
    internal FocusConnect? ConnectAt(double worldX, double worldY)
    {
        if (ResolveHit(worldX, worldY, false, false) is { Kind: WorkspaceHitKind.Connection, ConnectionId: { } connectionId })
            return Workspace?.FindConnect(connectionId);
        return null;
    }

    /// <summary>
    /// The connection whose reasoning card is under the pointer: the hit must resolve to a
    /// connection and the pointer must lie inside that connection's reasoning-card rect.
    /// </summary>
    private bool TryGetReasonCardAt(
        double worldX,
        double worldY,
        out FocusConnect? connection,
        out Rect reasonCardRect)
    {
        connection = null;
        reasonCardRect = default;
        if (ResolveHit(worldX, worldY, false, false) is { Kind: WorkspaceHitKind.Connection, ConnectionId: { } connectionId }
            && Workspace?.FindConnect(connectionId) is { } hitConnection
            && TryGetReasonCardRect(hitConnection, out Rect hitRect)
            && worldX >= hitRect.Left && worldX <= hitRect.Right && worldY >= hitRect.Top && worldY <= hitRect.Bottom)
        {
            connection = hitConnection;
            reasonCardRect = hitRect;
            return true;
        }
        return false;
    }

    internal bool TryGetReasonCardRect(FocusConnect connection, out Rect reasonCardRect)
    {
        reasonCardRect = default;
        if (!_connectorSpecsById.TryGetValue(connection.Id.Value, out ConnectorSpec spec)
            || !_focusesById.ContainsKey(connection.FromId.Value)
            || !_focusesById.ContainsKey(connection.ToId.Value))
            return false;

        reasonCardRect = spec.Path.ReasonCardWorld;
        return true;
    }

    /// <summary>The reasoning-card rect of a connection, or null when it has none composed.</summary>
    internal Rect? ReasonCardBoundsOf(FocusConnectId connectionId)
    {
        FocusConnect? connection = Workspace?.FindConnect(connectionId);
        return connection != null && TryGetReasonCardRect(connection, out Rect rect)
            ? rect : null;
    }

    /// <summary>A focus's visual rect; null when the focus is not found.</summary>
    internal Rect? FocusBoundsOf(FocusId focusId)
    {
        Focus? focus = Workspace?.FindFocus(focusId);
        return focus != null ? VisualBoundsOf(focus) : null;
    }

    /// <summary>A WorkspaceScene's visual rect; null when the scene is not found.</summary>
    internal Rect? SceneBoundsOf(WorkspaceSceneId sceneId)
    {
        WorkspaceScene? scene = Workspace?.GetAllScenes()
            .FirstOrDefault(scene => scene.Id == sceneId);
        return scene != null ? VisualBoundsOf(scene) : null;
    }

    /// <summary>
    /// Connection hit-test: the first composed connector near the pointer within the connector and
    /// reasoning tolerances. Hit-testing only - nothing is written or invalidated.
    /// </summary>
    private FocusConnectId? HitTestConnection(double worldX, double worldY, out Rect sceneRect)
    {
        sceneRect = default;
        if (Workspace == null) return null;
        int pixelX = (int)Math.Round(worldX);
        int pixelY = (int)Math.Round(worldY);
        double deckTolerance = CanvasInteractionConstants.ConnectionHitToleranceScreenPixels / (CanvasVm?.Scale ?? 1);
        double reasonTolerance = CanvasInteractionConstants.ConnectionReasonCardHitSlopScreenPixels / (CanvasVm?.Scale ?? 1);
        int queryMargin = (int)Math.Ceiling(Math.Max(deckTolerance, reasonTolerance));
        Rect queryRect = new(pixelX - queryMargin, pixelY - queryMargin, pixelX + queryMargin, pixelY + queryMargin);
        _connectorQuadTree.Query(queryRect, _connectorHitTestBuffer);
        for (int index = 0; index < _connectorHitTestBuffer.Count; index++)
        {
            ConnectorSpec spec = _connectorHitTestBuffer[index].Spec;
            if (!_focusesById.TryGetValue(spec.FromId, out Focus? fromFocus)
                || !_focusesById.TryGetValue(spec.ToId, out Focus? toFocus))
                continue;
            Rect fromRect = VisualBoundsOf(fromFocus);
            Rect toRect = VisualBoundsOf(toFocus);
            if (ReasonCardGeometry.ConnectorHit(
                spec,
                fromRect,
                toRect,
                pixelX,
                pixelY,
                deckTolerance,
                reasonTolerance))
            {
                sceneRect = spec.Path.ReasonCardWorld;
                return new FocusConnectId(spec.ConnectionId);
            }
        }
        return null;
    }

    /// <summary>Whether the given connection is still within hover reach at the given world position, with the same tolerances as HitTestConnection.</summary>
    private bool StillWithinLitConnection(FocusConnectId connectionId, double worldX, double worldY)
    {
        if (!_connectorSpecsById.TryGetValue(connectionId.Value, out ConnectorSpec spec))
            return false;
        if (!_focusesById.TryGetValue(spec.FromId, out Focus? fromFocus)
            || !_focusesById.TryGetValue(spec.ToId, out Focus? toFocus))
            return false;
        int pixelX = (int)Math.Round(worldX);
        int pixelY = (int)Math.Round(worldY);
        double deckTolerance = CanvasInteractionConstants.ConnectionHitToleranceScreenPixels / (CanvasVm?.Scale ?? 1);
        double reasonTolerance = CanvasInteractionConstants.ConnectionReasonCardHitSlopScreenPixels / (CanvasVm?.Scale ?? 1);
        return ReasonCardGeometry.ConnectorHit(
            spec,
            VisualBoundsOf(fromFocus),
            VisualBoundsOf(toFocus),
            pixelX,
            pixelY,
            deckTolerance,
            reasonTolerance);
    }

    public event Action<GridIdentity?>? HoveredItemChanged;

    public event Action<FocusConnectId?>? HoveredConnectionChanged;

    internal GridIdentity? HoveredItem => _hoveredItem;

    internal FocusConnectId? HoveredConnectionId => _hoveredConnectionId;

    public event Action<double, double>? PointerWorldMoved;

    internal bool HoverSuppressed
    {
        get => _hoverSuppressed;
        set
        {
            if (_hoverSuppressed == value) return;
            _hoverSuppressed = value;
        }
    }

    /// <summary>Hover is suppressed while a placement tool, connection, drag, resize, shift or region selection is in progress.</summary>
    private bool GestureScopedHoverSuppressed =>
        _hoverSuppressed
        || PlacementTool != WorkspacePlacementTool.None
        || _connectionSource != null
        || _connectionPointerCaptured
        || _drag.IsDragging
        || _resizeScene != null
        || _timestampResizeTarget != null
        || _timestampShiftTarget != null
        || _backgroundFocusResizeTarget != null
        || HasRegionSelection;

    internal bool GestureScopedHoverActive => GestureScopedHoverSuppressed;

    internal void RefreshHoverScope()
    {
        if (!GestureScopedHoverSuppressed) return;
        if (!ClearTransientHover())
            InvalidateVisual();
    }

    internal void ClearHoverForBackgroundClick()
    {
        if (!ClearTransientHover())
            InvalidateVisual();
    }

    public event Action<WorkspaceScene, KeyModifiers>? SceneClicked;

    public event Action<Focus, KeyModifiers>? FocusClicked;

    public event Action<Timestamp, WorkspaceTimestampArea, KeyModifiers>? TimestampClicked;

    /// <summary>
    /// Translates a left-press into an edit request, a selection, or an armed drag/resize whose
    /// plain click reports the item. Returns true when the press was taken.
    /// </summary>
    public bool HandleLeftPress(double worldX, double worldY, int clickCount, KeyModifiers keyModifiers)
    {
        if (CanvasVm == null) return false;
        WorkspaceHit hit = ResolveHit(worldX, worldY, false, true);

        if (clickCount == 2 && hit.Item is WorkspaceScene editScene)
        {
            CancelDrag();
            SceneEditRequested?.Invoke(editScene);
            return false;
        }

        if (keyModifiers.HasFlag(KeyModifiers.Shift) && clickCount == 1)
        {
            if (hit.Item is Timestamp selectionTimestamp)
            {
                WorkspaceTimestampArea selectionArea = TimestampAreaOf(selectionTimestamp);
                ArmTimestampSelection(worldX, worldY, selectionArea,
                    () => TimestampClicked?.Invoke(selectionTimestamp, selectionArea, keyModifiers));
                return true;
            }

            WorkspaceScene? pressedScene = hit.Item as WorkspaceScene;
            Focus? pressedFocus = hit.Item as Focus;
            ArmRemoveRegion(worldX, worldY, () =>
            {
                if (pressedScene != null)
                {
                    SceneClicked?.Invoke(pressedScene, keyModifiers);
                    return;
                }
                if (pressedFocus != null)
                    FocusClicked?.Invoke(pressedFocus, keyModifiers);
            });
            return true;
        }

        if (_selectedFocusIds.Count > 1
            && hit.Focus is { } selectionOnlyFocus
            && Workspace?.IsBackgroundFocus(selectionOnlyFocus.Id) != true)
        {
            _drag.Arm(worldX, worldY, null, null, null, null,
                (_, _) => FocusClicked?.Invoke(selectionOnlyFocus, keyModifiers));
            return true;
        }

        if (hit.Kind == WorkspaceHitKind.SceneResizeHandle)
        {
            WorkspaceScene resizeScene = hit.Scene;
            Focus? focus = Workspace?.GetSceneFocus(resizeScene);
            if (focus != null)
            {
                _drag.Arm(worldX, worldY,
                    (x, _) => BeginSceneResize(resizeScene, focus, hit.SceneHandle, (int)x),
                    (x, _) => UpdateResizeGhost((int)x),
                    (_, _) =>
                    {
                        if (CanvasVm == null)
                        {
                            ClearResize();
                            return;
                        }
                        CommitSceneResize();
                    },
                    null,
                    (_, _) => SceneClicked?.Invoke(resizeScene, keyModifiers));
                return true;
            }
        }

        if (hit.Kind == WorkspaceHitKind.TimestampResizeHandle)
        {
            Timestamp resizeTimestamp = hit.Timestamp;
            bool isLeftEdge = hit.IsLeftEdge;
            _drag.Arm(worldX, worldY,
                (x, _) => BeginTimestampResize(resizeTimestamp, isLeftEdge, (int)x),
                (x, _) => UpdateTimestampResizeGhost((int)x),
                (_, _) =>
                {
                    if (CanvasVm == null)
                    {
                        ClearTimestampResize();
                        return;
                    }
                    CommitTimestampResize();
                },
                null,
                null);
            return true;
        }

        if (hit.Item is Timestamp dragTimestamp)
        {
            WorkspaceTimestampArea area = TimestampAreaOf(dragTimestamp);
            _drag.Arm(worldX, worldY,
                (x, _) => BeginTimestampShift(dragTimestamp, (int)x),
                (x, _) => UpdateTimestampShiftGhost((int)x),
                (_, _) =>
                {
                    if (CanvasVm == null)
                    {
                        ClearTimestampShift();
                        return;
                    }
                    CommitTimestampShift();
                },
                null,
                (_, _) => TimestampClicked?.Invoke(dragTimestamp, area, keyModifiers));
            return true;
        }

        if (hit.Item is WorkspaceScene dragScene)
        {
            Focus? focus = Workspace?.GetSceneFocus(dragScene);
            if (focus != null)
            {
                IReadOnlyList<WorkspaceScene> dragScenes = ContinuousDragScenesFor(dragScene, focus);
                _drag.Arm(worldX, worldY,
                    (x, y) => BeginSceneDrag(dragScenes, focus, (int)x, (int)y),
                    (x, y) => UpdateDragGhost((int)x, (int)y),
                    (_, _) =>
                    {
                        if (CanvasVm == null)
                        {
                            ClearDrag(true);
                            return;
                        }
                        CommitSceneDrag();
                    },
                    null,
                    (_, _) => SceneClicked?.Invoke(dragScene, keyModifiers));
                return true;
            }
        }

        if (hit.Kind == WorkspaceHitKind.BackgroundFocusResizeHandle)
        {
            Focus resizeBackgroundFocus = hit.Focus;
            bool isLeftEdge = hit.IsLeftEdge;
            _drag.Arm(worldX, worldY,
                (x, _) => BeginBackgroundFocusResize(resizeBackgroundFocus, isLeftEdge, (int)x),
                (x, _) => UpdateBackgroundFocusResizeGhost((int)x),
                (_, _) =>
                {
                    if (CanvasVm == null)
                    {
                        ClearBackgroundFocusResize();
                        return;
                    }
                    CommitBackgroundFocusResize();
                },
                null,
                null);
            return true;
        }

        if (hit.Item is Focus dragFocusItem)
        {
            Lane? focusLane = FindLaneOf(dragFocusItem);
            if (focusLane != null)
            {
                _drag.Arm(worldX, worldY,
                    (x, y) => BeginFocusDrag(dragFocusItem, focusLane, (int)x, (int)y),
                    (x, y) => UpdateFocusDragGhost((int)x, (int)y),
                    (_, _) =>
                    {
                        if (CanvasVm == null)
                        {
                            ClearFocusDrag();
                            return;
                        }
                        CommitFocusDrag();
                    },
                    null,
                    (_, _) => FocusClicked?.Invoke(dragFocusItem, keyModifiers));
                return true;
            }
        }

        return false;
    }

    private Lane? FindLaneOf(Focus focus)
        => Workspace?.AllLanes.FirstOrDefault(lane => lane.Focuses.Contains(focus.Id.Value));

    public bool IsEmptyAt(double worldX, double worldY)
        => ResolveHit(worldX, worldY, false, false).Kind == WorkspaceHitKind.Empty;

    public override void HandleHover(double worldX, double worldY)
    {
        if (CanvasVm == null) return;
        _pointerInsideCanvas = true;
        _lastHoverWorldX = worldX;
        _lastHoverWorldY = worldY;
        if (HoverSuppressed) return;
        KickHoverPulse();
        if (_drag.IsActive) return;
        PointerWorldMoved?.Invoke(worldX, worldY);
        UpdatePlacementPreview(worldX, worldY);
        if (PlacementTool == WorkspacePlacementTool.ConnectFocus)
            UpdateConnectionHover(worldX, worldY);
        if (GestureScopedHoverSuppressed)
        {
            ClearTransientHover();
            return;
        }
        RefreshSceneResizeRevealTracking();
        if (_hoveredItem != null || _hoveredConnectionId.HasValue)
        {
            if (StillWithinLitHoverRegion(worldX, worldY)) return;
            ClearTransientHover();
        }
        ArmOrRefreshHoverQuietDeadline(worldX, worldY);
    }

    private bool StillWithinLitHoverRegion(double worldX, double worldY)
    {
        if (_hoveredItem != null)
            return StillWithinLitItemRegion((int)Math.Round(worldX), (int)Math.Round(worldY), worldX, worldY);
        if (_hoveredConnectionId is { } connectionId && StillWithinLitConnection(connectionId, worldX, worldY))
            return !ClaimedByHigherPriorityResizeHandleNow(worldX, worldY);
        return false;
    }
}
