/*
 * Runs a force-directed node-link chart. Each topology message rebuilds per-node and per-edge draw
 * caches; when the physics input has changed, it also builds a new fixed-step stepper, seeded by a
 * refresh policy. On each frame, the pause controller decides whether to step the physics. The
 * resulting positions then drive edge drawing (live, or from a picture recorded at the current
 * zoom once the layout is settled and the edges are unsigned), node circles, labels and a paused
 * banner. A settings message must arrive before any topology that needs a new stepper. Callbacks
 * publish positions, label boxes, pause changes and settle events, each tagged with the current
 * batch revision.
 */
using System;
using System.Collections.Generic;
using SkiaSharp;
using Elvoro.AvaloniaUI.Analytics.Canvas.Composition.Messages;
using Elvoro.AvaloniaUI.Analytics.Canvas.Composition.Support;
using Elvoro.Rendering.Canvas.Composition.Messages;
using Elvoro.Rendering.Canvas.Composition.Support;
using Elvoro.Rendering.Workspace.Core;
using Elvoro.VisualCore.Color;
using Elvoro.VisualCore.Geometry;
using Elvoro.VisualCore.Graph;
using Elvoro.AvaloniaUI.Analytics.Canvas.Rendering.Support;

namespace Elvoro.AvaloniaUI.Analytics.Canvas.Composition.Charts;

/// <summary>Force-directed node-link chart that simulates on <see cref="IGraphStepper"/> and renders on <c>SKCanvas</c>.</summary>
public sealed class ForceGraph : NodeLinkChartBase
{
    /// <summary>
    /// Zoom change smaller than this reuses the recorded edge picture, so tiny floating-point drift
    /// does not force a re-record on every frame.
    /// </summary>
    private const double EdgesPictureScaleEpsilon = 1e-6;
    private readonly StaticPictureCache _edgesPicture = new();
    /// <summary>
    /// Gradient shaders created while recording the edge picture; they stay alive until the picture
    /// is invalidated, and are then disposed together.
    /// </summary>
    private readonly List<SKShader> _edgeGradients = new();
    private readonly Action<SKCanvas> _recordEdges;
    /// <summary>
    /// NaN marks that no edge picture has been recorded at any scale yet, which forces a recording
    /// on the next cached draw.
    /// </summary>
    private double _edgesPictureScale = double.NaN;
    /// <summary>
    /// Bounds of the recorded edge picture in prescaled (world times zoom) coordinates, matching
    /// the coordinates RecordEdges draws in.
    /// </summary>
    private Rect _edgesPictureBounds;
    private readonly SKPaint _arrowPaint = new() { IsAntialias = true, Style = SKPaintStyle.Fill };
    private readonly SKPath _arrowScratchPath = new();
    private readonly SKPaint _bannerFillPaint = new() { IsAntialias = true, Style = SKPaintStyle.Fill };
    private readonly SKPaint _bannerPillPaint = new() { IsAntialias = true, Style = SKPaintStyle.Fill };
    private readonly SKPaint _bannerTextPaint = new() { IsAntialias = true };
    /// <summary>
    /// Two-slot buffer reused for every gradient edge: start colour, then end colour, both at the
    /// edge's computed alpha.
    /// </summary>
    private readonly SKColor[] _edgeGradientColors = new SKColor[2];
    private readonly List<CachedEdge> _edges = new();
    private readonly SKPaint _edgeStrokePaint = new() { IsAntialias = true, Style = SKPaintStyle.Stroke };
    private readonly SKPaint _haloPaint = new() { IsAntialias = true, Style = SKPaintStyle.Fill };
    /// <summary>
    /// Scratch lists refilled from the effects layer on every DrawNodes call, so that interaction
    /// lookups do not allocate each frame.
    /// </summary>
    private readonly List<ChartDatumKey> _hoverKeysScratch = new();
    private readonly List<ChartDatumKey> _pinKeysScratch = new();
    private readonly List<ChartDatumKey> _selectionKeysScratch = new();
    /// <summary>
    /// Throttles live position publishing to one call per 33 ms of render clock, unless a forced
    /// publish is requested.
    /// </summary>
    private readonly GraphMirrorPublisher _mirrorPublisher = new(RenderClock.FromMilliseconds(33));
    private readonly SKPaint _nodeFillPaint = new() { IsAntialias = true, Style = SKPaintStyle.Fill };
    private readonly SKPaint _nodeLabelPaint = new() { IsAntialias = true };
    private readonly List<CachedNode> _nodes = new();
    private readonly List<RectD> _labelWorldBounds = new();
    private readonly GraphPauseController _pause = new();
    private bool _animateLayout = true;
    /// <summary>
    /// Index of the node last pinned by a pin message; -1 means none. It is reset whenever a new
    /// stepper replaces the old one.
    /// </summary>
    private int _pinnedNodeIndex = -1;
    /// <summary>
    /// Settled state seen on the previous frame, used to detect the single frame on which the
    /// layout becomes settled.
    /// </summary>
    private bool _wasSettledForCache;
    /// <summary>
    /// False until a batch with at least one node arrives; while false, RenderContent draws
    /// nothing.
    /// </summary>
    private bool _hasBatch;
    private GraphTopologyMsg? _lastTopology;
    private GraphSimSettings? _lastSimSettings;
    private GraphStepperSettings? _lastStepperSettings;
    private bool _signedEdges;
    /// <summary>
    /// Revision of the last topology batch, stamped on every outward callback.
    /// </summary>
    private long _topologyRevision;

