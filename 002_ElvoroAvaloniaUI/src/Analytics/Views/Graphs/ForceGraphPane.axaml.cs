using System;
using System.Collections.Generic;
using System.ComponentModel;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using Elvoro.AvaloniaUI.Analytics.Canvas;
using Elvoro.AvaloniaUI.Analytics.Canvas.Composition.Charts;
using Elvoro.AvaloniaUI.Analytics.Canvas.Composition.Messages;
using Elvoro.AvaloniaUI.Analytics.Canvas.Composition.Support;
using Elvoro.AvaloniaUI.Analytics.ViewModels.Graph;
using Elvoro.AvaloniaUI.Canvas;
using Elvoro.AvaloniaUI.Shared.Media;
using Elvoro.Rendering.Canvas.Composition.Support;
using Elvoro.VisualCore.Color;
using Elvoro.VisualCore.Geometry;
using Elvoro.VisualCore.Graph;

namespace Elvoro.AvaloniaUI.Analytics.Views.Graphs;

/// <summary>
/// The node-link graph pane.
///
/// The force-directed layout lives in a dedicated render worker that owns the simulation and
/// publishes positions back here. What this control keeps is only what needs Avalonia input:
/// hit testing against the published positions, which are copied into the mirror below, and
/// forwarding drags, clicks and camera fits.
/// </summary>
// Every streamed event for this worker carries a revision tag, and it advances on each topology
// change. A publish or a layout-settled mark can cross the dispatcher while a pane is switching
// between two graphs, and is then work for the graph that is already gone; the pane refuses it.
public sealed partial class ForceGraphPane : ChartPaneControl<GraphPaneViewModel>
{
    private static readonly ItemEffectSpec HoverSpec = new(
        ScaleFromCenter: 1f, ItemOpacity: 1f, Overlay: null, BorderColor: RgbaColorAdapter.ToRgbaColor(Avalonia.Media.Colors.White), BorderFill: null,
        BorderWidth: 2d, CornerRadius: 999d);

    private static readonly GraphStepperSettings StepperSettings = AnalyticsGraphDefaults.BuildStepperSettings();

    private readonly GraphPositionMirror _mirror;
    private readonly GraphPauseSignal _pauseSignal;
    private readonly GraphSettleSignal _settleSignal;
    // The warm-start cache refuses a body once the worker has moved on. Its target is swapped with
    // the view model, so a publish queued during a graph switch names the graph it belongs to.
    private readonly WarmStartCacheTarget _warmStartCacheTarget;
    private readonly List<double> _nodeRadii = new();
    // The last completed body, and the layout-trust facts it carried. Cached before it is sent on.
    private GraphPresentation? _activePresentation;
    // Advances on every change of topology. A publish or a settle mark that lands after a
    // graph switch names the previous graph and is refused.
    private long _topologyRevision;
    // Set when the current body still needs to be framed once its layout settles.
    private bool _settleFitPending;
    // Set once the worker reports layout-settled, or when the body arrives already settled.
    private bool _layoutSettled;
    private int _hoverOrdinal = -1;
    private int _pressOrdinal = -1;

    // A node drag is preceded by a left button DOWN on a node. Once the pointer has moved past the
    // click threshold the interaction is a drag, which reheats the simulation so connected links
    // follow; otherwise a simple click performs the node's registered action.
    private bool _dragConfirmed;

    public ForceGraphPane() : base(CreateModelFactory(out var mirror, out var pauseSignal, out var settleSignal, out var warmStartCacheTarget), true)
    {
        InitializeComponent();

        // The worker's publishes, pauses and settle marks reach the same mirror, signals and
        // warm-start target the pane reads; a settle mark frames the body.
        _mirror = mirror;
        _pauseSignal = pauseSignal;
        _settleSignal = settleSignal;
        _warmStartCacheTarget = warmStartCacheTarget;
        _settleSignal.Settled = OnLayoutSettled;
        ComposeChartLayers(RootCanvas!);
    }


