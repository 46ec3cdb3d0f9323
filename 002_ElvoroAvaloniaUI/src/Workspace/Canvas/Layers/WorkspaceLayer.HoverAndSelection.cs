/*
 * Holds the workspace canvas layer's hover, keyboard-cursor, selection and placement-preview
 * logic. Hover is published after a quiet period: a deadline is anchored at a world point, and
 * when it resolves, the last stored hover position is hit-tested. The result sets the cursor,
 * records the hovered item, connection and hit kind, raises change events and pushes hover and
 * trace effects to the compositor. Context-menu reconciliation and the sticky-region check read
 * that same hovered state. Selection setters replace their id sets and resend selection effects.
 * The keyboard cursor is either a focused scene or a 16-position empty-slot rectangle in the
 * active lanes, and the placement resolvers compute where a spawned focus or a branch split would
 * land.
 */
using Avalonia.Input;
using Avalonia.Media;
using System;
using System.Collections.Generic;
using System.Linq;
using Elvoro.AppDomain.Workspace;
using Elvoro.AppDomain.Workspace.Items.Scenes.Presentation;
using Elvoro.AppDomain.Workspace.Managers;
using Elvoro.AppDomain.Workspace.Rendering;
using Elvoro.AppDomain.Workspace.Support.Constants;
using Elvoro.AppDomain.Workspace.Support.Enums;
using Elvoro.AvaloniaUI.Canvas;
using Elvoro.AvaloniaUI.Canvas.Composition.Support;
using Elvoro.AvaloniaUI.Interactivity;

using Elvoro.AvaloniaUI.Workspace.ViewModels;
using Elvoro.Commands.AppDomain.Workspace.Focuses;
using Elvoro.Core;
using Elvoro.Core.DomainLogic.Validation.SingleInstances.Tracks;
using Elvoro.Core.Ids;
using Elvoro.Core.Structures.Tracks;
using Elvoro.Core.Support.BaseClasses;
using Elvoro.Rendering.Canvas.Composition.Messages;
using Elvoro.VisualCore;
using Elvoro.VisualCore.Geometry;
using Elvoro.VisualCore.Workspace;
using Rect = Elvoro.VisualCore.Geometry.Rect;

namespace Elvoro.AvaloniaUI.Workspace.Canvas.Layers
{
    /// <summary>
    /// The central canvas component. Renders and interacts with timeline content.
    /// </summary>
    public sealed partial class WorkspaceLayer : CanvasLayer
    {
        /// <summary>
        /// Re-resolves hover after WindowManager closes an in-canvas menu caused by a scene right
        /// click. Keep a hit only for the same item or connection already engaged; otherwise clear
        /// it and resolve hover again at the last hover position. If the pointer has left this
        /// layer, run the same explicit leave path.
        /// </summary>
        internal void ReconcileHoverAfterContextMenu()
        {
            // Once the pointer has left the layer, the stored hover position is stale, so the
            // leave path runs instead of a hit test.
            if (!_pointerInsideCanvas)
            {
                HandleHoverEnd();
                return;
            }

            // This hit is only compared with the engaged item or connection; it is never stored
            // into the hover fields.
            var hit = ResolveHit(_lastHoverWorldX, _lastHoverWorldY, forHover: false);
            bool sameEngagedItem = _hoveredItem != null && hit.Item == _hoveredItem;
            // A connection counts as the same only when the hit kind is Connection, so an item hit
            // carrying a connection id does not keep the connection engaged.
            bool sameEngagedConnection = _hoveredConnectionId is { } engagedConnection
                && hit.Kind == WorkspaceHitKind.Connection
                && hit.ConnectionId == engagedConnection;
            if (sameEngagedItem || sameEngagedConnection)
                return;

            // Clearing first means HandleHover re-resolves from a state with no engaged item or
            // connection.
            ClearTransientHover();
            HandleHover(_lastHoverWorldX, _lastHoverWorldY);
        }