    public ForceGraph()
    {
        // Caching the method-group delegate once avoids a new delegate allocation each time the
        // edge picture is drawn.
        _recordEdges = RecordEdges;
    }

    /// <summary>Invoked with world-space positions while the ticker is running, throttled to ~30 Hz and forced on settle. The revision identifies the graph batch whose node order produced the positions.</summary>
    public Action<long, IReadOnlyList<PointD>>? PositionsPublished { get; set; }

    /// <summary>Invoked with cached world-space label boxes after topology rebuild, manual relayout, or settle. Empty means no label layout is available yet.</summary>
    public Action<long, IReadOnlyList<RectD>>? LabelBoundsPublished { get; set; }

    /// <summary>Invoked when the elastic settle policy switches a large graph into/out of paused physics.</summary>
    public Action<long, bool>? PhysicsPausedChanged { get; set; }

    /// <summary>Invoked once when a physics layout transitions from active to settled, or once for a batch that finds it settled, independent of live-mirror throttling.</summary>
    public Action<long>? LayoutSettled { get; set; }

    /// <summary>True while elastic graph policy has paused physics.</summary>
    public bool IsPhysicsPaused => _pause.Paused;

    /// <summary>
    /// Each node and each edge counts as one item.
    /// </summary>
    public override int ItemCount => _nodes.Count + _edges.Count;

    /// <summary>Advance exactly N physics steps.</summary>
    public void StepExactly(int steps) { if (Stepper is Elvoro.VisualCore.Graph.FixedStepGraphStepper f) f.StepExactly(steps); }
    internal void SetStepperForTest(Elvoro.VisualCore.Graph.IGraphStepper stepper) => Stepper = stepper;

    /// <summary>
    /// Handles graph messages and returns true when the message was consumed. Unknown messages
    /// return false so the base class can handle them.
    /// </summary>
    protected override bool HandleCore(object message)
    {
        switch (message)
        {
            case GraphTopologyMsg batch:
                Rebuild(batch);
                return true;
            case GraphSettingsMsg settings:
                // Settings are compared by value, so the stepper is only reconfigured when the
                // simulation or stepper settings actually differ from the last message.
                bool settingsChanged = _lastSimSettings != settings.Sim || _lastStepperSettings != settings.Stepper;
                _lastSimSettings = settings.Sim;
                _lastStepperSettings = settings.Stepper;
                // Stored even when no stepper exists, so the next Rebuild knows whether to settle
                // synchronously.
                _animateLayout = settings.AnimateLayout;
                if (Stepper is FixedStepGraphStepper fixedStepper)
                {
                    if (settingsChanged) fixedStepper.UpdateSettings(settings.Sim, settings.Stepper);
                    // With animation off, an unsettled layout is stepped to completion at once
                    // instead of animating across frames.
                    if (!_animateLayout && !fixedStepper.IsSettled)
                        SettleBeforeFirstFrame(fixedStepper);
                }
                return true;
            case GraphPinMsg pin:
                if (Stepper is FixedStepGraphStepper pinned) pinned.SetPin(pin.NodeIndex, pin.WorldX, pin.WorldY);
                // Recorded even without a fixed-step stepper; DrawNodes uses it to keep this
                // node's label visible while the layout is moving.
                _pinnedNodeIndex = pin.NodeIndex;
                return true;
            case GraphReheatMsg:
                // A mild reheat (0.3) restarts motion without scattering the layout. Cached label
                // boxes no longer match the moving nodes, so they are cleared.
                if (Stepper is FixedStepGraphStepper reheated) reheated.Reheat(0.3);
                ClearLabelLayout();
                return true;
            case GraphResumeMsg:
                _pause.ForceResume();
                // Resuming after an elastic pause reheats fully (1.0), because the layout may have
                // stopped far from convergence.
                if (Stepper is FixedStepGraphStepper resumed) resumed.Reheat(1.0);
                NotifyPausedChanged(false);
                return true;
            case ResetMsg:
                ClearCache();
                return true;
            default:
                return false;
        }
    }