    /// <summary>
    /// Publish closures name the view model they were produced for; a pane switching between graphs
    /// can hand over a publish meant for the previous one. Each closure is dispatched by the worker
    /// that is still running when it crosses the thread boundary, so the work must name the model
    /// it was built for and be refused once the pane has torn that model down.
    /// </summary>
    private static Func<ChartFrameModelBase> CreateModelFactory(out GraphPositionMirror mirror, out GraphPauseSignal pauseSignal, out GraphSettleSignal settleSignal, out WarmStartCacheTarget warmStartCacheTarget)
    {
        var localMirror = new GraphPositionMirror();
        var localPause = new GraphPauseSignal();
        var localSettle = new GraphSettleSignal();
        var localWarmStartCacheTarget = new WarmStartCacheTarget();
        mirror = localMirror;
        pauseSignal = localPause;
        settleSignal = localSettle;
        warmStartCacheTarget = localWarmStartCacheTarget;
        return () => new ForceGraph
        {
            PositionsPublished = (revision, positions) =>
            {
                Dispatcher.UIThread.Post(() =>
                {
                    // Events carry the revision they were produced under. Anything tagged with an
                    // older revision belongs to a body that has since been replaced or detached,
                    // so it is dropped before the mirror is touched.
                    if (localWarmStartCacheTarget.Revision != revision)
                    {
                        return;
                    }

                    // The mirror is updated before the cache, so hit tests and the warm-start
                    // cache see the same positions for this publish.
                    localMirror.ReplaceAll(positions);
                    // Both must be set. After a detach or an empty body one of them is null, and
                    // the publish only refreshes the mirror.
                    if (localWarmStartCacheTarget.ViewModel is { } viewModel && localWarmStartCacheTarget.Presentation is { } presentation)
                    {
                        viewModel.CachePublishedPositions(presentation, positions);
                    }
                });
            },
            LabelBoundsPublished = (revision, bounds) =>
            {
                Dispatcher.UIThread.Post(() =>
                {
                    if (localWarmStartCacheTarget.Revision == revision)
                    {
                        localMirror.ReplaceLabelBounds(bounds);
                    }
                });
            },
            LayoutSettled = revision =>
            {
                Dispatcher.UIThread.Post(() =>
                {
                    if (localWarmStartCacheTarget.Revision == revision)
                    {
                        localSettle.Update();
                    }
                });
            },
            PhysicsPausedChanged = (revision, paused) =>
            {
                Dispatcher.UIThread.Post(() =>
                {
                    if (localWarmStartCacheTarget.Revision != revision)
                    {
                        return;
                    }

                    localPause.Update(paused);
                    // A pause counts as settled too, so a layout the worker stops early still
                    // reaches the settle path.
                    if (paused)
                    {
                        localSettle.Update();
                    }
                });
            },
        };
    }

    private void BuildLayers()
    {
        var root = this.FindControl<Avalonia.Controls.Canvas>("RootCanvas")!;
        ComposeChartLayers(root);
    }

    // Attach wires the pane's input to the new view model and requests a full sync, which sends
    // the first body down.
    protected override void OnViewModelAttached(GraphPaneViewModel vm)
    {
        _warmStartCacheTarget.ViewModel = vm;
        PushCamera(vm.Camera);

        // Node dragging runs through the content layer's capture model rather than the canvas's
        // drag state machine, so a press on a node moves the node instead of panning the chart.
        ContentLayer.CapturedMove = OnDragMove;
        ContentLayer.CapturedRelease = OnDragReleased;
        ContentLayer.Click = OnNodeClicked;
        ContentLayer.DragStarted = OnDragStarted;
        Hover = OnHover;
        ContentVisual.FullSync = () => RefreshCompositor(vm);

        CameraOverlay.ViewCommands = StandardViewCommands(FitToContent);

        ContentVisual.RequestFullSync();
    }