        /// <summary>
        /// Decides whether a plain mouse-move stays inside the item lighting that is already shown.
        /// On a resize handle only the hovered item's own handle keeps the light; every other
        /// region defers to the sticky hover probe.
        /// </summary>
        private bool StillWithinLitItemRegion(int pixelX, int pixelY, double worldX, double worldY)
        {
            // Three screen pixels expressed in world units: at Scale 2 the slop is 1.5, and with
            // no view model the scale defaults to 1, giving 3.
            double slop = 3.0 / (CanvasVm?.Scale ?? 1.0);
            switch (_hoveredHitKind)
            {
                case WorkspaceHitKind.SceneResizeHandle:
                {
                    var grip = HitTestSceneResizeHandle(worldX, worldY, slop);
                    // A grip of the same kind on a different scene does not keep the light; only
                    // the hovered scene's own handle does.
                    return grip != null && ReferenceEquals(grip.Value.Scene, _hoveredItem);
                }
                case WorkspaceHitKind.TimestampResizeHandle:
                {
                    var grip = HitTestTimestampResizeHandle(worldX, worldY, slop);
                    return grip != null && ReferenceEquals(grip.Value.Timestamp, _hoveredItem);
                }
                case WorkspaceHitKind.BackgroundFocusResizeHandle:
                {
                    var grip = HitTestBackgroundFocusResizeHandle(worldX, worldY, slop);
                    return grip != null && ReferenceEquals(grip.Value.Focus, _hoveredItem);
                }
                default:
                    // Any non-handle hit kind, including body and connection hovers, is decided by
                    // the pixel-space sticky probe.
                    return TryStickToHovered(pixelX, pixelY);
            }
        }

        private void ArmOrRefreshHoverQuietDeadline(double worldX, double worldY)
        {
            // The 4-pixel rest tolerance is scaled into world units the same way, e.g. Scale 0.5
            // gives a tolerance of 8 world units.
            const double restTolerancePx = 4.0;
            double tolerance = restTolerancePx / (CanvasVm?.Scale ?? 1.0);
            double dx = worldX - _hoverQuietDeadlineAnchorWorldX;
            double dy = worldY - _hoverQuietDeadlineAnchorWorldY;
            // If the policy reports the pointer is still within tolerance, both the anchor and the
            // armed time stay unchanged, so small jitter does not postpone publication.
            if (HoverQuietPeriodPolicy.IsWithinRestTolerance(_hoverQuietDeadlineArmedAtTicks != null, dx, dy, tolerance))
                return;

            // The move went beyond tolerance or no deadline was armed, so the anchor moves to this
            // point, the render clock stamps a new arm time, and the pulse is kicked.
            _hoverQuietDeadlineAnchorWorldX = worldX;
            _hoverQuietDeadlineAnchorWorldY = worldY;
            _hoverQuietDeadlineArmedAtTicks
                = Elvoro.Rendering.Canvas.Composition.Support.RenderClock.NowTicks;
            KickHoverQuietDeadlinePulse();
        }

        // ----- Hover -----

        private void PublishHoverAfterQuietPeriod()
        {
            // Nothing is published without a view model or while either form of hover suppression
            // is active.
            if (CanvasVm == null || HoverSuppressed || GestureScopedHoverSuppressed)
                return;

            double worldX = _lastHoverWorldX;
            double worldY = _lastHoverWorldY;
            var hit = ResolveHit(worldX, worldY, forHover: true);

            bool isResizeHandle = hit.Kind is WorkspaceHitKind.SceneResizeHandle
                or WorkspaceHitKind.TimestampResizeHandle
                or WorkspaceHitKind.BackgroundFocusResizeHandle;
            bool isSourceConnectionHandle = PlacementTool == WorkspacePlacementTool.None
                && HitConnectionHandle(worldX, worldY) is { Kind: ConnectionHandleKind.Source };
            // With no placement tool, resize handles and source connection handles show the resize
            // cursor and everything else shows the default. Any active tool shows a crosshair. The
            // cursor is set even when the hover state ends up unchanged.
            Cursor = PlacementTool == WorkspacePlacementTool.None
                ? isResizeHandle || isSourceConnectionHandle ? SceneResizeCursor : Avalonia.Input.Cursor.Default
                : new Avalonia.Input.Cursor(StandardCursorType.Cross);

            GridIdentity? item = hit.Item;
            FocusConnectId? connectionId = hit.Kind == WorkspaceHitKind.Connection ? hit.ConnectionId : null;

            // An empty hit returns without clearing, so the previously published item or
            // connection stays lit until something explicitly clears it.
            if (item == null && connectionId == null)
                return;

            // Items are compared by reference, while connection ids are compared by value through
            // nullable equality.
            bool itemChanged = !ReferenceEquals(item, _hoveredItem);
            bool connectionChanged = connectionId != _hoveredConnectionId;
            // Returning here also skips the hit-kind update, so _hoveredHitKind, which
            // StillWithinLitItemRegion reads, is only rewritten when the item or connection
            // changes.
            if (!itemChanged && !connectionChanged)
                return;

            _hoveredItem = item;
            _hoveredConnectionId = connectionId;
            _hoveredHitKind = hit.Kind;

            // Each event fires only for the part that actually changed, so moving between two
            // connections on no item raises only the connection event.
            if (itemChanged)
                HoveredItemChanged?.Invoke(item);
            if (connectionChanged)
                HoveredConnectionChanged?.Invoke(connectionId);

            // Compositor hover and trace effects are sent before the visual is invalidated, so the
            // redraw sees the new hover state.
            SendCompositorHover();
            SendTraceEffects();
            InvalidateVisual();
        }