    /// <summary>
    /// Returns the chart to its empty state. Dropping the stepper also drops the positions, so the
    /// next frame draws nothing until a new batch arrives.
    /// </summary>
    private void ClearCache()
    {
        _nodes.Clear();
        ClearLabelLayout();
        _edges.Clear();
        Stepper = null;
        _pinnedNodeIndex = -1;
        _hasBatch = false;
        _lastTopology = null;
        InvalidateEdgesPicture();
        bool wasPaused = _pause.Paused;
        _pause.Reset();
        // Only announces a change if physics really was paused, so subscribers never get a
        // redundant false.
        if (wasPaused) NotifyPausedChanged(false);
    }

    /// <summary>
    /// Drops the recorded edge picture and the shaders it used. The NaN scale forces
    /// ComputePrescaledEdgesBounds and a re-record on the next cached draw.
    /// </summary>
    private void InvalidateEdgesPicture()
    {
        _edgesPicture.Invalidate();
        DisposeEdgeGradients();
        _edgesPictureScale = double.NaN;
    }

    private void NotifyPausedChanged(bool paused) => PhysicsPausedChanged?.Invoke(_topologyRevision, paused);

    /// <summary>
    /// Rebuilds the draw caches on every batch. The stepper is replaced only when the policy
    /// reports that the force input differs, so a paint-only change keeps the current simulation
    /// and positions.
    /// </summary>
    private void Rebuild(GraphTopologyMsg batch)
    {
        _topologyRevision = batch.Revision;
        IReadOnlyList<PointD>? previousPositions = null;
        // Current positions, if any, are handed to the refresh policy, which can reuse them as
        // seeds for a warm start.
        if (Stepper?.TryGetPositions(out var settled) == true) previousPositions = settled;
        var decision = ForceGraphRefreshPolicy.Resolve(_lastTopology, previousPositions, Stepper?.IsSettled == true, batch);
        int n = batch.Nodes.Count;
        _nodes.Clear();
        ClearLabelLayout();
        for (int i = 0; i < n; i++)
        {
            GraphNodeSpec node = batch.Nodes[i];
            string label = Lod.TruncateLabel(node.Label);
            // Label width is measured once at font size 13 and reused for collision envelopes and
            // label boxes; an empty or null-after-truncation label gets width 0.
            double labelWidth = string.IsNullOrEmpty(label) ? 0 : GetFont(13f).MeasureText(label, null);
            _nodes.Add(new CachedNode(NodeKey(i), ChartFrameModelBase.ToSkColor(node.Fill), label, labelWidth, node.Radius, node.HaloRadius,
                node.HaloColor is { } c ? ChartFrameModelBase.ToSkColor(c) : null));
        }
        // Physics identity, not row identity: labels and paint-only attributes must not disturb convergence.
        if (!decision.SameForceInput)
        {
            bool wasPaused = _pause.Paused;
            _pause.Reset();
            if (wasPaused) NotifyPausedChanged(false);
            var stepNodes = new GraphNode[n];
            for (int i = 0; i < n; i++)
            {
                GraphNodeSpec spec = batch.Nodes[i];
                // Nodes beyond the policy's seed list start at the default point (0, 0).
                PointD seed = i < decision.SeedPositions.Count ? decision.SeedPositions[i] : default;
                double seedRadius = spec.Radius;
                CachedNode node = _nodes[i];
                // The label sits 2 units below the node and is 13 units tall (see the label rect).
                GraphCollisionEnvelope envelope = GraphCollisionEnvelope.BelowNodeLabel(
                    seedRadius,
                    node.LabelWidth,
                    13,
                    2);
                stepNodes[i] = new GraphNode
                {
                    Id = spec.Id,
                    X = seed.X, Y = seed.Y,
                    Mass = spec.Mass <= 0 ? 1.0 : spec.Mass,
                    Radius = spec.Radius,
                    CollisionHalfWidth = envelope.HalfWidth,
                    CollisionHalfHeight = envelope.HalfHeight,
                    CollisionCenterOffsetY = envelope.CenterOffsetY,
                    Group = spec.Group,
                    AnchorX = spec.AnchorX,
                    AnchorY = spec.AnchorY,
                };
            }
            var stepEdges = new GraphEdge[batch.Edges.Count];
            for (int k = 0; k < batch.Edges.Count; k++)
            {
                GraphEdgeSpec e = batch.Edges[k];
                stepEdges[k] = new GraphEdge(e.FromIndex, e.ToIndex, e.Weight);
            }
            // A warm start begins cool (0.1) so the seeded positions barely move; a cold start
            // uses full temperature (1.0).
            double temperature = decision.WarmStart ? 0.1 : 1.0;
            // Value on the nullable settings throws if no settings message has arrived yet, so
            // settings must precede the first batch that builds a stepper.
            Stepper = new FixedStepGraphStepper(stepNodes, stepEdges, _lastSimSettings!.Value, _lastStepperSettings!.Value, temperature, decision.AlreadySettled);
            // Skipped when the policy says the layout is already settled, since stepping would
            // have nothing left to do.
            if (!_animateLayout && !decision.AlreadySettled && Stepper is FixedStepGraphStepper fixedStepper)
                SettleBeforeFirstFrame(fixedStepper);
            // A fresh stepper carries no pin.
            _pinnedNodeIndex = -1;
        }
        // Label boxes were cleared above for every batch, so settle detection must fire again,
        // even for an unchanged force input, to republish them and mark this revision settled.
        _wasSettledForCache = false;
        // Edge caches are rebuilt on every batch, because stroke colour, thickness and opacity can
        // change without the force input changing.
        _edges.Clear();
        for (int i = 0; i < batch.Edges.Count; i++)
        {
            GraphEdgeSpec edge = batch.Edges[i];
            _edges.Add(new CachedEdge(edge.FromIndex, edge.ToIndex, ChartFrameModelBase.ToSkColor(edge.StrokeColor),
                edge.StrokeToColor is { } c ? ChartFrameModelBase.ToSkColor(c) : null, (float)edge.Thickness, (float)edge.Opacity));
        }
        _signedEdges = batch.SignedEdges;
        // An empty batch leaves the chart blank, even though the caches and stepper have been
        // rebuilt.
        _hasBatch = n > 0;
        _lastTopology = batch;
        // Edge indices or colours may have changed, so any recorded picture is stale.
        InvalidateEdgesPicture();
    }