    protected override void OnViewModelDetached(GraphPaneViewModel vm)
    {
        // Invalidate the warm-start target before ownership disappears. A publish that survived
        // its thread hop after this point belongs to a topology the pane has already replaced.
        _warmStartCacheTarget.Revision = ++_topologyRevision;
        _warmStartCacheTarget.ViewModel = null;
        _warmStartCacheTarget.Presentation = null;

        ContentLayer.CapturedMove = null;
        ContentLayer.CapturedRelease = null;
        ContentLayer.Click = null;
        ContentLayer.DragStarted = null;
        Hover = null;
        ContentVisual.FullSync = null;
        CameraOverlay.ViewCommands = null;
        // Press and hover ordinals refer to the old body's node slots and are meaningless for the
        // next one.
        _pressOrdinal = -1;
        _hoverOrdinal = -1;
        _dragConfirmed = false;
        _settleFitPending = false;
        _layoutSettled = false;
        _activePresentation = null;
        Cursor = Cursor.Default;
    }

    protected override void OnViewModelPropertyChanged(PropertyChangedEventArgs e)
    {
        if (PaneViewModel is GraphPaneViewModel vm)
        {
            RefreshCompositor(vm);
        }
    }

    protected override void OnCameraChanged()
    {
        TryApplySettleFit();
    }

    protected override void OnWheelZoom()
    {
        AbandonSettleFit();
    }

    protected override void OnPanCaptureBegin()
    {
        AbandonSettleFit();
        base.OnPanCaptureBegin();
    }

    private void RefreshCompositor(GraphPaneViewModel vm)
    {
        // The net effect is a single increment. Every body, including an empty one, gets a fresh
        // revision.
        _topologyRevision = ++_topologyRevision;
        var revision = _topologyRevision;
        // The target takes the new revision before the topology is sent. Events the worker emits
        // for the previous body then arrive with a stale tag and are refused.
        _warmStartCacheTarget.Revision = revision;

        _nodeRadii.Clear();

        var presentation = vm.GraphPresentation;
        // A null presentation and one with zero nodes are treated alike. An empty topology is
        // still sent with the new revision so the worker drops the previous body.
        if (presentation is null || presentation.Nodes is not { Length: > 0 })
        {
            _warmStartCacheTarget.Presentation = null;
            _activePresentation = null;
            _settleFitPending = false;
            _layoutSettled = false;
            // The graph needs its settings before any topology, the empty one included.
            ContentVisual.Send(new GraphSettingsMsg(vm.BuildSimulationSettings(), StepperSettings, vm.CurrentSettings.AnimateLinksGraphLayout));
            ContentVisual.Send(new GraphTopologyMsg(
                Array.Empty<PointD>(), Array.Empty<GraphNodeSpec>(), Array.Empty<GraphEdgeSpec>(), false, false, false, revision));
            // With a count of zero, any current hover is cleared.
            ClearStaleHover(0);
            return;
        }

        _activePresentation = presentation;
        _warmStartCacheTarget.Presentation = presentation;

        var nodes = presentation.Nodes;
        var edges = presentation.Edges;
        var labels = presentation.Labels;
        var colorHexes = presentation.ColorHexes;
        var halos = presentation.Halos;
        var signedEdges = presentation.SignedEdges;
        var palette = CreatePaletteMessage();
        var nodeInputs = new ForceGraphNodeInput[nodes.Length];
        for (var i = 0; i < nodes.Length; i++)
        {
            // The per-node arrays may be shorter than Nodes or absent. Missing entries fall back
            // to an empty label, the palette's node colour and a zero halo. A hex that fails to
            // parse uses the tag fallback colour.
            var label = labels is not null && i < labels.Length ? labels[i] : string.Empty;
            var color = colorHexes is not null && i < colorHexes.Length
                ? RgbaColor.ParseOr(colorHexes[i], palette.TagFallback)
                : palette.GraphNode;
            var halo = halos is not null && i < halos.Length ? halos[i] : 0d;
            nodeInputs[i] = new ForceGraphNodeInput(nodes[i], label, color, halo);
        }

        // The whole first frame -- dots, label texts, link-edge geometry -- is built once per body
        // rather than once per node. See ForceGraphBatchBuilder.
        var batch = ForceGraphBatchBuilder.Build(nodeInputs, edges, new ForceGraphBatchOptions(
            palette,
            signedEdges,
            vm.UsesProminentLinkEdges,
            vm.CurrentSettings.GraphEdgeWeightGamma));
        // _nodeRadii is indexed by node ordinal, the same index the mirror, the pin messages and
        // the click handler use.
        foreach (var node in batch.Topology.Nodes)
        {
            _nodeRadii.Add(node.Radius);
        }

        // Settle-fit is a local judgement about whether the current camera still holds a body
        // that was never framed. Communicate the exact state; a fresh body may still let the
        // renderer freeze it after its seed frames, and later camera movement belongs to the user.
        var needsSettleFit = vm.NeedsSettleFit(presentation);
        var warmStart = presentation.WarmStart || vm.HasFullyWarmedPositions;
        var alreadySettled = vm.IsPresentationSettled(presentation);

        // The mirror is seeded before the body is sent, so hit testing and fitting work before the
        // worker's first publish arrives.
        _mirror.ReplaceAll(batch.Topology.SeedPositions);

        // Tuning first, then the body it shapes.
        ContentVisual.Send(new GraphSettingsMsg(vm.BuildSimulationSettings(), StepperSettings, vm.CurrentSettings.AnimateLinksGraphLayout));
        ContentVisual.Send(batch.Topology with { WarmStart = warmStart, AlreadySettled = alreadySettled, Revision = revision });
        // The flags are set only after the send. If the body arrived already settled, the fit can
        // run right away in TryApplySettleFit.
        _settleFitPending = needsSettleFit;
        _layoutSettled = alreadySettled;
        TryApplySettleFit();

        // Pass the new node count so a hover index past the end is dropped. A hover of 7 with 5
        // nodes is cleared; a hover of 3 is kept.
        ClearStaleHover(nodes.Length);
    }

