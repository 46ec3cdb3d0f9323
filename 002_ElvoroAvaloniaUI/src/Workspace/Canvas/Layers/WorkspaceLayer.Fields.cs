using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Input;
using Avalonia.Media;
using Elvoro.AppDomain.Workspace;
using Elvoro.AppDomain.Workspace.Managers;
using Elvoro.AppDomain.Workspace.Support.Enums;
using Elvoro.AvaloniaUI.Canvas;
using Elvoro.AvaloniaUI.Canvas.Composition.Support;
using Elvoro.AvaloniaUI.Interactivity;
using Elvoro.AvaloniaUI.Workspace.Themes;
using Elvoro.Core.Ids;
using Elvoro.Core.Support.BaseClasses;
using Elvoro.Rendering.Canvas.Composition.Messages;
using Elvoro.Rendering.Canvas.Composition.Support;
using Elvoro.Rendering.Workspace.Core;
using Elvoro.VisualCore.Geometry;
using Elvoro.VisualCore.Geometry.QuadTree;
using WorkspaceScene = Elvoro.AppDomain.Workspace.Items.Scenes.Presentation.WorkspaceScene;
using Rect = Elvoro.VisualCore.Geometry.Rect;

namespace Elvoro.AvaloniaUI.Workspace.Canvas.Layers;

public sealed partial class WorkspaceLayer : CanvasLayer
{
    /// <summary>
    /// Null until a manager is bound; readers must handle the null case.
    /// </summary>
    public static readonly StyledProperty<WorkspaceManager?> WorkspaceProperty =
        AvaloniaProperty.Register<WorkspaceLayer, WorkspaceManager?>(nameof(Workspace), null);

    /// <summary>
    /// Null until a camera is bound.
    /// </summary>
    public static readonly StyledProperty<Elvoro.AvaloniaUI.Canvas.Camera?> CanvasVmProperty =
        AvaloniaProperty.Register<WorkspaceLayer, Elvoro.AvaloniaUI.Canvas.Camera?>(nameof(CanvasVm), null);

    /// <summary>
    /// Animations are on unless the binding turns them off.
    /// </summary>
    public static readonly StyledProperty<bool> AnimationsEnabledProperty =
        AvaloniaProperty.Register<WorkspaceLayer, bool>(nameof(AnimationsEnabled), true);

    /// <summary>
    /// Unset until a timestamp area is chosen.
    /// </summary>
    public static readonly StyledProperty<WorkspaceTimestampArea> ActiveAreaProperty =
        AvaloniaProperty.Register<WorkspaceLayer, WorkspaceTimestampArea>(
            nameof(ActiveArea),
            WorkspaceTimestampArea.Story);

    private readonly Dictionary<Guid, (double X, double Y)> _interruptedVelocity = new();

    /// <summary>
    /// Last rendered (render-truth) bounds per item. Lets a spring-moved item — whose
    /// DependencyProperty is left at its original value — be seen to be MOVING so it gets
    /// engulfed instead of holding still at its first bundle. Refreshed on each discrete re-publish.
    /// </summary>
    private readonly Dictionary<Guid, Rect> _knownLayoutBounds = new();
    /// <summary>
    /// Not readonly, so the map is replaced whole rather than cleared.
    /// </summary>
    private Dictionary<Guid, Focus> _focusesById = new();
    /// <summary>
    /// One zero-length array shared by every instance, so a "no effect ids" result allocates
    /// nothing.
    /// </summary>
    private static readonly Guid[] NoEffectIds = Array.Empty<Guid>();

    // The non-BTB lane/focus items that render BEHIND (z-below) BTB scenes. Rebuilt on each full
    // re-publish. Lets a discrete re-publish (which clears the engulfer under BTB scenes) re-build
    // and re-register them so they keep engulfing; see Draw/ExtendLaneFocusBelowBtbScenes.
    private readonly HashSet<Guid> _backgroundLaneIds = new();
    private readonly HashSet<Guid> _backgroundFocusIds = new();

    // Scene items published BEHIND one or more BTB scenes (bundle-break scenes occlude them).
    // Tracked so lane-internal engulfer restamps do not clear the only engulfer for that scene data.
    // Rebuilt on each full workspace render-state publish.
    private readonly HashSet<Guid> _backgroundSceneIds = new();
    private readonly HashSet<Guid> _binnedSceneDataIds = new();

    // The reconciliation baseline for connector anchors (the two farther endpoint buildings)
    // as of the last full publish. Each Draw diffs current bounds against this to locate their
    // movement, and promotes current to it. See ConnectorGeometrySignature.
    private System.Collections.Generic.Dictionary<Guid, ConnectorGeometrySignature> _knownConnectorAnchors = new();