    /// <summary>
    /// Runs at most 181 single steps (pass 0 through 180). It stops early once the stepper reports
    /// settled, so a layout that never converges still returns after a bounded amount of work.
    /// </summary>
    private static void SettleBeforeFirstFrame(FixedStepGraphStepper stepper)
    {
        for (int pass = 0; pass <= 180 && !stepper.IsSettled; pass++) stepper.StepExactly(1);
    }

    /// <summary>
    /// Frame order matters here: step physics, read positions, publish, detect settle, then draw
    /// edges before nodes so circles cover line ends. The pause state from the start of the frame
    /// is compared at every exit, so each frame raises at most one pause-change notification.
    /// </summary>
    protected override void RenderContent(SKCanvas canvas)
    {
        if (!_hasBatch) return;
        long nowTicks = RenderClock.NowTicks;
        long decisionTicks = nowTicks;
        bool wasPaused = _pause.Paused;
        // The pause controller decides from node count and its recorded timings whether to step;
        // the measured step time feeds its next decision.
        if (_pause.EvaluateBeforeStep(_nodes.Count))
        {
            long stepStart = RenderClock.NowTicks;
            StepGraph(decisionTicks);
            _pause.RecordStepMs(RenderClock.ToMilliseconds(RenderClock.NowTicks - stepStart));
        }
        if (!TryGetNodePositions(out IReadOnlyList<PointD> positions))
        {
            if (_pause.Paused != wasPaused) NotifyPausedChanged(_pause.Paused);
            return;
        }
        // Live positions are not published while paused, because they are not changing.
        if (!_pause.Paused) PublishMirrorIfDue(decisionTicks, positions);
        bool settled = Stepper?.IsSettled == true;
        // Runs once per transition to settled. It re-records edges at their final positions,
        // publishes label boxes and raises LayoutSettled. Rebuild clears the flag, so this runs
        // again for every batch.
        if (settled && !_wasSettledForCache)
        {
            InvalidateEdgesPicture();
            PublishLabelBounds(positions);
            LayoutSettled?.Invoke(_topologyRevision);
        }
        _wasSettledForCache = settled;
        DrawEdges(canvas, positions);
        DrawNodes(canvas, positions, decisionTicks);
        if (_pause.Paused) DrawPausedBanner(canvas);
        // Frame time is only sampled while physics runs, so banner-only frames do not distort the
        // pause policy.
        if (!_pause.Paused) _pause.RecordFrameMs(RenderClock.ToMilliseconds(RenderClock.NowTicks - nowTicks));
        if (_pause.Paused != wasPaused) NotifyPausedChanged(_pause.Paused);
    }

    /// <summary>
    /// While paused, only running effects keep the chart animating; otherwise the base class
    /// decides.
    /// </summary>
    public override bool ShouldAnimate(long nowTicks)
    {
        if (Suspended) return false;
        return _pause.Paused ? Effects.ShouldAnimate(nowTicks) : base.ShouldAnimate(nowTicks);
    }