    // A body can arrive after the drawn population has shrunk, and a hover outcome on the
    // gone node would ring whatever is now at that slot. Clear it.
    private void ClearStaleHover(int nodeCount)
    {
        // This returns when there is no hover or the hovered slot still exists.
        if (_hoverOrdinal < 0 || _hoverOrdinal < nodeCount)
        {
            return;
        }

        _hoverOrdinal = -1;
        Cursor = Cursor.Default;
        ContentVisual.Send(new ChartEffectsMsg("hover", null, null));
    }

    // Hit testing runs against the worker's almost-current positions. Disc containment decides
    // where a hover or press may land; when no disc contains the point, a visible node label
    // can claim it.
    private int HitTestNode(double worldX, double worldY)
    {
        var disc = HitTestDisc(worldX, worldY);
        return disc >= 0 ? disc : HitTestLabel(worldX, worldY);
    }

    private int HitTestDisc(double worldX, double worldY)
    {
        // Scanning runs from the last node down, so the later node wins where discs overlap. The 6
        // world-unit margin widens the target: a radius of 10 accepts points within 16.
        for (var i = _nodeRadii.Count - 1; i >= 0; i--)
        {
            var p = _mirror.PositionOf(i);
            var radius = _nodeRadii[i] + 6d;
            var dx = worldX - p.X;
            var dy = worldY - p.Y;
            if (dx * dx + dy * dy <= radius * radius)
            {
                return i;
            }
        }

        return -1;
    }

    // Last match in node order.
    private int HitTestLabel(double worldX, double worldY)
    {
        for (var i = _mirror.Count - 1; i >= 0; i--)
        {
            var b = _mirror.LabelBoundsOf(i);
            // A zero-sized bound means no label is visible for that node, so it cannot claim the
            // point.
            if (b.Width <= 0 || b.Height <= 0)
            {
                continue;
            }

            if (worldX >= b.X && worldX <= b.Right && worldY >= b.Y && worldY <= b.Bottom)
            {
                return i;
            }
        }

        return -1;
    }

    private void OnHover(double worldX, double worldY)
    {
        var node = HitTestNode(worldX, worldY);
        // An unchanged target sends no effect message and leaves the cursor as it is.
        if (node == _hoverOrdinal)
        {
            return;
        }

        _hoverOrdinal = node;
        // Pointing hand on a node that opens on click.
        Cursor = node >= 0 ? new Cursor(StandardCursorType.Hand) : Cursor.Default;
        var key = node >= 0 ? new[] { NodeLinkChartBase.NodeKey(node) } : null;
        ContentVisual.Send(new ChartEffectsMsg("hover", node >= 0 ? HoverSpec : null, key));
    }