        /// <summary>Thread.Sleep-free seam for integration tests to settle quiet-period hover publication.</summary>
        internal void ResolveHoverQuietPeriodForTests()
        {
            // With no armed deadline there is no pending publication to settle.
            if (_hoverQuietDeadlineArmedAtTicks == null)
                return;

            // The deadline is disarmed before publishing so the same rest cannot publish a second
            // time.
            _hoverQuietDeadlineArmedAtTicks = null;
            PublishHoverAfterQuietPeriod();
        }

        // ----- Pointer (forwarded by MainView) -----

        public override void HandleCapturedMove(double worldX, double worldY)
        {
            if (CanvasVm == null)
                return;

            // A connector capture takes precedence over the drag controller; the two never both
            // receive the same move.
            if (_connectionPointerCaptured)
            {
                // The captured pointer belongs to the connector tool.
                ClearTransientHover();
                UpdateConnectionPointer(worldX, worldY);
                return;
            }

            // Hover is left intact while the drag controller has not entered its dragging state
            // after this move.
            _drag.Move(worldX, worldY, CanvasVm.Scale);
            if (_drag.IsDragging)
                ClearTransientHover();
        }

        public override void HandleCapturedRelease()
        {
            // The release goes either to the connector or to the drag controller, mirroring the
            // routing in HandleCapturedMove.
            if (_connectionPointerCaptured)
            {
                ReleaseConnectionPointer();
                return;
            }

            _drag.Release();
        }

        public void HandleHoverEnd()
        {
            // The flag is cleared before the suppression check, so ReconcileHoverAfterContextMenu
            // later sees the leave even if it happened while hover was suppressed.
            _pointerInsideCanvas = false; // the cursor left CanvasLayer

            // While hover is suppressed the compositor keeps the last hovered item lit, so the
            // shared lighting is left alone.
            if (HoverSuppressed)
                return;

            // The preview's prior presence is recorded so a redraw can be requested when only the
            // preview disappears.
            bool hadPreview = _placementPreview != null;
            _placementPreview = null;
            Cursor = Avalonia.Input.Cursor.Default; // always reset
            // When ClearTransientHover reports true, this method returns without its own
            // InvalidateVisual; it redraws only for a dropped preview with no hover change.
            if (ClearTransientHover())
                return;
            if (hadPreview)
                InvalidateVisual();
        }

        /// <summary>
        /// Sets which scenes should render with selection highlighting.
        /// Also forwards the data to the compositor per Imperative Shell.
        /// </summary>
        public void SetSelectedScenes(IReadOnlyCollection<WorkspaceSceneId>? sceneIds)
        {
            // The set is replaced rather than merged, and a null collection clears every selected
            // scene.
            _selectedSceneIds.Clear();
            if (sceneIds != null)
                foreach (var id in sceneIds)
                    _selectedSceneIds.Add(id);
            SendSelectionEffects();
            InvalidateVisual();
        }

        internal void SetKeyboardCursor(WorkspaceSceneId? sceneId, LaneId? laneId, int position)
        {
            // Empty-slot bounds are computed only when no scene is focused; with a focused scene
            // they are null.
            Rect? emptySlotBounds = sceneId == null ? KeyboardSlotBounds(laneId, position) : null;
            // An unchanged scene and unchanged slot bounds send nothing and skip the redraw.
            if (_keyboardFocusedSceneId == sceneId && _keyboardEmptySlotBounds == emptySlotBounds)
                return;

            _keyboardFocusedSceneId = sceneId;
            _keyboardEmptySlotBounds = emptySlotBounds;
            // The message carries only the empty-slot bounds, which are null whenever a scene has
            // focus. It is kept for tests before being sent, and the send is skipped if there is
            // no content visual.
            var message = new WorkspaceKeyboardCursorMsg(emptySlotBounds);
            LastKeyboardCursorForTests = message;
            _contentVisual?.Send(message);
            SendSelectionEffects();
            InvalidateVisual();
        }