    /// <summary>
    /// Draws the paused-state banner: a rounded surface, a caption clipped to its own rectangle so
    /// long text cannot run into the button, and an accent-coloured Resume pill.
    /// </summary>
    private void DrawPausedBanner(SKCanvas canvas)
    {
        if (Width <= 0 || Height <= 0) return;
        var banner = GraphPauseView.BannerRect(Width, Height);
        if (banner.Width <= 0 || banner.Height <= 0) return;
        var resume = GraphPauseView.ResumeButtonRect(Width, Height);
        _bannerFillPaint.Color = ThemedContentSurfaceColor;
        canvas.DrawRoundRect(banner, 8, 8, _bannerFillPaint);

        var caption = GraphPauseView.CaptionRect(Width, Height);
        if (caption.Width > 0 && caption.Height > 0)
        {
            _bannerTextPaint.Color = ThemedLabelColor;
            float captionBaseline = banner.MidY + 4.5f;
            canvas.Save();
            canvas.ClipRect(caption, SKClipOperation.Intersect);
            DrawLabel(canvas, "Large graph · physics paused", caption.Left, captionBaseline, 12.5f, _bannerTextPaint,
                SKTextAlign.Left, bold: true);
            canvas.Restore();
        }

        _bannerPillPaint.Color = ThemedAccentColor;
        canvas.DrawRoundRect(resume, 6, 6, _bannerPillPaint);
        // Resume text uses a colour contrasting with the accent fill, at the inverse label
        // colour's alpha.
        _bannerTextPaint.Color = ThemedContrastingLabelColor(ThemedAccentColor, ThemedInverseLabelColor.Alpha);
        DrawLabel(canvas, "Resume", resume.MidX, resume.MidY + 4, 11.5f, _bannerTextPaint, SKTextAlign.Center, bold: true);
    }

    // Problem-space positions only; camera and zoom transformation happens locally in the receiving chart.
    private void PublishMirrorIfDue(long nowTicks, IReadOnlyList<PointD> positions)
    {
        // Positions are copied into a new array, so the receiver keeps a snapshot that later steps
        // do not change.
        if (PositionsPublished is null) return;
        // Settled, or no stepper at all, forces a publish past the throttle, so the final
        // positions are always delivered.
        bool force = Stepper?.IsSettled ?? true;
        if (!_mirrorPublisher.ShouldPublish(nowTicks, force)) return;
        var copy = new PointD[positions.Count];
        for (int i = 0; i < positions.Count; i++) copy[i] = positions[i];
        PositionsPublished(_topologyRevision, copy);
    }

    /// <summary>
    /// Draws edges from current positions. Settled unsigned graphs take the cached-picture path.
    /// Otherwise each edge is culled against its endpoint node boxes and stroked directly, with
    /// signed edges offset into lanes and given arrowheads.
    /// </summary>
    private void DrawEdges(SKCanvas canvas, IReadOnlyList<PointD> positions)
    {
        if (!_signedEdges && Stepper?.IsSettled == true)
        {
            DrawCachedEdges(canvas, positions);
            return;
        }
        double edgeOpacity = GraphEdgeLod.OpacityMultiplier(Camera.Scale);
        // A multiplier of zero or less means edges are hidden at this zoom level.
        if (edgeOpacity <= 0) return;
        for (int i = 0; i < _edges.Count; i++)
        {
            CachedEdge edge = _edges[i];
            // Casting to uint also rejects negative indices, so one comparison filters out edges
            // that point outside the position list.
            if ((uint)edge.FromIndex >= (uint)positions.Count || (uint)edge.ToIndex >= (uint)positions.Count) continue;
            var from = positions[edge.FromIndex];
            var to = positions[edge.ToIndex];
            var fromBounds = PointRect(from, NodeRadiusAt(edge.FromIndex));
            var toBounds = PointRect(to, NodeRadiusAt(edge.ToIndex));
            if (!IsEdgeVisible(fromBounds, toBounds)) continue;
            SKPoint p0 = WorldToScreen(new PointD(from.X, from.Y));
            SKPoint p1 = WorldToScreen(new PointD(to.X, to.Y));
            // Shifts a signed edge 8 screen pixels along its left-hand normal. For (0,0)→(10,0),
            // dx=10, dy=0, len=10, so nx=0 and ny=8. The reverse edge (10,0)→(0,0) gets ny=−8, so
            // the two directions between one pair draw as separate lanes.
            if (_signedEdges)
            {
                float edgeDx = p1.X - p0.X;
                float edgeDy = p1.Y - p0.Y;
                double edgeLen = Math.Sqrt(edgeDx * edgeDx + edgeDy * edgeDy);
                if (edgeLen > 0.001)
                {
                    const float laneOffset = 8;
                    float nx = (float)(-edgeDy / edgeLen * laneOffset);
                    float ny = (float)(edgeDx / edgeLen * laneOffset);
                    p0 = new SKPoint(p0.X + nx, p0.Y + ny);
                    p1 = new SKPoint(p1.X + nx, p1.Y + ny);
                }
            }
            // Example: opacity 0.5 × LOD multiplier 0.8 × 255 = 102. The clamp keeps the result
            // inside byte range.
            byte baseAlpha = (byte)Math.Clamp(edge.Opacity * edgeOpacity * 255.0, 0, 255);
            _edgeStrokePaint.Color = edge.StrokeColor.WithAlpha(baseAlpha);
            _edgeStrokePaint.StrokeWidth = edge.Thickness;
            if (edge.StrokeToColor is { } end)
            {
                _edgeGradientColors[0] = edge.StrokeColor.WithAlpha(baseAlpha);
                _edgeGradientColors[1] = end.WithAlpha(baseAlpha);
                using SKShader shader = SKShader.CreateLinearGradient(p0, p1, _edgeGradientColors, null, SKShaderTileMode.Clamp);
                _edgeStrokePaint.Shader = shader;
                canvas.DrawLine(p0, p1, _edgeStrokePaint);
                _edgeStrokePaint.Shader = null;
            }
            else
            {
                canvas.DrawLine(p0, p1, _edgeStrokePaint);
            }
            if (_signedEdges)
            {
                SKColor arrowColor = edge.StrokeToColor ?? edge.StrokeColor;
                // Arrow alpha scales the colour's own alpha by the LOD multiplier only, without
                // the edge's opacity.
                byte arrowAlpha = (byte)Math.Clamp(arrowColor.Alpha * edgeOpacity, 0, 255);
                // The node radius is converted to screen pixels so the arrow tip stops at the
                // target circle's edge.
                DrawArrowhead(canvas, p0, p1, arrowColor.WithAlpha(arrowAlpha), (float)(NodeRadiusAt(edge.ToIndex) * Camera.Scale));
            }
        }
    }