    protected override void OnHoverExit()
    {
        ClearHover();
    }

    private void ClearHover()
    {
        if (_hoverOrdinal < 0)
        {
            return;
        }

        _hoverOrdinal = -1;
        Cursor = Cursor.Default;
        ContentVisual.Send(new ChartEffectsMsg("hover", null, null));
    }

    // A left button DOWN on a node begins a node drag, which holds the node's world position at
    // each pointer move until the button is released. Node dragging goes through the content
    // layer's own capture mechanism, so a press on a node moves the node instead of panning the
    // chart. A press that lands on empty space is left to the canvas.
    protected override bool DispatchLeftPress(PointerPressedEventArgs e, double worldX, double worldY)
    {
        // Any left press counts as the user taking over the camera, so a pending settle fit is
        // dropped.
        AbandonSettleFit();

        // While the layout is paused, a Resume control drawn over the canvas takes the click
        // before it reaches a node.
        if (_pauseSignal.Paused)
        {
            // The Resume control is hit-tested in screen coordinates against the viewport size, so
            // the world point is converted first.
            var camera = Camera;
            if (camera is not null)
            {
                var viewport = camera.ViewportSize;
                var point = camera.WorldToScreen(new Point(worldX, worldY));
                if (GraphPauseView.HitResume(point.X, point.Y, viewport.Width, viewport.Height))
                {
                    ContentVisual.Send(new GraphResumeMsg());
                    return true;
                }
            }
        }

        var node = HitTestNode(worldX, worldY);
        if (node < 0)
        {
            return false;
        }

        _pressOrdinal = node;
        _dragConfirmed = false;
        // A 6-unit movement threshold separates a click from a drag.
        ContentLayer.ArmClick(worldX, worldY, 6d);

        // The node follows this frame, not a round-trip later; the cursor can move between the press
        // and the worker's next pump.
        _mirror.SetLive(node, new PointD(worldX, worldY));
        // The pin is sent on press as well as on move, so the node is held even if no move
        // follows.
        ContentVisual.Send(new GraphPinMsg(node, worldX, worldY));
        return true;
    }

    private void OnDragStarted()
    {
        _dragConfirmed = true;
    }

    private void OnDragMove(double worldX, double worldY)
    {
        // Moves with no pressed node are ignored, including those after a release or a detach.
        if (_pressOrdinal < 0)
        {
            return;
        }

        _mirror.SetLive(_pressOrdinal, new PointD(worldX, worldY));
        ContentVisual.Send(new GraphPinMsg(_pressOrdinal, worldX, worldY));

        // Once the pointer has genuinely moved, the gesture is a drag rather than a click: reheat
        // the simulation so connected links and their endpoints animate while the node is held.
        if (_dragConfirmed)
        {
            // A reheat is sent on every confirmed move, not just the first, so the layout keeps
            // moving for the whole drag.
            ContentVisual.Send(new GraphReheatMsg());
        }
    }

    private void OnNodeClicked()
    {
        if (_pressOrdinal < 0)
        {
            return;
        }

        // Clear the hover highlight before the click's action covers the node.
        ClearHover();
        PaneViewModel?.OnGraphNodeClicked(_pressOrdinal);
    }

    // Releasing the button unpins the node and returns it to the simulation.
    private void OnDragReleased()
    {
        if (_pressOrdinal < 0)
        {
            return;
        }

        // Ordinal -1 tells the worker that no node is pinned; the coordinates are ignored.
        ContentVisual.Send(new GraphPinMsg(-1, 0, 0));
        _pressOrdinal = -1;
        _dragConfirmed = false;
    }

    /// <summary>
    /// True only after a non-empty body has been received.
    /// </summary>
    protected override bool HasFittableContent => _nodeRadii.Count > 0;