        private IEnumerable<Lane> ActiveLanes()
        {
            // The background area reads the background lanes and any other area reads the story
            // lanes. A missing workspace yields no lanes.
            return ActiveArea == WorkspaceTimestampArea.Background
                ? Workspace?.BackgroundLanes.Items ?? Array.Empty<Lane>()
                : Workspace?.Lanes.Items
                    ?? Array.Empty<Lane>();
        }

        internal Rect? KeyboardSlotBounds(LaneId? laneId, int position)
        {
            if (Workspace == null || _layout == null || laneId is not { } keyboardLaneId)
                return null;
            var lane = ActiveLanes().FirstOrDefault(candidate => candidate.Id == keyboardLaneId);
            // The position must lie in [0, Length) of the lane; e.g. a lane of length 64 accepts 0
            // through 63.
            if (lane == null || position < 0 || position >= lane.Length)
                return null;
            // The vertical extent comes from the focus covering the position, e.g. Start 32 Length
            // 16 covers 32..47. Otherwise it falls back to the lane's own bounds.
            var laneBounds = lane.Focuses.Items
                    .FirstOrDefault(candidate => position >= candidate.Start
                        && position < candidate.Start + candidate.Length)?.NextBounds
                ?? lane.NextBounds;
            // Bounds with no positive height cannot show a slot, so no rectangle is returned.
            if (laneBounds.Bottom <= laneBounds.Top)
                return null;
            var gapMap = _layout.GapMap;
            // The horizontal span runs from the left edge of the position to the inclusive right
            // edge of position + 16, e.g. position 32 spans LeftPx(32) to RightInclusivePx(48).
            return new Rect(gapMap.LeftPx(position), laneBounds.Top,
                gapMap.RightInclusivePx(position + 16), laneBounds.Bottom);
        }

        internal (LaneId LaneId, int Position)? ResolveKeyboardCursorAnchor(double worldX, double worldY)
        {
            if (Workspace == null || _layout == null)
                return null;
            // Only lanes long enough to hold one 16-wide slot are candidates.
            var lanes = ActiveLanes().Where(lane => lane.Length >= 16).ToList();
            if (lanes.Count == 0)
                return null;
            // The lane nearest the pointer's Y is chosen, and ties go to the lane whose top is
            // smaller.
            var lane = lanes.OrderBy(candidate => Distance(candidate.NextBounds, worldY))
                .ThenBy(candidate => candidate.NextBounds.Top)
                .First();
            int pixelX = _layout.GapMap.PixelToIndex((int)Math.Round(worldX));
            // The index snaps down to a multiple of 16: index 37 gives 32. A negative index stays
            // negative here and is clamped up to 0.
            int position = pixelX - pixelX % 16;
            // The clamp keeps a full 16-wide slot inside the lane: with Length 64 and index 70, 64
            // is clamped to 48.
            return (lane.Id, Math.Clamp(position, 0, lane.Length - 16));
        }

        /// <summary>
        /// A focused scene takes priority and reports its own bounds; otherwise the stored
        /// empty-slot rectangle is used.
        /// </summary>
        internal Rect? KeyboardCursorWorldBounds => _keyboardFocusedSceneId is { } sceneId
            ? SceneBoundsOf(sceneId) : _keyboardEmptySlotBounds;
        internal Rect? SceneBoundsForKeyboard(WorkspaceSceneId sceneId) => SceneBoundsOf(sceneId);
        internal WorkspaceSceneId? KeyboardFocusedSceneIdForTests => _keyboardFocusedSceneId;

        /// <summary>
        /// Sets which focuses should render with selection highlighting.
        /// Also forwards the data to the compositor per Imperative Shell.
        /// </summary>
        public void SetSelectedFocuses(IReadOnlyCollection<FocusId>? focusIds)
        {
            _selectedFocusIds.Clear();
            if (focusIds != null)
                foreach (var id in focusIds)
                    _selectedFocusIds.Add(id);
            SendSelectionEffects();
            InvalidateVisual();
        }