    /// <summary>
    /// Records edges once per zoom level in prescaled coordinates, then replays them with only the
    /// camera offset, since positions do not move while the layout is settled.
    /// </summary>
    private void DrawCachedEdges(SKCanvas canvas, IReadOnlyList<PointD> positions)
    {
        if (GraphEdgeLod.OpacityMultiplier(Camera.Scale) <= 0) return;
        if (double.IsNaN(_edgesPictureScale) || Math.Abs(Camera.Scale - _edgesPictureScale) > EdgesPictureScaleEpsilon)
        {
            InvalidateEdgesPicture();
            _edgesPictureScale = Camera.Scale;
            _edgesPictureBounds = ComputePrescaledEdgesBounds(positions, Camera.Scale);
        }
        _edgesPicture.Draw(canvas, _edgesPictureBounds, Camera.OffsetX, Camera.OffsetY, 1.0, _recordEdges);
    }

    /// <summary>
    /// Replay callback for the picture cache. Points are world times zoom, with no offset, matching
    /// the prescaled bounds. Gradient shaders are kept in _edgeGradients rather than disposed here.
    /// </summary>
    private void RecordEdges(SKCanvas canvas)
    {
        if (!TryGetNodePositions(out IReadOnlyList<PointD> positions)) return;
        double scale = Camera.Scale;
        double edgeOpacity = GraphEdgeLod.OpacityMultiplier(scale);
        if (edgeOpacity <= 0) return;
        for (int i = 0; i < _edges.Count; i++)
        {
            CachedEdge edge = _edges[i];
            if ((uint)edge.FromIndex >= (uint)positions.Count || (uint)edge.ToIndex >= (uint)positions.Count) continue;
            PointD from = positions[edge.FromIndex];
            PointD to = positions[edge.ToIndex];
            var p0 = new SKPoint((float)(from.X * scale), (float)(from.Y * scale));
            var p1 = new SKPoint((float)(to.X * scale), (float)(to.Y * scale));
            byte alpha = (byte)Math.Clamp(edge.Opacity * edgeOpacity * 255.0, 0, 255);
            _edgeStrokePaint.Color = edge.StrokeColor.WithAlpha(alpha);
            _edgeStrokePaint.StrokeWidth = edge.Thickness;
            if (edge.StrokeToColor is { } end)
            {
                _edgeGradientColors[0] = edge.StrokeColor.WithAlpha(alpha);
                _edgeGradientColors[1] = end.WithAlpha(alpha);
                SKShader shader = SKShader.CreateLinearGradient(p0, p1, _edgeGradientColors, null, SKShaderTileMode.Clamp);
                _edgeGradients.Add(shader);
                _edgeStrokePaint.Shader = shader;
                canvas.DrawLine(p0, p1, _edgeStrokePaint);
                _edgeStrokePaint.Shader = null;
            }
            else canvas.DrawLine(p0, p1, _edgeStrokePaint);
        }
    }

    private void DisposeEdgeGradients()
    {
        for (int i = 0; i < _edgeGradients.Count; i++) _edgeGradients[i].Dispose();
        _edgeGradients.Clear();
    }