    private void FitToContent()
    {
        _settleFitPending = false;
        var camera = Camera;
        if (camera is null)
        {
            return;
        }

        // The bounds loop below needs at least one node. Without one, the min and max stay at the
        // double extremes.
        if (_nodeRadii.Count == 0)
        {
            return;
        }

        // The bounds come from the mirror of what is drawn.
        var minX = double.MaxValue;
        var minY = double.MaxValue;
        var maxX = double.MinValue;
        var maxY = double.MinValue;
        for (var i = 0; i < _nodeRadii.Count; i++)
        {
            var p = _mirror.PositionOf(i);
            var radius = _nodeRadii[i];
            // Each node counts as a disc of its own radius, without the hit-test margin.
            minX = Math.Min(minX, p.X - radius);
            minY = Math.Min(minY, p.Y - radius);
            maxX = Math.Max(maxX, p.X + radius);
            maxY = Math.Max(maxY, p.Y + radius);

            // The label is world geometry too, and a graph whose nodes fit the viewport with no
            // padding puts its first label past the edge of it.
            var label = _mirror.LabelBoundsOf(i);
            if (label.Width > 0 && label.Height > 0)
            {
                minX = Math.Min(minX, label.X);
                minY = Math.Min(minY, label.Y);
                maxX = Math.Max(maxX, label.Right);
                maxY = Math.Max(maxY, label.Bottom);
            }
        }

        var bounds = new Avalonia.Rect(minX, minY, maxX - minX, maxY - minY);

        // Fit the geometry at 85% of the viewport; no duration is supplied, so the camera's own
        // default applies.
        camera.AnimateToBounds(bounds, 0.85d);
        // A manual fit also counts as completing the settle fit, so the view model stops asking
        // for one for this body.
        if (_activePresentation is { } presentation)
        {
            PaneViewModel?.CompleteSettleFit(presentation);
        }
    }

    private void OnLayoutSettled()
    {
        var presentation = _activePresentation;
        if (presentation is null)
        {
            return;
        }

        PaneViewModel?.MarkPresentationSettled(presentation);
        _layoutSettled = true;
        TryApplySettleFit();
    }

    private void TryApplySettleFit()
    {
        // The fit waits for both facts: a body that still needs framing, and a layout that has
        // settled.
        if (!_settleFitPending || !_layoutSettled)
        {
            return;
        }

        if (_nodeRadii.Count == 0)
        {
            return;
        }

        // Keep the request alive while the viewport has no size yet so a later camera change can
        // retry it, then dispatch once so a same-tick resize cannot leave the first body uncentred.
        if (Camera is not { } camera || camera.ViewportSize is not { Width: > 0, Height: > 0 })
        {
            return;
        }

        var presentation = _activePresentation;
        // The pending flag is cleared before posting, so repeated camera changes in the same tick
        // queue only one fit.
        _settleFitPending = false;
        Dispatcher.UIThread.Post(
            () =>
            {
                // If another body replaced this one before the post ran, the fit is skipped. The
                // new body will run its own settle check.
                if (!ReferenceEquals(_activePresentation, presentation))
                {
                    return;
                }

                FitToContent();
            });
    }

    private void AbandonSettleFit()
    {
        // Abandoning is reported to the view model as complete, so the body is not framed later
        // over the user's own camera.
        _settleFitPending = false;
        if (_activePresentation is { } presentation)
        {
            PaneViewModel?.CompleteSettleFit(presentation);
        }
    }

    // The worker's layout-settled announcement becomes an event here: settle is a state the
    // worker announces rather than one the pane can read off its own dispatch.
    private sealed class GraphSettleSignal
    {
        /// <summary>
        /// Subscribers run on the UI thread, because Update is only invoked from dispatcher posts.
        /// </summary>
        public Action? Settled { get; set; }

        public void Update()
        {
            Settled?.Invoke();
        }
    }

    private sealed class WarmStartCacheTarget
    {
        public GraphPaneViewModel? ViewModel
        {
            get;
            set;
        }

        public GraphPresentation? Presentation
        {
            get;
            set;
        }

        public long Revision
        {
            get;
            set;
        }
    }
}