        /// <summary>
        /// Sets which timestamps should render with selection highlighting.
        /// Also forwards the data to the compositor per Imperative Shell.
        /// </summary>
        public void SetSelectedTimestamps(IReadOnlyCollection<TimestampId>? timestampIds)
        {
            _selectedTimestampIds.Clear();
            if (timestampIds != null)
                foreach (var id in timestampIds)
                    _selectedTimestampIds.Add(id);
            SendSelectionEffects();
            InvalidateVisual();
        }

        /// <summary>
        /// A timestamp is Background only when the background timestamp set contains its id. A
        /// missing workspace makes it Story.
        /// </summary>
        private WorkspaceTimestampArea TimestampAreaOf(Timestamp timestamp)
            => Workspace?.BackgroundTimestamps.Contains(timestamp.Id.Value) == true
            ? WorkspaceTimestampArea.Background
            : WorkspaceTimestampArea.Story;

        internal IReadOnlyList<WorkspaceScene> ContinuousDragScenesFor(WorkspaceScene pressedScene, Focus focus)
        {
            // A scene pressed outside the selection always drags alone.
            if (!_selectedSceneIds.Contains(pressedScene.Id))
                return new[] { pressedScene };

            // Scenes are ordered by start so that selection contiguity can be checked by index.
            var orderedScenes = focus.Scenes.Items
                .OrderBy(scene => scene.Start)
                .ToList();
            var selectedScenes = orderedScenes
                .Where(scene => _selectedSceneIds.Contains(scene.Id))
                .ToList();
            if (selectedScenes.Count <= 1)
                return new[] { pressedScene };
            // The pressed scene must be part of this focus's selection for a group drag.
            if (selectedScenes.All(scene => !scene.Id.Equals(pressedScene.Id)))
                return new[] { pressedScene };

            // First and last selected scenes bound the run; every scene between them must be
            // selected, so with A, B, C ordered and only A and C selected, B breaks the run and
            // only the pressed scene is returned.
            int first = orderedScenes.FindIndex(scene => scene.Id.Equals(selectedScenes[0].Id));
            int last = orderedScenes.FindIndex(scene => scene.Id.Equals(selectedScenes[^1].Id));
            if (first < 0 || last < first)
                return new[] { pressedScene };
            for (int i = first; i <= last; i++)
            {
                if (!_selectedSceneIds.Contains(orderedScenes[i].Id))
                    return new[] { pressedScene };
            }

            // A contiguous run of two or more selected scenes is returned in start order.
            return selectedScenes;
        }
        // ----- Placement Tool -----
        protected override void OnAttachedToVisualTree(Avalonia.VisualTreeAttachmentEventArgs e)
        {
            base.OnAttachedToVisualTree(e);
            // On reattachment with an active compositor, the workspace is re-announced so the
            // compositor can rebuild its content.
            if (CompositorActive && Workspace != null) NotifyWorkspaceChanged();
        }

        /// <summary>
        /// True only when the scene placement preview is an insert strip or fill overlay,
        /// which is drawn as an outline only.
        /// </summary>
        internal bool IsScenePlacementPreviewOutlineOnly =>
            _placementPreview is { Tool: WorkspacePlacementTool.Scene, AsInsertion: true } ||
            _placementPreview is { Tool: WorkspacePlacementTool.Scene, AsFill: true };

        /// <summary>
        /// The active placement tool. Changing it switches the cursor and clears any stale
        /// preview until the pointer next enters with the new tool.
        /// </summary>
        public WorkspacePlacementTool PlacementTool
        {
            get => _placementTool;
            set
            {
                // Setting the same tool is a no-op, which keeps the current preview and cursor.
                if (_placementTool == value)
                    return;

                // Switching to any tool other than ConnectFocus discards connection state;
                // reselecting ConnectFocus keeps it.
                if (value != WorkspacePlacementTool.ConnectFocus)
                    CancelConnectionState();

                _placementTool = value;
                _placementPreview = null;
                Cursor = value == WorkspacePlacementTool.None
                    ? Avalonia.Input.Cursor.Default
                    : new Avalonia.Input.Cursor(StandardCursorType.Cross);
                // Hover scope is refreshed after the tool field changes, so it sees the new tool.
                RefreshHoverScope();
                InvalidateVisual();
            }
        }

