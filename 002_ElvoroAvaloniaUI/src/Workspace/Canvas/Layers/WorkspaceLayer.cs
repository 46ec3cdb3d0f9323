/*
 * Keeps the compositor side of the workspace canvas in step with the workspace model.
 * NotifyWorkspaceChanged, or the content visual's FullSync callback, runs one resync batch. The
 * batch recomputes layout and the quad tree and syncs each active-area scene and focus through the
 * picture store. It then either pushes only content updates, or builds transition recipes, frame
 * geometry and connector reveal data and sends them as a layout batch. A lazily created
 * RecipePulse keeps requesting composition updates while recipes are active, and on each frame it
 * repeats hover hit-testing at the last pointer position.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Numerics;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Rendering.Composition;
using Avalonia.Threading;
using Elvoro.AvaloniaUI.Canvas;
using Elvoro.AvaloniaUI.Canvas.Composition.Support;
using Elvoro.AvaloniaUI.Workspace.Rendering.Core;
using Elvoro.AvaloniaUI.Workspace.Themes;
using Elvoro.AvaloniaUI.Workspace.ViewModels;
using Elvoro.Rendering.Canvas.Composition.Messages;
using Elvoro.Rendering.Canvas.Composition.Support;
using Elvoro.Commands.AppDomain.Recycle;
using Elvoro.Core.Ids;
using Elvoro.Core.Support.BaseClasses;
using Elvoro.Core.Geometry;
using Elvoro.AppDomain.Workspace.Items.Scenes.Data;
using Elvoro.AppDomain.Workspace.Items.Scenes.Presentation;
using Elvoro.AppDomain.Workspace.Managers;
using Elvoro.AppDomain.Workspace.Rendering;
using Elvoro.AppDomain.Workspace.Support.Constants;
using Elvoro.AppDomain.Workspace.Support.Enums;
using Elvoro.VisualCore.Color;
using Elvoro.VisualCore.Geometry;
using Elvoro.VisualCore.Geometry.QuadTree;
using WorkspaceLayout = Elvoro.AppDomain.Workspace.Rendering.WorkspaceLayout;
using SceneMoveOutcome = Elvoro.Commands.AppDomain.Workspace.Scenes.WorkspaceScenes.FocusLevel.MoveSceneCommand.SceneMoveOutcome;
namespace Elvoro.AvaloniaUI.Workspace.Canvas.Layers
{
    public sealed partial class WorkspaceLayer : CanvasLayer
    {
        /// <summary>
        /// True once one full batch has recorded connector signatures; until then no connector
        /// counts as changed, so the first batch after a reset reveals nothing.
        /// </summary>
        bool _hasConnectorAnchorSnapshot;
        /// <summary>
        /// Pre-incremented for each layout batch sent, so the first batch carries stamp 1.
        /// </summary>
        long _batchStamp;
        CompositorContentVisual? _contentVisual;
        /// <summary>
        /// Created on first KickHoverPulse and reused after that.
        /// </summary>
        RecipePulse? _hoverPulse;
        /// <summary>
        /// Last pointer position in world coordinates; RecipeFrame replays hover here while items
        /// animate under a still pointer.
        /// </summary>
        double _lastHoverWorldX;
        double _lastHoverWorldY;
        bool _pointerInsideCanvas;
        RecipePulse? _cameraMotionHoverPulse;
        RecipePulse? _hoverDwellPulse;
        internal void AttachContentVisual(CompositorContentVisual visual)
        {
            // A non-null visual is what makes CompositorActive true, and that gates the pulses and
            // frame callbacks.
            _contentVisual = visual;
            visual.FullSync = () =>
            {
                // A workspace with no palette yet skips the full sync; with no workspace the
                // resync still runs and takes its reset path.
                if (Workspace != null && _palette == null)
                {
                    return;
                }

                // Full syncs pass no entrances, so any animation comes only from geometry diffs.
                NotifyWorkspaceChangedCompositor(null);
            };
        }

        public void NotifyWorkspaceChanged(IReadOnlyDictionary<Guid, Entrance>? entrances = null)
        {
            // The interaction is cancelled before the resync, and hover and validation memos are
            // cleared after it, so none of them outlive the layout they were computed against.
            CancelActiveInteraction();
            NotifyWorkspaceChangedCompositor(entrances);
            ClearTransientHover();
            _altHoveredIds.Clear();
            ResetDragValidationMemos();
            ResetPlacementValidationMemos();
            ResetConnectionValidationMemos();
        }

        /// <summary>
        /// The mirror is cleared on every full batch and when the workspace goes away, so this
        /// reflects only recipes from the latest geometry batch.
        /// </summary>
        internal bool HasTransitionRecipeForTests(Guid itemId) => _recipeMirror.Contains(itemId);

        /// <summary>
        /// Nothing here sets _contentVisual back to null, so once true this stays true.
        /// </summary>
        internal bool CompositorActive => _contentVisual != null;

        internal ConnectorRevealSpec? LastConnectorRevealForTests { get; private set; }

        /// <summary>
        /// Set only on batches that reach frame geometry; content-only batches and the reset path
        /// leave the previous value.
        /// </summary>
        internal WorkspaceFrameGeometry LastFrameGeometryForTests { get; private set; }

        internal ConnectionPreviewMsg? LastConnectionPreviewForTests { get; private set; }

        internal WorkspaceKeyboardCursorMsg? LastKeyboardCursorForTests { get; private set; }

        void NotifyWorkspaceChangedCompositor(IReadOnlyDictionary<Guid, Entrance>? entrances)
        {
            // Clock reads are skipped when stats are off; the zero start is then ignored by
            // RecordBatchStats.
            long batchStartTicks = PipelineStats.Enabled ? RenderClock.NowTicks : 0L;

            // With no workspace, every layout-derived cache and snapshot flag is cleared, and the
            // compositor is sent a ResetMsg so it drops what it holds.
            if (Workspace == null)
            {
                _layout = null;
                _quadTree = QuadTree<GridIdentity>.Empty(item => item.SweptBounds);
                _recipeMirror.Clear();
                _pictureStore.Invalidate();
                _knownEmptySlots.Clear();
                _nextEmptySlots.Clear();
                _knownPlacementGeometry.Clear();
                _nextPlacementGeometry.Clear();
                _knownLayoutBounds.Clear();
                _sceneWordCountCache.Clear();
                _focusesById.Clear();
                _connectorSpecsById.Clear();
                _connectorSpatialBuildBuffer.Clear();
                _connectorQuadTree = QuadTree<ConnectorSpatialItem>.Empty(item => item.Bounds);
                _routeComposeMemo.Reset();
                _backgroundLaneIds.Clear();
                _backgroundFocusIds.Clear();
                _backgroundSceneIds.Clear();
                _binnedSceneDataIds.Clear();
                _knownConnectorAnchors.Clear();
                _nextConnectorAnchors.Clear();
                _routeFocusBounds.Clear();
                _routeObstacles.Clear();
                _routeLaneRects.Clear();
                _hasConnectorAnchorSnapshot = false;
                _hasEmptySlotSnapshot = false;
                // Clearing this means the next workspace's first batch is not animated.
                _hasLoaded = false;
                _contentVisual?.Send(new ResetMsg());
                InvalidateVisual();
                RecordBatchStats(batchStartTicks);
                return;
            }

            EnsureSnapshot();
            // Animation needs a batch that already loaded, so the first batch after attach or
            // reset snaps straight into place.
            var animate = _hasLoaded && AnimationsEnabled;
            _hasLoaded = true;

            var layoutStart = PipelineStats.Enabled ? RenderClock.NowTicks : 0L;
            _layout = WorkspaceLayout.ComputeBounds(Workspace, ActiveArea);
            _quadTree = _layout.QuadTree;
            double layoutMs = PipelineStats.Enabled ? RenderClock.ToMilliseconds(RenderClock.NowTicks - layoutStart) : 0d;

            // The unfiltered list is kept for the static bounds snapshot at the end; only the
            // filtered list is synced and diffed.
            var allFocusesAndScenes = Workspace.GetAllItems().ToList();
            _focusesById = Workspace.FocusesById();
            _backgroundLaneIds.Clear();
            _backgroundFocusIds.Clear();
            _backgroundSceneIds.Clear();
            // Walks background lanes down to scenes so background membership can be checked by raw
            // Guid.
            foreach (var lane in Workspace.BackgroundLanes.Items)
            {
                _backgroundLaneIds.Add(lane.Id.Value);
                foreach (var focus in lane.Focuses.Items)
                {
                    _backgroundFocusIds.Add(focus.Id.Value);
                    foreach (var scene in focus.Scenes.Items)
                    {
                        _backgroundSceneIds.Add(scene.Id.Value);
                    }
                }
            }

            var contentItems = allFocusesAndScenes.Where(IsActiveAreaContent).ToList();
            _binnedSceneDataIds.Clear();
            // Skipped when no recycle bin is set, which leaves the binned-id set empty.
            if (LibraryRecycleBin is { } workspaceBin)
            {
                foreach (var id in RecycledSceneDataScan.AllSceneData(workspaceBin))
                {
                    _binnedSceneDataIds.Add(id.Id.Value);
                }
            }

            var placements = new List<ItemPlacement>();
            var contentUpdates = new List<ContentUpdateMsg>();
            _nextPlacementGeometry.Clear();
            // Reconcile pass: entries not synced in this batch are evicted when the pass disposes
            long pmStart = PipelineStats.Enabled ? RenderClock.NowTicks : 0L;
            // The using covers only the foreach, so the batch is disposed as soon as the last item
            // has been synced.
            using (var pass = _pictureStore.BeginBatch())
            foreach (var item in contentItems)
            {
                if (item is WorkspaceScene scene)
                {
                    var result = SyncScene(scene);
                    placements.Add(result.Placement);
                    // Content messages go out only for pictures the store re-recorded; unchanged
                    // items add just their placement.
                    if (result.Rerecorded)
                    {
                        contentUpdates.Add(new ContentUpdateMsg(
                            scene.Id.Value,
                            result.Placement.Picture,
                            result.Placement.Version,
                            result.Placement.Text,
                            result.Placement.SummaryText,
                            result.Placement.Outline));
                    }

                    continue;
                }

                if (item is Elvoro.AppDomain.Workspace.Managers.Focus focus)
                {
                    var result = SyncFocus(focus);
                    placements.Add(result.Placement);
                    if (result.Rerecorded)
                    {
                        // Focuses send a null outline, unlike scenes.
                        contentUpdates.Add(new ContentUpdateMsg(
                            focus.Id.Value,
                            result.Placement.Picture,
                            result.Placement.Version,
                            result.Placement.Text,
                            result.Placement.SummaryText,
                            null));
                    }
                }
            }

            double pmMs = PipelineStats.Enabled ? RenderClock.ToMilliseconds(RenderClock.NowTicks - pmStart) : 0d;

            var nowTicks = RenderClock.NowTicks;
            var geometryChanged = HasGeometryChange(entrances, contentItems);
            var hasActiveRecipes = _recipeMirror.HasActive(nowTicks);
            // When geometry is unchanged and transitions are still playing, only content messages
            // are sent, and placements, recipes and connector snapshots stay as they were, so
            // running animations are not restarted.
            if (!geometryChanged && hasActiveRecipes)
            {
                // Content-only resync while transitions are playing: restyle the items without re-sending the frame geometry
                foreach (var content in contentUpdates)
                {
                    _contentVisual?.Send(content);
                }

                RecordBatchStats(batchStartTicks, layoutMs, pmMs, 0d);
                return;
            }

            // Runs while the mirror still holds the previous batch's recipes, before the clear
            // below.
            SnapInterruptedItemsCompositor(nowTicks, contentItems);
            _recipeMirror.Clear();

            // Transition recipes travel with the layout batch
            var batchRecipes = new List<TransitionRecipe>();
            if (animate)
            {
                // Recipes come only from animated batches; otherwise the layout batch carries an
                // empty recipe list and items jump.
                BuildRecipes(entrances, nowTicks, batchRecipes, contentItems, CurveKind.Reveal);
            }

            var geometryStart = PipelineStats.Enabled ? RenderClock.NowTicks : 0L;
            var frameGeometry = BuildFrameGeometry();
            double geometryMs = PipelineStats.Enabled ? RenderClock.ToMilliseconds(RenderClock.NowTicks - geometryStart) : 0d;

            var currentConnectorIds = new HashSet<Guid>();
            _nextConnectorAnchors.Clear();
            // Each connector's signature is compared with the previous batch to decide whether it
            // is new or changed, and whether its reason card should animate.
            for (var connectorIndex = 0; connectorIndex < frameGeometry.Connectors.Count; connectorIndex++)
            {
                var connector = frameGeometry.Connectors[connectorIndex];
                var signature = ConnectorGeometrySignatureOf(connector);
                _nextConnectorAnchors[connector.ConnectionId] = signature;
                ConnectorGeometrySignature prior = default;
                // Without a snapshot, matched is false and prior stays default.
                var matched = _hasConnectorAnchorSnapshot
                    && _knownConnectorAnchors.TryGetValue(connector.ConnectionId, out prior);
                // New connectors (no prior entry) and changed ones join the reveal set, but only
                // once a snapshot exists.
                if (_hasConnectorAnchorSnapshot && (!matched || prior != signature))
                {
                    currentConnectorIds.Add(connector.ConnectionId);
                }

                if (animate)
                {
                    // An explicit entrance takes precedence; continue skips the slide below, so a
                    // connector never gets both recipes.
                    if (CardEntranceOf(entrances, connector.ConnectionId) is { } entrance)
                    {
                        // From and to are both the current card position, so any motion or fade
                        // comes from the planner's handling of the entrance.
                        var plan = TransitionPlanner.Plan(signature.ReasonCard, signature.ReasonCard,
                            entrance, CurveKind.Reveal);
                        batchRecipes.Add(TransitionRecipe.Create(
                            connector.ConnectionId, plan.From, plan.To, plan.Fade,
                            nowTicks + RenderClock.FromMilliseconds(plan.DelayMs),
                            RenderClock.FromMilliseconds(plan.DurationMs), CurveKind.Reveal, 0));
                        continue;
                    }
                }

                // For example, a card that moved from (100,40) to (160,40) slides between them
                // over 360 ms, starting now, with no fade.
                if (animate && matched && prior.ReasonCard != signature.ReasonCard)
                {
                    // The Reason card slides between its old and new position
                    batchRecipes.Add(TransitionRecipe.Create(
                        connector.ConnectionId, prior.ReasonCard, signature.ReasonCard,
                        false, nowTicks, RenderClock.FromMilliseconds(360), CurveKind.Reveal, 0));
                }
            }

            // Replaces the snapshot wholesale, so connectors missing from this batch drop out and
            // read as new if they return.
            _knownConnectorAnchors.Clear();
            foreach (var entry in _nextConnectorAnchors)
            {
                _knownConnectorAnchors[entry.Key] = entry.Value;
            }

            _hasConnectorAnchorSnapshot = true;

            // Reveal starts once every recipe in the batch has ended; with now at 1000 and a
            // recipe starting at 1000 lasting 400 ticks, it starts at 1400 and runs for 260 ms.
            if (currentConnectorIds.Count > 0)
            {
                long revealStart = nowTicks;
                for (var recipeIndex = 0; recipeIndex < batchRecipes.Count; recipeIndex++)
                {
                    revealStart = Math.Max(revealStart, batchRecipes[recipeIndex].StartTicks + batchRecipes[recipeIndex].DurationTicks);
                }

                // The with expression copies the geometry and replaces only the reveal spec.
                frameGeometry = frameGeometry with
                {
                    ConnectorReveal = new ConnectorRevealSpec(
                        revealStart,
                        RenderClock.FromMilliseconds(260),
                        currentConnectorIds.ToList())
                };
            }

            LastConnectorRevealForTests = frameGeometry.ConnectorReveal;
            LastFrameGeometryForTests = frameGeometry;

            // Gets the unfiltered item list, unlike the sync loop.
            CommitStaticBoundsAndLayoutSnapshot(allFocusesAndScenes);

            // The palette snapshot goes ahead of the layout batch, followed by the connector
            // selection, hover and trace effects.
            _contentVisual?.Send(new WorkspacePaletteMsg(_snapshot));
            _contentVisual?.Send(new LayoutBatchMsg(placements, batchRecipes,
                ++_batchStamp, frameGeometry));
            _contentVisual?.Send(new ConnectorSelectionMsg(_selectedConnectionId?.Value));
            CommitPlacementGeometrySnapshot();
            SendCompositorHover();
            SendTraceEffects();
            // The pulse is kicked only when this batch produced recipes.
            if (batchRecipes.Count > 0)
            {
                KickHoverPulse();
            }

            RecordBatchStats(batchStartTicks, layoutMs, pmMs, geometryMs);
        }

        /// <summary>
        /// Gives null when the map is null or has no entry for the connection.
        /// </summary>
        static Entrance? CardEntranceOf(
            IReadOnlyDictionary<Guid, Entrance>? entrances, Guid connectionId)
            => entrances != null && entrances.TryGetValue(connectionId, out var entrance)
                ? entrance
                : null;

        /// <summary>
        /// A change in reason card position, port or reason makes the signatures unequal.
        /// </summary>
        ConnectorGeometrySignature ConnectorGeometrySignatureOf(ConnectorSpec connector)
            => new(connector.Path.ReasonCardWorld, connector.Path.Port, connector.Reason);

        void RecordBatchStats(long startTicks, double layoutMs = 0, double syncMs = 0, double geometryMs = 0)
        {
            // When stats are off this returns at once, so callers can pass zero timings freely.
            if (!PipelineStats.Enabled)
            {
                return;
            }

            PipelineStats.Workspace.RecordWorkspaceBatch(
                _pictureStore.Count,
                _pictureStore.RerecordCount,
                RenderClock.ToMilliseconds(RenderClock.NowTicks - startTicks),
                layoutMs,
                syncMs,
                geometryMs);
        }

        /// <summary>
        /// Hover, selection and drag each keep an effect spec and the object it was derived from.
        /// </summary>
        object? _hoverEffectSource;
        ItemEffectSpec _hoverEffectSpec;
        ItemEffectSpec _selectionEffectSpec;
        object? _selectionEffectSource;
        ItemEffectSpec _dragEffectSpec;
        object? _dragEffectSource;
        /// <summary>
        /// Sent whole to the compositor as the palette message on each full batch.
        /// </summary>
        WorkspacePaletteSnapshot _snapshot;
        /// <summary>
        /// Cleared on workspace reset along with the empty-slot caches.
        /// </summary>
        bool _hasEmptySlotSnapshot;
        Elvoro.AppDomain.Workspace.Managers.Focus? _connectionSource;
        ConnectionTarget _connectionTarget;
        Point _connectionPressWorld;
        Point _connectionCursorWorld;
        bool _connectionPointerCaptured;
        bool _connectionPointerMoved;
        bool _connectionPreviewRouteUnavailable;
        bool _movingConnectionSourceEndpoint;
        FocusConnectId? _retargetConnectionId;
        SourceEndpointPreview _sourceEndpointPreview;
        /// <summary>
        /// Its raw value, or null, is sent as the connector selection on each full batch.
        /// </summary>
        FocusConnectId? _selectedConnectionId;
        FocusId? _connectionValidityCacheSourceId;
        /// <summary>
        /// False until the first batch with a workspace; controls whether batches animate.
        /// </summary>
        bool _hasLoaded;
        GridIdentity? _hoveredItem;
        WorkspaceHitKind? _hoveredHitKind;
        /// <summary>
        /// Null whenever there is no workspace; otherwise replaced on every resync.
        /// </summary>
        LayoutResult? _layout;
        /// <summary>
        /// A null palette with a workspace present makes FullSync skip its resync.
        /// </summary>
        ResourceWorkspacePalette? _palette;
        Elvoro.AppDomain.Workspace.Managers.Focus? _backgroundFocusResizeTarget;
        bool _backgroundFocusResizeIsLeftEdge;
        Elvoro.VisualCore.Geometry.Rect _backgroundFocusResizeOriginRect;
        Elvoro.VisualCore.Geometry.Rect _backgroundFocusResizeGhostRect;
        int _backgroundFocusResizeNewStart;
        int _backgroundFocusResizeNewLength;
        bool _debugChromeVisible;
        ResourceWorkspacePalette? _dragChromePaletteSource;
        HoverStyle? _dragChromeStyleSource;
        IPen? _validDragChromePen;
        IPen? _invalidDragChromePen;
        IBrush? _invalidDragGhostFill;
        Elvoro.AppDomain.Workspace.Managers.Focus? _dragFocusItem;
        Lane? _dragFocusOriginLane;
        bool _dragFocusIsBackground;
        Elvoro.VisualCore.Geometry.Rect _focusDragOriginRect;
        Elvoro.VisualCore.Geometry.Rect _focusDragGhostRect;
        double _focusDragGrabOffsetWorldX;
        FocusDropTarget _lastFocusDropTarget;
        FocusId? _reasonCardSourceId;
        FocusConnectId? _reasonCardConnectionId;
        Elvoro.VisualCore.Geometry.Rect? _reasonCardInsertionSlot;
        Elvoro.AppDomain.Workspace.Managers.Focus? _dragFocus;
        SceneDropTarget _lastSceneDropTarget;
        (FocusId, int, int, SceneMoveOutcome)? _sceneSettleKey;
        HashSet<int>? _pendingBlankCellsBeforeCommit;
        FocusId? _pendingBlankFocusId;
        double _sceneDragGrabOffsetWorldX;
        double _lastSceneDragPointerWorldX;
        WorkspaceDragGeometry.HorizontalDragDirection? _sceneDragDirection;
        int _dragRangeLocalStart;
        SceneMoveOutcome _sceneDropOutcome;
        DispatcherTimer? _sceneCueAnimTimer;
        Type? _lastDrawnSceneCueKind;
        int _sceneCueGrowInFrame;
        double? _sceneSeamDisplayedX;
        double _sceneSeamSlideFromX;
        double _sceneSeamSlideToX;
        int _sceneSeamSlideFrame;
        WorkspaceDragGeometry.HoveredSlot? _resolvedHoverSlot;
        WorkspaceScene? _resizeScene;
        Elvoro.AppDomain.Workspace.Managers.Focus? _resizeFocus;
        Elvoro.VisualCore.Geometry.Rect _resizeGhostRect;
        Elvoro.VisualCore.Geometry.Rect _resizeOriginRect;
        SceneResizeHandle _resizeHandle;
        int _resizeNewLength;
        int _resizeNewStart;
        bool _dragIsFreeMoveWithinFocus;
        Timestamp? _timestampResizeTarget;
        bool _timestampResizeIsLeftEdge;
        Elvoro.VisualCore.Geometry.Rect _timestampResizeOriginRect;
        Elvoro.VisualCore.Geometry.Rect _timestampResizeGhostRect;
        int _timestampResizeSizeDelta;
        Timestamp? _timestampShiftTarget;
        Elvoro.VisualCore.Geometry.Rect _timestampShiftOriginRect;
        Elvoro.VisualCore.Geometry.Rect _timestampShiftGhostRect;
        double? _timestampShiftInsertionWorldX;
        int _timestampShiftDropIndex;
        FocusConnectId? _hoveredConnectionId;
        bool _hoverSuppressed;
        WorkspaceSceneId? _keyboardFocusedSceneId;
        Elvoro.VisualCore.Geometry.Rect? _keyboardEmptySlotBounds;
        long? _hoverQuietDeadlineArmedAtTicks;
        double _hoverQuietDeadlineAnchorWorldX;
        double _hoverQuietDeadlineAnchorWorldY;
        WorkspacePlacementTool _placementTool;
        PlacementPreview _placementPreview;
        bool _isRemoveRegion;
        bool _removeRegionIsBackground;
        Point _removeRegionStartWorld;
        Point _removeRegionCurrentWorld;
        (int, int)? _removeSelection;
        bool _hasPersistedItemRegion;
        (WorkspaceScene Scene, SceneResizeHandle Handle)? _retainedSceneResizeReveal;
        HoverStyle? _resizeHandleStyleSource;
        IBrush? _resizeHandleFillBrush;
        IPen? _resizeHandlePen;
        bool _isTimestampSelectionContour;
        Point _timestampSelectionStartWorld;
        Point _timestampSelectionCurrentWorld;
        WorkspaceTimestampArea _timestampSelectionArea;

        void KickHoverPulse()
        {
            if (!CompositorActive)
            {
                return;
            }

            // Created once and then only kicked again, so repeated batches share one pulse.
            _hoverPulse ??= CreateHoverPulse();
            _hoverPulse.Kick();
        }

        RecipePulse CreateHoverPulse()
        {
            // The pulse takes the mirror's HasActive check and RecipeFrame as its per-frame
            // callback.
            var pulse = new RecipePulse(
                _recipeMirror.HasActive,
                RecipeFrame);
            pulse.AttachScheduler(tick =>
            {
                // The scheduler returns false when this element has no composition visual or
                // compositor, and true after requesting an update for the tick.
                var compositor = ElementComposition.GetElementVisual(this)?.Compositor;
                if (compositor is null)
                {
                    return false;
                }
                compositor.RequestCompositionUpdate(tick);
                return true;
            });

            return pulse;
        }

        void RecipeFrame()
        {
            if (!CompositorActive)
            {
                return;
            }

            // Invalidated on every frame so animated state is redrawn even without pointer input.
            InvalidateVisual();
            // Hover is recomputed only while the pointer is inside and no drag is active, so items
            // sliding under a still pointer update the hover target.
            if (!_pointerInsideCanvas || _drag.IsActive)
            {
                return;
            }

            HandleHover(_lastHoverWorldX, _lastHoverWorldY);
        }

        /// <summary>Disarms the hover quiet deadline when the camera pans.</summary>
        internal void CancelHoverQuietDeadlineForPan()
        {
            // Null is the disarmed state for the quiet deadline.
            _hoverQuietDeadlineArmedAtTicks = null;
        }

        /// <summary>Arms the camera-motion hover pulse.</summary>
        internal void ArmCameraMotionHoverSettle()
        {
            // Without a content visual there is nothing to settle, so no pulse is created.
            if (!CompositorActive)
            {
                return;
            }

            // Created once on first use, like the hover pulse, and then only kicked again.
            _cameraMotionHoverPulse ??= CreateCameraMotionHoverPulse();
            _cameraMotionHoverPulse.Kick();
        }
    }
}
