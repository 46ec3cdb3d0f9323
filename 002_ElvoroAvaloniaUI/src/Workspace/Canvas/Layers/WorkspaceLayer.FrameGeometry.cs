/*
 * Builds the geometry the workspace layer draws each frame: placement rectangles for scenes and
 * focuses, timestamp header bands, connector routes and the empty-slot bars inside focus bodies.
 * BuildFrameGeometry branches on ActiveArea (Story or Background) to pick timestamps and lanes,
 * then routes connectors around the focus rectangles of those lanes and rebuilds a quad tree of
 * connector hitboxes. Placement geometry is staged in _nextPlacementGeometry and only becomes
 * known on CommitPlacementGeometrySnapshot. Empty-slot keys use a similar next/known pair so that
 * slots appearing for the first time can be flagged. Connection selection state and the connection
 * request events also live here.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Elvoro.AppDomain.Workspace;
using Elvoro.AppDomain.Workspace.Items.Focuses;
using Elvoro.AppDomain.Workspace.Items.Scenes.Presentation;
using Elvoro.AppDomain.Workspace.Managers;
using Elvoro.AppDomain.Workspace.Support.Enums;
using Elvoro.AvaloniaUI.Canvas;
using Elvoro.AvaloniaUI.Support;
using Elvoro.Core.Ids;
using Elvoro.Core.Support.BaseClasses;
using Elvoro.Rendering.Canvas.Composition.Messages;
using Elvoro.Rendering.Canvas.Composition.Support;
using Elvoro.Rendering.Workspace.Components;
using Elvoro.Rendering.Workspace.Core;
using Elvoro.VisualCore.Geometry;
using Elvoro.VisualCore.Geometry.QuadTree;
using Elvoro.VisualCore.Text;
using Elvoro.VisualCore.Color;

namespace Elvoro.AvaloniaUI.Workspace.Canvas.Layers;

/// <summary>Visual workspace layer.</summary>
public sealed partial class WorkspaceLayer
    : CanvasLayer
{
    private void CommitPlacementGeometrySnapshot()
    {
        // Clearing first means any id not staged since the last commit is dropped from the known
        // set.
        _knownPlacementGeometry.Clear();
        foreach (var geometry in _nextPlacementGeometry) _knownPlacementGeometry[geometry.Key] = geometry.Value;
    }

    private ItemPictureStore.SyncResult SyncFocus(Focus focus)
    {
        // The geometry is staged under the focus id so NextGeometryOf returns it instead of
        // recomputing. The fifth visual argument is true unless the workspace's root focus id
        // equals this focus's id, so it is also true when there is no workspace or no root.
        var geometry = FocusPlacementGeometry(focus.NextBounds);
        _nextPlacementGeometry[focus.Id.Value] = geometry;
        return _pictureStore.Sync(WorkspaceVisualBuilder.Focus(
            focus.Id.Value,
            geometry,
            focus.Concept,
            focus.Type == FocusType.Choice,
            Workspace?.RootFocusId is not { } rootId || rootId.Value != focus.Id.Value,
            focus.Color.BodyColor,
            _snapshot), _snapshot.FontFamily);
    }

    private bool TryNextGeometry(object item, out WorkspacePlacementGeometry geometry)
    {
        // Only scenes and focuses have placement geometry; anything else yields default and false.
        if (item is WorkspaceScene scene) { geometry = NextGeometryOf(scene); return true; }
        if (item is Focus focus) { geometry = NextGeometryOf(focus); return true; }
        geometry = default; return false;
    }

    private WorkspacePlacementGeometry NextGeometryOf(WorkspaceScene scene)
        => _nextPlacementGeometry.TryGetValue(scene.Id.Value, out var geometry)
            ? geometry
            : ScenePlacementGeometry(scene, scene.NextBounds);

    private WorkspacePlacementGeometry NextGeometryOf(Focus focus)
        => _nextPlacementGeometry.TryGetValue(focus.Id.Value, out var geometry)
            ? geometry
            : FocusPlacementGeometry(focus.NextBounds);

    private static WorkspacePlacementGeometry ScenePlacementGeometry(WorkspaceScene scene, Rect footprint)
    {
        // The footprint fills the outer two slots and the scene body fills both middle slots.
        var body = WorkspaceHitboxes.BodyOf(footprint, scene);
        return new WorkspacePlacementGeometry(footprint, body, body, footprint);
    }

    private static WorkspacePlacementGeometry FocusPlacementGeometry(Rect rect)
        => new(rect, rect, WorkspaceHitboxes.HeaderOf(rect), rect);

    private WorkspaceFrameGeometry BuildFrameGeometry()
    {
        var timestampBands = new List<TimestampBand>();
        var frameFocuses = Workspace.GetAllFocuses();
        // In Story mode each timestamp gets a header at the top of its own bounds, and word counts
        // consider all focuses.
        if (ActiveArea == WorkspaceTimestampArea.Story)
        {
            foreach (var timestamp in Workspace.Timestamps.Items)
            {
                timestampBands.Add(BuildTimestampBand(
                    timestamp,
                    TimestampHeaderRect(timestamp.NextBounds),
                    frameFocuses));
            }
        }
        else if (Workspace.BackgroundLanes.Items.Count > 0)
        {
            // Background headers share one top, 72 px above the first background lane: a lane top
            // of 500 gives headers spanning 428 to 499.
            var backgroundFocuses = Workspace.GetBackgroundFocuses();
            var backgroundBounds = Workspace.BackgroundLanes.Items[0].NextBounds;
            var backgroundHeaderTop = backgroundBounds.Top - 72;
            foreach (var timestamp in Workspace.BackgroundTimestamps.Items)
            {
                timestampBands.Add(BuildTimestampBand(
                    timestamp,
                    TimestampHeaderRectAt(timestamp.NextBounds, backgroundHeaderTop),
                    backgroundFocuses));
            }
        }

        var gapMap = _layout.GapMap;
        var connectors = new List<ConnectorRouteSpec>();
        // Connectors exist only in Story mode, so in Background mode no routes are composed and
        // the quad tree is built empty.
        if (ActiveArea == WorkspaceTimestampArea.Story)
        {
            foreach (var lane in Workspace.Lanes.Items)
            foreach (var fromFocus in lane.Focuses.Items)
            for (var outgoingIndex = 0; outgoingIndex < fromFocus.Outgoing.Items.Count; outgoingIndex++)
            {
                var connect = fromFocus.Outgoing.Items[outgoingIndex];
                // A connector whose target is not in _focusesById aborts the whole build rather
                // than being skipped.
                if (!_focusesById.TryGetValue(connect.ToId.Value, out var toFocus)) throw new InvalidOperationException("Committed connector target focus is missing.");
                // The target's merge position and the source's outgoing index and count feed fan
                // placement, and the reason card is centred at the gap where the source focus
                // ends.
                connectors.Add(BuildConnectorSpec(
                    fromFocus,
                    toFocus,
                    connect,
                    gapMap.LeftPx(connect.MergeIndexIn(toFocus)),
                    outgoingIndex,
                    fromFocus.Outgoing.Items.Count,
                    _snapshot,
                    gapMap.ReasonCardCenterPx(fromFocus.Start + fromFocus.Length, fromFocus.Outgoing.Items.Count)));
            }
        }

        var bodies = new List<FocusBodySpec>();
        _nextEmptySlots.Clear();
        var bodyLanes = ActiveArea == WorkspaceTimestampArea.Background ? Workspace.BackgroundLanes.Items : Workspace.Lanes.Items;
        foreach (var lane in bodyLanes)
        foreach (var focus in lane.Focuses.Items)
        {
            var geometry = focus.NextBounds;
            // Slot bars sit 32 px above the focus bottom and are 17 px tall; a bottom of 200 gives
            // a bar from 151 to 168.
            var slotTop = geometry.Bottom - 32;
            var slotBarTop = slotTop - 18 + 1;
            var emptySlots = new List<EmptySlotBarSpec>();
            var slotHitboxes = new List<Rect>();
            // Walks the focus in 16-unit spaces; Start 32 and Length 48 visit 32, 48 and 64. Every
            // space gets a full-height hitbox, and only unoccupied ones also get a bar.
            for (var space = focus.Start; space < focus.Start + focus.Length; space += 16)
            {
                slotHitboxes.Add(new Rect(gapMap.LeftPx(space), geometry.Top, gapMap.RightInclusivePx(space + 16), geometry.Bottom));
                if (IsSpaceOccupied(focus, space)) continue;
                var slot = new Rect(gapMap.LeftPx(space), slotBarTop, gapMap.RightInclusivePx(space + 16), slotTop);
                // The key stores the offset from the focus start, so a focus that moves keeps the
                // same slot keys.
                var key = new EmptySlotKey(focus.Id.Value, space - focus.Start);
                _nextEmptySlots.Add(key);
                // A slot is marked new only after a first snapshot exists and if it was absent
                // from the previous frame.
                emptySlots.Add(new EmptySlotBarSpec(slot, _hasEmptySlotSnapshot && !_knownEmptySlots.Contains(key)));
            }

            // Both lists are empty only when the focus length is zero or negative, since every
            // visited space adds a hitbox.
            if (emptySlots.Count == 0 && slotHitboxes.Count == 0) continue;
            RgbaColor bodyColor;
            // An unparseable body colour leaves the accent null.
            RgbaColor? accentColor = Elvoro.VisualCore.Color.RgbaColor.TryParse(focus.Color.BodyColor, out bodyColor) ? bodyColor : null;
            bodies.Add(new FocusBodySpec(focus.Id.Value, emptySlots, slotHitboxes, accentColor));
        }

        // The current frame's slot keys become the known set, for comparison on the next build.
        _knownEmptySlots.Clear();
        foreach (var slot in _nextEmptySlots) _knownEmptySlots.Add(slot);
        _hasEmptySlotSnapshot = true;

        var polyConnectors = WorkspaceVisualBuilder.WithTargetFanPositions(connectors);
        // Reused buffers, cleared before each build, so their contents are valid only until the
        // next frame.
        var focusBoundsById = _routeFocusBounds;
        var obstacles = _routeObstacles;
        var laneRects = _routeLaneRects;
        focusBoundsById.Clear();
        obstacles.Clear();
        laneRects.Clear();
        // Obstacles and lane rectangles come from the active area's lanes only.
        foreach (var lane in bodyLanes)
        {
            laneRects.Add(lane.NextBounds);
            foreach (var focus in lane.Focuses.Items)
            {
                focusBoundsById[focus.Id.Value] = focus.NextBounds;
                obstacles.Add(focus.NextBounds);
            }
        }
        var composedConnectors = _routeComposeMemo.ComposeRoutes(
            polyConnectors,
            focusBoundsById,
            obstacles,
            laneRects);
        _connectorSpecsById.Clear();
        _connectorSpatialBuildBuffer.Clear();
        // Each route is indexed by connection id, and its hitbox spans the swept bounds of both
        // end focuses plus the route.
        foreach (var spec in composedConnectors)
        {
            _connectorSpecsById[spec.ConnectionId] = spec;
            var from = _focusesById[spec.FromId];
            var to = _focusesById[spec.ToId];
            var hitbox = ReasonCardGeometry.ConnectorBounds(from.SweptBounds, to.SweptBounds, spec);
            _connectorSpatialBuildBuffer.Add(new ConnectorSpatialItem(hitbox, spec));
        }
        // The tree is rebuilt from scratch each frame, with at most 16 items per node and 8
        // levels.
        _connectorQuadTree = QuadTree<ConnectorSpatialItem>.Build(
            _connectorSpatialBuildBuffer,
            static item => item.Bounds,
            maxItemsPerNode: 16,
            maxDepth: 8);

        return new WorkspaceFrameGeometry(timestampBands, composedConnectors, bodies);
    }

    private TimestampBand BuildTimestampBand(
        Timestamp timestamp,
        Rect header,
        IReadOnlyList<Focus> areaFocuses)
    {
        var label = timestamp.Text;
        if (ShowWorkspaceWordCounts)
        {
            // The area is taken from the timestamp's own membership rather than from ActiveArea.
            var sceneArea = Workspace.BackgroundTimestamps.Contains(timestamp.Id.Value)
                ? WorkspaceTimestampArea.Background
                : WorkspaceTimestampArea.Story;
            // DistinctBy makes scene data that appears in several spans count once.
            var wordCount = Workspace.GetScenesInTimestampSpan(timestamp, sceneArea, areaFocuses)
                .Select(scene => scene.Scene.Data)
                .DistinctBy(sceneData => sceneData.Id)
                .Sum(CachedWordCount);
            // A blank timestamp label shows only the count; otherwise the count follows the text
            // after a separator.
            label = string.IsNullOrWhiteSpace(timestamp.Text)
                ? FormatWordCount(wordCount)
                : timestamp.Text + "  ·  " + FormatWordCount(wordCount);
        }

        return WorkspaceVisualBuilder.Timestamp(
            timestamp.Id.Value,
            header,
            label,
            timestamp.Color.BodyColor,
            _snapshot);
    }

    private static string FormatWordCount(int wordCount)
        => wordCount == 1 ? "1 word" : $"{wordCount:N0} words";

    private int CachedWordCount(Elvoro.AppDomain.Workspace.Items.Scenes.Data.SceneData sceneData)
    {
        var text = sceneData.Draft.Text;
        // A hit needs the very same string instance. A new string with equal content is recounted,
        // and the entry is then replaced.
        if (_sceneWordCountCache.TryGetValue(sceneData.Id.Value, out var cached) && ReferenceEquals(cached.Text, text))
            return cached.WordCount;
        var wordCount = WordCounter.Count(text);
        _sceneWordCountCache[sceneData.Id.Value] = (text, wordCount);
        return wordCount;
    }

    private bool IsBackgroundContent(GridIdentity item)
    {
        // With no workspace, or for any other item type, nothing counts as background.
        if (Workspace is null) return false;
        if (item is Timestamp timestamp) return Workspace.BackgroundTimestamps.Contains(timestamp.Id.Value);
        if (item is Lane lane) return _backgroundLaneIds.Contains(lane.Id.Value);
        if (item is Focus focus) return _backgroundFocusIds.Contains(focus.Id.Value);
        return item is WorkspaceScene scene && _backgroundSceneIds.Contains(scene.Id.Value);
    }

    private bool IsActiveAreaContent(GridIdentity item)
        => IsBackgroundContent(item) == (ActiveArea == WorkspaceTimestampArea.Background);

    internal static Rect TimestampHeaderRect(Rect timestampBounds)
        => TimestampHeaderRectAt(timestampBounds, timestampBounds.Top);

    private static Rect TimestampHeaderRectAt(Rect timestampBounds, int top)
        => timestampBounds == default
            ? default
            : new Rect(
                timestampBounds.Left,
                top,
                timestampBounds.Right,
                top + 72 - 1);

    private static bool IsSpaceOccupied(Focus focus, int space)
    {
        foreach (var scene in focus.Scenes.Items)
        {
            var sceneStart = focus.Start + scene.Start;
            // A space counts as occupied if any scene, placed relative to the focus start, covers
            // any of its 16 units.
            if (WorkspaceGeometry.OccupiesSpace(sceneStart, scene.Length, space, 16)) return true;
        }
        return false;
    }

    public event Action<Focus, Focus, int>? FocusConnectionRequested;
    public event Action<FocusConnect, Focus, int>? FocusConnectionMoveRequested;
    public event Action<FocusConnect, int>? FocusConnectionSourceMoveRequested;

    public FocusConnectId? SelectedConnectionId => _selectedConnectionId;

    public void SelectConnection(FocusConnectId? connectionId)
    {
        // Reselecting the same id does nothing. A new selection resets the active handle to
        // Target, tells the content visual and forces a redraw.
        if (_selectedConnectionId == connectionId) return;
        _selectedConnectionId = connectionId;
        _selectedConnectionHandle = ConnectionHandleKind.Target;
        _contentVisual?.Send(new ConnectorSelectionMsg(connectionId?.Value));
        InvalidateVisual();
    }

    internal (FocusConnect Connection, bool IsSource)? SelectedConnectionHandle()
    {
        // Returns null when nothing is selected or when the selected connection can no longer be
        // found in the workspace.
        if (_selectedConnectionId is not { } id ||
            Workspace?.FindConnect(id) is not { } connection) return null;
        return (connection, _selectedConnectionHandle == ConnectionHandleKind.Source);
    }

    public event Action<string>? FocusConnectionFeedbackRequested;
    public event Action? FocusConnectionCanceled;

}