    /// <summary>
    /// Union of all valid edge endpoints in world-times-scale coordinates, floored and ceiled
    /// outward to whole pixels. Returns default when no edge has valid indices.
    /// </summary>
    private Rect ComputePrescaledEdgesBounds(IReadOnlyList<PointD> positions, double scale)
    {
        bool any = false;
        double minX = 0, minY = 0, maxX = 0, maxY = 0;
        for (int i = 0; i < _edges.Count; i++)
        {
            CachedEdge edge = _edges[i];
            if ((uint)edge.FromIndex >= (uint)positions.Count || (uint)edge.ToIndex >= (uint)positions.Count) continue;
            PointD from = positions[edge.FromIndex];
            PointD to = positions[edge.ToIndex];
            double x0 = from.X * scale, x1 = to.X * scale, y0 = from.Y * scale, y1 = to.Y * scale;
            if (!any)
            {
                minX = Math.Min(x0, x1); maxX = Math.Max(x0, x1);
                minY = Math.Min(y0, y1); maxY = Math.Max(y0, y1);
                any = true;
                continue;
            }
            minX = Math.Min(minX, Math.Min(x0, x1)); maxX = Math.Max(maxX, Math.Max(x0, x1));
            minY = Math.Min(minY, Math.Min(y0, y1)); maxY = Math.Max(maxY, Math.Max(y0, y1));
        }
        if (!any) return default;
        return new Rect((int)Math.Floor(minX), (int)Math.Floor(minY), (int)Math.Ceiling(maxX), (int)Math.Ceiling(maxY));
    }

    /// <summary>
    /// Builds a filled triangle whose tip sits targetScreenRadius before the end point, with sides
    /// 10 px long at ±π/7 (about 25.7°) from the edge direction. Edges shorter than 0.001 px are
    /// skipped because their direction is undefined.
    /// </summary>
    private void DrawArrowhead(SKCanvas canvas, SKPoint from, SKPoint to, SKColor color, float targetScreenRadius)
    {
        float dx = to.X - from.X;
        float dy = to.Y - from.Y;
        double len = Math.Sqrt(dx * dx + dy * dy);
        if (len < 0.001) return;
        float tipX = to.X - (float)(dx / len) * targetScreenRadius;
        float tipY = to.Y - (float)(dy / len) * targetScreenRadius;
        double angle = Math.Atan2(tipY - from.Y, tipX - from.X);
        const float arrowLength = 10;
        const double spread = Math.PI / 7;
        var left = new SKPoint(
            (float)(tipX - Math.Cos(angle - spread) * arrowLength),
            (float)(tipY - Math.Sin(angle - spread) * arrowLength));
        var right = new SKPoint(
            (float)(tipX - Math.Cos(angle + spread) * arrowLength),
            (float)(tipY - Math.Sin(angle + spread) * arrowLength));
        _arrowScratchPath.Reset();
        _arrowScratchPath.MoveTo(tipX, tipY);
        _arrowScratchPath.LineTo(left);
        _arrowScratchPath.LineTo(right);
        _arrowScratchPath.Close();
        _arrowPaint.Color = color;
        canvas.DrawPath(_arrowScratchPath, _arrowPaint);
    }

    /// <summary>
    /// Two passes: all circles first, then all labels, so no later circle covers an earlier label.
    /// </summary>
    private void DrawNodes(SKCanvas canvas, IReadOnlyList<PointD> positions, long nowTicks)
    {
        Effects.IdsOn("hover", _hoverKeysScratch);
        Effects.IdsOn("pin", _pinKeysScratch);
        Effects.IdsOn("selection", _selectionKeysScratch);
        // No stepper counts as settled.
        bool settled = Stepper?.IsSettled ?? true;
        // Only indices present in both the node cache and the position list are drawn.
        int count = Math.Min(_nodes.Count, positions.Count);
        for (int i = 0; i < count; i++)
        {
            CachedNode node = _nodes[i];
            PointD p = positions[i];
            var bounds = PointRect(p, node.Radius);
            if (!IsVisible(bounds)) continue;
            SKPoint center = WorldToScreen(new PointD(p.X, p.Y));
            float r = (float)(node.Radius * Camera.Scale);
            var circleRect = new SKRect(center.X - r, center.Y - r, center.X + r, center.Y + r);
            // Effects for this node draw beneath the halo and fill, and again on top of the fill.
            Effects.DrawBelow(canvas, node.Key, circleRect, nowTicks);
            if (node.HaloColor is { } haloColor)
            {
                _haloPaint.Color = haloColor;
                canvas.DrawCircle(center, (float)(node.HaloRadius * Camera.Scale), _haloPaint);
            }
            _nodeFillPaint.Color = node.Fill;
            canvas.DrawCircle(center, r, _nodeFillPaint);
            Effects.DrawAbove(canvas, node.Key, circleRect, nowTicks);
        }
        for (int i = 0; i < count; i++)
        {
            CachedNode node = _nodes[i];
            PointD p = positions[i];
            float labelRadius = (float)(node.Radius * Camera.Scale);
            bool isInteractingNode = i == _pinnedNodeIndex
                || _hoverKeysScratch.Contains(node.Key)
                || _pinKeysScratch.Contains(node.Key)
                || _selectionKeysScratch.Contains(node.Key);
            // Labels are skipped when the node is under 4 screen pixels in radius.
            if (labelRadius < 4) continue;
            // While the layout is moving, only pinned, hovered or selected nodes get labels.
            if (!settled && !isInteractingNode) continue;
            // When settled, the label box published at settle time is used; otherwise it is
            // computed from the current position.
            RectD worldLabel = settled && i < _labelWorldBounds.Count
                ? _labelWorldBounds[i]
                : DefaultLabelBounds(p, node);
            if (worldLabel.Width <= 0 || worldLabel.Height <= 0) continue;
            if (!IsVisible(BoundsRect(worldLabel))) continue;
            bool hovered = _hoverKeysScratch.Contains(node.Key);
            _nodeLabelPaint.Color = hovered ? ThemedSeriesSecondaryColor : ThemedLabelColor;
            float fontSize = 13f;
            float labelCenterX = (float)worldLabel.CenterX;
            // Text baseline is the bottom of the 13-unit label box.
            float baseline = (float)(worldLabel.Y + worldLabel.Height);
            DrawLabel(canvas, node.Label, labelCenterX, baseline, fontSize, _nodeLabelPaint, SKTextAlign.Center);
        }
    }