    // Scratch map for the current Draw's connector anchor bounds, promoted into
    // _knownConnectorAnchors once reconciliation (and any full-publish reseed) is done.
    private readonly Dictionary<Guid, ConnectorGeometrySignature> _nextConnectorAnchors = new();

    // Scratch map, Draw-local: item id → its bounds, for exactly the items whose placement
    // uses REAL bounds. Rebuilt every Draw (cleared first), so it stays current across item moves.
    private readonly Dictionary<Guid, Rect> _routeFocusBounds = new();

    // Scratch buffers for the route-travel recompute. Reused every Draw rather than
    // reallocated: as routing moves to a non-CPU renderer the set of obstacles is the input the
    // renderer is handed each time, so it must be rebuilt each Draw and is never cached across them.
    private readonly List<Rect> _routeObstacles = new();
    private readonly List<Rect> _routeLaneRects = new();

    // The connector view has two dependency-truths, and the route composition reads them through
    // this single mirror model: the transition compiler places a connector in its gap, and the
    // route composition rereads those placements to draw the route. Note a movement renders even
    // where its own DependencyProperty is left at its radar value — the compiler writes the
    // animated geometry through this mirror, and reading the raw property back returned the stale
    // value, which previously blocked snap at the visibility handoff. Replayed, in order, each
    // fast Draw so the player reaches the same disposition without waiting for a discrete layout
    // pass to cover it: one source of item disposition instead of two.
    private readonly RecipeMirror _recipeMirror = new();

    // The node/shadow/base picture of every placement show draws, rebuilt from each full
    // publication and replayed on each fast Draw while the chrome host reads the live model.
    private readonly ItemPictureStore _pictureStore = new();

    // Buffers for the per-pass item bundles (selection / other focus / other scene / effect).
    // Reused every bundle rebuild rather than reallocated per pass.
    private readonly List<Guid> _selectionBuffer = new();
    /// <summary>
    /// Filled per bundle rebuild alongside _selectionBuffer.
    /// </summary>
    private readonly List<Guid> _traceFocusBuffer = new();
    private readonly List<Guid> _traceSceneBuffer = new();
    private readonly List<Guid> _dragEffectBuffer = new();

    // The empty slots the last bundle rebuild published, by focus and local space (scene slot
    // gaps and the one-window EOC diagonal). A fast Draw can flip an empty slot's occupancy with
    // no full rebuild forced (holding an item moves it off its slot): it then asks the
    // visibility bundle to migrate the slot across the two buckets, retracting it from the dim
    // set once nothing occupies the space.
    private readonly HashSet<EmptySlotKey> _knownEmptySlots = new();

    // The {left, top, width} of every item's placement geometry — its first disposition as it
    // left the radar, whatever its current position — representative of each item's subtree by
    // the transform invariant. The progress-bar transition writer reports from it while its
    // grip is held: the bundles are frozen then, and a re-shown item — shown back to where it
    // was to impersonate the rider — must not leak its returned position into that red.
    private readonly Dictionary<Guid, WorkspacePlacementGeometry> _knownPlacementGeometry = new();

    // content → word count, shared across paints. body.WordCount is O(text length) — it walks
    // the whole projection's recipe collection on every property read — and the word badge asks
    // on every paint while a spring drags the block through frames. A block's inline content
    // changes only on edit, which arrives with a new value, replaces the stale entry, and
    // recomputes; between edits the badge tracks the compose tick at memo speed. Keyed value
    // comparison rather than string identity: an edit that restores the identical text is the
    // same scene by content, and reuses its count.
    private readonly Dictionary<Guid, (string? Text, int WordCount)> _sceneWordCountCache = new();

    // Every connector the last full publication put on the snapshot, by its stable id. The fast
    // path does not read the connector snapshot — the picture store owns what paints the wake
    // of a move. But it must still shape its moved-item matching to the same set the full
    // publish shaped, or that wake's first frame hit-tests the machinery (the connector's node,
    // its ports, its shadow) as an item the move dragged (the machinery blinks, the wake
    // breaks, the shadow passes its rest...). The publication builds the registry, hands it
    // here, and each later diff and the placement apply itself read it — never the open set.
    private readonly Dictionary<Guid, ConnectorSpec> _connectorSpecsById = new();

    // The route composition of the connector layer: open-set replay and moved demand, one memo
    // from each to its hop cells, blanks, route placements and their paint groups. The fast path
    // drives it and paints what the memo holds.
    private readonly WorkspaceRouteComposeMemo _routeComposeMemo = new();