        /// <summary>
        /// Resolves where a spawned focus of <paramref name="focusLength"/> would be placed at a
        /// pointed world position: the lane under the point with its start clamped so the whole
        /// focus fits, or <c>null</c> when the point is off every lane or the story area is not
        /// active. The outlined target is the actual placement rectangle.
        /// </summary>
        internal FocusPlacementTarget? ResolveFocusPlacementTarget(double worldX, double worldY, int focusLength)
        {
            // Focus placement is only resolved in the story area and only over a lane.
            if (_layout == null || Workspace == null || ActiveArea != WorkspaceTimestampArea.Story)
                return null;

            var lane = DropTargetAt<Lane>(worldX, worldY);
            if (lane == null)
                return null;

            int pointedPosition = SpaceFloor(_layout.GapMap.PixelToIndex((int)Math.Round(worldX)));
            // A root placement happens when the workspace has neither a root id nor any focus.
            bool placingRoot = Workspace.RootFocusId == null && Workspace.GetAllFocuses().Count == 0;
            // A root spans to the timeline end with a minimum of 16: with TimelineEnd 200, pointed
            // 48 gives 152, and pointed 190 gives 16.
            int requestedLength = placingRoot
                ? Math.Max(16, Workspace.TimelineEnd - pointedPosition)
                : focusLength;
            int clampedStart = ClampStartIndex(lane, pointedPosition, requestedLength);
            // Length is recomputed from the clamped start so a root still reaches the timeline end
            // from where it actually lands.
            int authoredLength = placingRoot
                ? Math.Max(16, Workspace.TimelineEnd - clampedStart)
                : focusLength;
            var targetRect = FocusAnchorRect(lane, clampedStart, authoredLength);

            var candidate = new Focus(clampedStart, authoredLength, FocusType.Character);
            // The inside-story flag is only set for a root, and only when the lane's track rules
            // accept the candidate; non-root placements always report false.
            bool insideStory = placingRoot
                && SegmentTrackRules<Focus>.CanAdd(lane.Focuses, candidate, null).Success;

            return new FocusPlacementTarget(lane, clampedStart, targetRect, insideStory);
        }

        /// <summary>True when the story area is the active area.</summary>
        internal bool IsStoryRegion(double worldY)
        {
            return ActiveArea == WorkspaceTimestampArea.Story;
        }

        /// <summary>
        /// Resolves the exact canonical split placement under the pointer. The same resolver owns
        /// drag rendering, affordance drawing, and mouse-up dispatch.
        /// </summary>
        internal FocusBranchPlacementTarget? ResolveFocusBranchPlacementTarget(
            double worldX,
            double worldY,
            FocusType focusType)
        {
            if (_layout == null || Workspace == null
                || DropTargetAt<Focus>(worldX, worldY) is not { } targetFocus)
                return null;
            // Background focuses never accept branch placement.
            if (Workspace.IsBackgroundFocus(targetFocus.Id))
                return null;
            if (ResolvePointedFocusBranchIndex(targetFocus, worldX) is not { } pointedSegmentIndex)
                return null;

            var targetRect = VisualBoundsOf(targetFocus);
            // The preview spans to the timeline end, or at least 16 positions past the pointed
            // index if that lies further out.
            int previewEnd = Math.Max(Workspace.TimelineEnd, pointedSegmentIndex + 16);
            var segmentRect = new Rect(
                _layout.GapMap.LeftPx(pointedSegmentIndex),
                targetRect.Top,
                _layout.GapMap.RightInclusivePx(previewEnd),
                targetRect.Bottom);
            bool replaceExistingSplit = Workspace.IsExistingSplitAt(targetFocus, pointedSegmentIndex);
            var preflightKey = (targetFocus.Id, pointedSegmentIndex, focusType);
            // Command preflight results are memoized by focus id, index and type. A miss runs
            // CanExecute on AddFocusBranch when a split already exists there, otherwise on
            // SpawnFocus, then stores the outcome.
            if (!_focusBranchPlacementMemo.TryGet(preflightKey, out bool isValidPlacement, out _))
            {
                isValidPlacement = replaceExistingSplit
                    ? new AddFocusBranchCommand(Workspace, targetFocus, focusType, null).CanExecute().Success
                    : new SpawnFocusCommand(Workspace, targetFocus, pointedSegmentIndex, focusType, null).CanExecute().Success;
                _focusBranchPlacementMemo.Store(preflightKey, isValidPlacement, "not checked");
            }

            return new FocusBranchPlacementTarget(
                targetFocus,
                pointedSegmentIndex,
                segmentRect,
                isValidPlacement,
                replaceExistingSplit);
        }
    }
}