    /// <summary>
    /// Computes one label box per drawable node, keeps it for settled drawing and publishes the
    /// same array.
    /// </summary>
    private void PublishLabelBounds(IReadOnlyList<PointD> positions)
    {
        int count = Math.Min(_nodes.Count, positions.Count);
        var bounds = new RectD[count];
        for (int i = 0; i < count; i++) bounds[i] = DefaultLabelBounds(positions[i], _nodes[i]);
        _labelWorldBounds.Clear();
        _labelWorldBounds.AddRange(bounds);
        LabelBoundsPublished?.Invoke(_topologyRevision, bounds);
    }

    /// <summary>
    /// Publishes an empty array to tell subscribers that no label layout is available.
    /// </summary>
    private void ClearLabelLayout()
    {
        _labelWorldBounds.Clear();
        LabelBoundsPublished?.Invoke(_topologyRevision, Array.Empty<RectD>());
    }

    /// <summary>
    /// Example: centre (100, 50), radius 6, label width 40 gives a box at x=80, y=58 (2 below the
    /// circle), 40 wide and 13 tall.
    /// </summary>
    private static RectD DefaultLabelBounds(PointD center, CachedNode node) =>
        new(center.X - node.LabelWidth / 2.0, center.Y + node.Radius + 2, node.LabelWidth, 13);

    /// <summary>
    /// Returns 0 for an index outside the node cache, so culling and arrowhead placement still work
    /// for edges with bad indices.
    /// </summary>
    private double NodeRadiusAt(int index) =>
        (uint)index < (uint)_nodes.Count ? _nodes[index].Radius : 0;

    /// <summary>
    /// Floors the near edges and ceils the far edges, so the integer rectangle always covers the
    /// whole label box.
    /// </summary>
    private static Rect BoundsRect(RectD bounds) => new(
        (int)Math.Floor(bounds.X),
        (int)Math.Floor(bounds.Y),
        (int)Math.Ceiling(bounds.Right),
        (int)Math.Ceiling(bounds.Bottom));

    /// <summary>Centre rect from render-space centre and radius, shared by node and edge culling.</summary>
    private static Rect PointRect(PointD center, double radius) => new(
        (int)Math.Round(center.X - radius),
        (int)Math.Round(center.Y - radius),
        (int)Math.Round(center.X + radius),
        (int)Math.Round(center.Y + radius));

    /// <summary>
    /// Releases the recorded-edge shaders and every owned paint and path.
    /// </summary>
    protected override void DisposeLeafResources()
    {
        InvalidateEdgesPicture();
        _arrowPaint.Dispose();
        _arrowScratchPath.Dispose();
        _bannerFillPaint.Dispose();
        _bannerPillPaint.Dispose();
        _bannerTextPaint.Dispose();
        _edgeStrokePaint.Dispose();
        _haloPaint.Dispose();
        _nodeFillPaint.Dispose();
        _nodeLabelPaint.Dispose();
    }

    /// <summary>
    /// Entries share an index with the batch's node list and the stepper's positions.
    /// </summary>
    private readonly record struct CachedNode(
        ChartDatumKey Key,
        SKColor Fill,
        string Label,
        double LabelWidth, // measured at font size 13.
        double Radius,
        double HaloRadius,
        SKColor? HaloColor);

    /// <summary>
    /// FromIndex and ToIndex index into the node and position lists; StrokeToColor, when present,
    /// turns the stroke into a gradient.
    /// </summary>
    private readonly record struct CachedEdge(
        int FromIndex,
        int ToIndex,
        SKColor StrokeColor,
        SKColor? StrokeToColor,
        float Thickness,
        float Opacity);
}