    // The same wire bytes the renderer decodes, rebuilt on each full publication so the fast
    // path touches only moved connectors instead of the whole layout set.
    private readonly List<ConnectorSpatialItem> _connectorSpatialBuildBuffer = new();
    /// <summary>
    /// Starts empty, indexed by each item's Bounds, and is swapped whole on rebuild rather than
    /// edited in place.
    /// </summary>
    private QuadTree<ConnectorSpatialItem> _connectorQuadTree =
        QuadTree<ConnectorSpatialItem>.Empty(item => item.Bounds);

    // Scratch — the empty slots and placement geometry the next publication will report.
    private readonly HashSet<EmptySlotKey> _nextEmptySlots = new();
    private readonly Dictionary<Guid, WorkspacePlacementGeometry> _nextPlacementGeometry = new();

    // Which handle of the selected connector the interaction is editing. Defaults to
    // Target (the connector head).
    private ConnectionHandleKind _selectedConnectionHandle = ConnectionHandleKind.Target;

    /// <summary>
    /// Caches, per focus and index, the validity flag and its reason, the same pair
    /// ConnectionTarget carries.
    /// </summary>
    private readonly Dictionary<(FocusId, int), (bool, string)> _connectionValidityCache = new();
    private readonly HashSet<Guid> _altHoveredIds = new();
    /// <summary>
    /// Reused across hit tests and queries so each one allocates no new list.
    /// </summary>
    private readonly List<GridIdentity> _hitTestBuffer = new();
    private readonly List<GridIdentity> _queryBuffer = new();
    /// <summary>
    /// Reused per pass to collect the focuses and scenes currently in view.
    /// </summary>
    private readonly List<Focus> _visibleFocuses = new();
    private readonly List<WorkspaceScene> _visibleScenes = new();

    /// <summary>
    /// Indexed by each item's SweptBounds, not its resting bounds. Not readonly because a rebuild
    /// replaces the whole tree. Queries against the Empty tree return nothing until the first
    /// build.
    /// </summary>
    private QuadTree<GridIdentity> _quadTree = QuadTree<GridIdentity>.Empty(item => item.SweptBounds);

    public HoverStyle HoverStyle { get; set; } = new HoverStyle();
    private readonly DragInteraction _drag = new();
    /// <summary>
    /// Before any check runs, a background focus resize counts as valid and its reason reads "not
    /// checked". The other drop and shift flags below follow the same default.
    /// </summary>
    private bool _backgroundFocusResizeIsValid = true;
    private string _backgroundFocusResizeValidationReason = "not checked";
    /// <summary>
    /// Keyed by the focus validity and workspace structural revisions.
    /// </summary>
    private readonly ValidationMemo<(int FocusValidityRevision, int WorkspaceStructuralRevision)>
        _backgroundFocusResizeValidationMemo = new();
    /// <summary>
    /// Empty rather than null until a drag supplies focuses.
    /// </summary>
    private IReadOnlyList<Focus> _dragFocusItems = Array.Empty<Focus>();
    private bool _focusDropIsValid = true;
    private string _focusDropValidationReason = "not checked";
    private readonly ValidationMemo<(bool InteractionRouteIsDetached, LaneId? DestinationLaneId, int FocusValidityRevision, int WorkspaceStructuralRevision)>
        _focusDropValidationMemo = new();
    // The reason card's candidate insertion slot (drag head) and open mouth.
    private int _reasonCardDropIndex = -1;
    /// <summary>
    /// -1 means no open gap.
    /// </summary>
    private int _reasonCardGapIndex = -1;
    private readonly List<Rect> _dragGhostRects = new();
    /// <summary>
    /// Empty rather than null, so readers can iterate without a null check.
    /// </summary>
    private IReadOnlyList<SceneSettleItemTarget> _pendingSceneSettleItems = Array.Empty<SceneSettleItemTarget>();
    private IReadOnlyList<SceneSettleBlankTarget> _lastSentSceneSettleBlanksForTests = Array.Empty<SceneSettleBlankTarget>();
    /// <summary>
    /// Each dragged scene's starting rect, keyed by scene id.
    /// </summary>
    private readonly Dictionary<WorkspaceSceneId, Rect> _dragOriginRects = new();
    private readonly List<WorkspaceScene> _dragScenes = new();
    private bool _sceneDropIsValid = true;
    private string _sceneDropValidationReason = "not checked";
    private readonly ValidationMemo<(FocusId FocusId, int SceneIndex, int? MergeIndex)> _sceneDropValidationMemo = new();
    // The scene-row drop cue, and the run factor for its just-shown gap's grow-in.
    private SceneDropCue _sceneDropCue = SceneDropCue.None.Instance;
    /// <summary>
    /// 1.0 draws the cue at full size when no grow-in is running.
    /// </summary>
    private double _sceneCueGrowInFactor = 1.0;
    private bool _resizeDropIsValid = true;
    private string _resizeValidationReason = "not checked";
    private readonly ValidationMemo<(int Frames, int WorkspaceStructuralRevision)> _resizeValidationMemo = new();
    private bool _timestampResizeIsValid = true;
    private string _timestampResizeValidationReason = "not checked";
    /// <summary>
    /// Keyed by how many frames the edge moved and which edge (start or end) is being resized.
    /// </summary>
    private readonly ValidationMemo<(int FrameDelta, bool ResizeStart)> _timestampResizeValidationMemo = new();
    private bool _timestampShiftIsValid = true;
    private string _timestampShiftValidationReason = "not checked";
    private readonly ValidationMemo<int> _timestampShiftValidationMemo = new();
    // Animation length of the add/remove height cue.
    private static readonly double SceneCueAnimDurationMs = 110.0;
    /// <summary>
    /// Frame count for the add/remove height cue at about 16 ms per frame: 110 / 16 = 6.875, which
    /// rounds to 7. Math.Max keeps the count at 1 or more, so a duration under 8 ms cannot round to
    /// zero frames.
    /// </summary>
    private static readonly int SceneCueAnimTotalFrames =
        Math.Max(1, (int)Math.Round(SceneCueAnimDurationMs / 16.0));
    /// <summary>
    /// Dash pattern of 6 units on, 3 off, with a 9-unit period, starting at offset 0. Static, so it
    /// is not allocated per draw.
    /// </summary>
    private static readonly DashStyle RemoveRegionDash = new DashStyle([6.0, 3.0], 0);
    /// <summary>
    /// One cursor shared by all layers: the west-east resize arrows shown over a scene's resizable
    /// edge.
    /// </summary>
    private static readonly Cursor SceneResizeCursor = new Cursor(StandardCursorType.SizeWestEast);
    /// <summary>
    /// Same 6-on, 3-off pattern as RemoveRegionDash, held as its own instance.
    /// </summary>
    private static readonly DashStyle TimestampSelectionDash = new DashStyle([6.0, 3.0], 0);
    /// <summary>
    /// Reused for connector hit tests, so each test allocates no new list.
    /// </summary>
    private readonly List<ConnectorSpatialItem> _connectorHitTestBuffer = new();

    public HitTestProfile Hitboxes { get; set; } = WorkspaceHitboxes.Default();
    public HitTestProfile DropHitboxes { get; set; } = WorkspaceHitboxes.DropTargets();
    /// <summary>
    /// Sets, so selecting an id twice stores it once.
    /// </summary>
    private readonly HashSet<FocusId> _selectedFocusIds = new();
    private readonly HashSet<WorkspaceSceneId> _selectedSceneIds = new();
    private readonly HashSet<TimestampId> _selectedTimestampIds = new();
    /// <summary>
    /// Placement checks keyed by target focus, insert position and focus type.
    /// </summary>
    private readonly ValidationMemo<(FocusId FocusId, int InsertIndex, FocusType Type)>
        _focusBranchPlacementMemo = new();
    private readonly ValidationMemo<(int InsertIndex, LaneId? NewLaneId)>
        _backgroundFocusPlacementMemo = new();
    /// <summary>
    /// Keyed by focus, scene index and merge index. MergeIndex here is not nullable, unlike the
    /// scene drop memo's key.
    /// </summary>
    private readonly ValidationMemo<(FocusId FocusId, int SceneIndex, int MergeIndex)>
        _sceneGapPlacementMemo = new();

    // Distance from y to the nearest vertical edge of the bounds, or 0 when y lies within them.
    internal static double VerticalDistanceOutside(Rect bounds, double y)
        => y < bounds.Top ? bounds.Top - y : (y > bounds.Bottom ? y - bounds.Bottom : 0.0);

    /// <summary>
    /// Value equality over all three fields, so a diff sees a change when the reason card, the port
    /// or only the reason text differs. The string compares by content, not identity.
    /// </summary>
    private readonly record struct ConnectorGeometrySignature(Rect ReasonCard, PointD Port, string Reason);

    /// <summary>
    /// Value equality lets the same focus and local space from two passes hash alike, so a slot is
    /// held once per set.
    /// </summary>
    private readonly record struct EmptySlotKey(Guid FocusId, int LocalSpace);

    /// <summary>
    /// A sealed record class: equality compares Bounds and Spec, and Spec's part relies on
    /// ConnectorSpec's own Equals.
    /// </summary>
    private sealed record ConnectorSpatialItem(Rect Bounds, ConnectorSpec Spec);
}
