/*
 * Turns a tree batch message into cached node and edge records, using either explicit per-node
 * positions or a layered layout, and paints them on a Skia canvas each frame. Rebuild or
 * RebuildExplicit fills _nodes and _edges, and computes the world bounds that RenderContent uses
 * for culling and for the picture cache. Most drawing is recorded once into _staticContent through
 * RecordStaticContent, with _recordingStaticContent switching the projection helpers to world
 * units. Selection, hover and label-link underlines are drawn live around that picture. Any change
 * that affects recorded pixels (batch, highlight, theme, reset) must invalidate the cache.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Elvoro.AvaloniaUI.Analytics.Canvas.Composition.Messages;
using Elvoro.AvaloniaUI.Analytics.Canvas.Composition.Support;
using Elvoro.Rendering.Canvas.Composition.Messages;
using Elvoro.Rendering.Canvas.Composition.Support;
using Elvoro.Rendering.Media.Phosphor;
using Elvoro.VisualCore.Color;
using Elvoro.VisualCore.Geometry;
using Elvoro.VisualCore.Graph;
using SKColor = SkiaSharp.SKColor;
using SKColors = SkiaSharp.SKColors;
using SKCanvas = SkiaSharp.SKCanvas;
using SKClipOperation = SkiaSharp.SKClipOperation;
using SKFont = SkiaSharp.SKFont;
using SKPaint = SkiaSharp.SKPaint;
using SKPaintStyle = SkiaSharp.SKPaintStyle;
using SKPath = SkiaSharp.SKPath;
using SKPathEffect = SkiaSharp.SKPathEffect;
using SKPoint = SkiaSharp.SKPoint;
using SKRect = SkiaSharp.SKRect;
using SKRectI = SkiaSharp.SKRectI;
using SKShader = SkiaSharp.SKShader;
using SKShaderTileMode = SkiaSharp.SKShaderTileMode;
using SKStrokeCap = SkiaSharp.SKStrokeCap;
using SKTextAlign = SkiaSharp.SKTextAlign;
using Elvoro.AvaloniaUI.Analytics.Canvas.Rendering.Support;

namespace Elvoro.AvaloniaUI.Analytics.Canvas.Composition.Charts;

/// <summary>
/// Vertical timeline-tree panel. Node and edge positions come from the layered graph layout in
/// <c>Elvoro.VisualCore.Graph</c> or from explicit batch positions; edge curves, arrowheads, edge
/// labels, headers, nodes and outcome badges are recorded into a cached picture, while selection/hover
/// effects and the hovered label-link underline are drawn live each frame.
/// <para>The descriptor's <c>Fill</c>/<c>TextColor</c>/<c>MarkerColor</c>/<c>BorderColor</c> arrive as
/// neutral <c>RgbaColor</c>s and are converted to SKColor when the cache is built.</para>
/// </summary>
public sealed class TimelineTree : NodeLinkChartBase
{
    // Build-time constants: allocated once, shared across every panel instance.
    private static readonly SKPathEffect BackEdgeDashEffect = SKPathEffect.CreateDash([5, 4], 0);

    /// <summary>
    /// Set only after a rebuild finishes and cleared on reset; RenderContent draws nothing while it
    /// is false, so the per-frame work is skipped before any batch arrives.
    /// </summary>
    private bool _hasBatch;
    /// <summary>
    /// Surface and label colours that were baked into the last recorded picture;
    /// EnsureRecordedThemeIsCurrent compares them with the live theme each frame and forces a
    /// re-record when either differs.
    /// </summary>
    private SKColor _recordedContentSurfaceColor;
    private SKColor _recordedLabelColor;
    /// <summary>
    /// Stays false until the first frame, so that frame always invalidates and records with the
    /// real theme colours.
    /// </summary>
    private bool _recordedThemeInitialized;
    /// <summary>
    /// True only while RecordStaticContent runs; Project, ScaledLength and BeginWorldDraw read it
    /// to emit plain world coordinates for the picture, or camera-projected screen coordinates when
    /// drawing live.
    /// </summary>
    private bool _recordingStaticContent;
    /// <summary>
    /// Integer world rectangle covering every node, edge path, arrowhead, edge label, badge and
    /// header; it is used to cull the whole panel and as the bounds handed to the picture cache.
    /// </summary>
    private Rect _worldContentRect;

    /// <summary>
    /// Paints are created once per panel and mutated before each draw; the same instances serve
    /// both recorded and live drawing, so each draw sets every property it relies on.
    /// </summary>
    private readonly SKPaint _edgeArrowPaint = new() { IsAntialias = true, Style = SKPaintStyle.Fill };
    private readonly SKPaint _edgeLabelBgPaint = new() { IsAntialias = true, Style = SKPaintStyle.Fill };
    /// <summary>
    /// Holds the recorded static layer; it is invalidated whenever the batch, highlight set, theme
    /// colours or reset state changes, because all of these are baked into the recorded pixels.
    /// </summary>
    private readonly StaticPictureCache _staticContent = new();
    /// <summary>
    /// Bound once in the constructor, so every frame passes the same delegate instance to the cache
    /// instead of converting the method group again.
    /// </summary>
    private readonly Action<SKCanvas> _recordStaticContent;
    private readonly SKPaint _edgeLabelBorderPaint = new()
    {
        IsAntialias = true,
        Style = SKPaintStyle.Stroke,
        StrokeWidth = 1.2f,
    };

    private readonly SKPaint _edgeLabelTextPaint = new() { IsAntialias = true };
    private readonly SKPaint _edgeLeaderPaint = new()
    {
        IsAntialias = true,
        Style = SKPaintStyle.Stroke,
        StrokeWidth = 1,
    };
    /// <summary>
    /// Only edges whose endpoints resolved and that are not self-loops; each entry owns native Skia
    /// objects, so the list is always disposed entry by entry before it is cleared.
    /// </summary>
    private readonly List<CachedEdge> _edges = [];
    private readonly SKPaint _edgeStrokePaint = new() { IsAntialias = true, Style = SKPaintStyle.Stroke };

    /// <summary>
    /// Reused key lists handed to Effects.IdsOn each frame and then read as the hovered and
    /// selected keys, which avoids allocating per frame.
    /// </summary>
    private readonly List<ChartDatumKey> _hoveredIdsBuffer = [];
    private readonly SKPaint _nodeFillPaint = new() { IsAntialias = true, Style = SKPaintStyle.Fill };
    private readonly SKPaint _nodeBorderPaint = new()
    {
        IsAntialias = true,
        Style = SKPaintStyle.Stroke,
        StrokeWidth = 1,
    };

    private readonly SKPaint _nodeMarkerPaint = new() { IsAntialias = true, StrokeCap = SKStrokeCap.Round };
    private readonly SKPaint _nodeLabelPaint = new() { IsAntialias = true };
    private readonly SKPaint _nodeLabelLinkUnderlinePaint = new()
    {
        IsAntialias = true,
        Style = SKPaintStyle.Stroke,
        StrokeWidth = 1.5f,
    };

    private readonly SKPaint _outcomeBadgeBorderPaint = new()
    {
        IsAntialias = true,
        Style = SKPaintStyle.Stroke,
        StrokeWidth = 1.5f,
    };

    private readonly SKPaint _outcomeBadgeFillPaint = new() { IsAntialias = true, Style = SKPaintStyle.Fill };
    private readonly SKPaint _outcomeBadgeTextPaint = new() { IsAntialias = true, Style = SKPaintStyle.Fill };
    private readonly SKPaint _valenceGlyphPaint = new() { IsAntialias = true, Style = SKPaintStyle.Fill };
    /// <summary>
    /// One entry per batch node, added in batch order, so a node key's Index equals its position
    /// here; DrawNodeEffect indexes this list directly by key.Index.
    /// </summary>
    private readonly List<CachedNode> _nodes = [];
    /// <summary>
    /// Column headers from the batch; an empty list means no header text and no extra bounds.
    /// </summary>
    private IReadOnlyList<TreeHeaderSpec> _headers = [];
    private readonly List<ChartDatumKey> _selectedIdsBuffer = [];
    /// <summary>
    /// -1 means no label link is hovered; readers cast the ordinals to uint, so any negative value
    /// fails their range checks.
    /// </summary>
    private int _hoveredLabelLinkNodeOrdinal = -1;
    private int _hoveredLabelLinkOrdinal = -1;
    /// <summary>
    /// Null means no highlight is active; only its nullness is read, while membership tests go
    /// through _litPathSet.
    /// </summary>
    private IReadOnlyList<ChartDatumKey>? _litPathIds;
    private readonly HashSet<ChartDatumKey> _litPathSet = [];

    /// <summary>
    /// The constructor only binds the recording callback; all other state stays empty until a
    /// TreeBatchMsg arrives.
    /// </summary>
    public TimelineTree()
    {
        _recordStaticContent = RecordStaticContent;
    }

    /// <summary>
    /// Counts cached items, so edges skipped during rebuild are not included.
    /// </summary>
    public override int ItemCount => _nodes.Count + _edges.Count;

    /// <summary>
    /// Returns true for the four message types it consumes, and false for any other message.
    /// </summary>
    protected override bool HandleCore(object message)
    {
        switch (message)
        {
            case TreeBatchMsg batch:
                Rebuild(batch);
                return true;
            case TreeHighlightMsg highlight:
                // A null LitIds turns highlighting off, so everything is drawn at full opacity; a
                // non-null but empty list dims every node and edge.
                _litPathIds = highlight.LitIds;
                _litPathSet.Clear();
                var ids = highlight.LitIds;
                if (ids is not null)
                {
                    for (var index = 0; index < ids.Count; index++)
                    {
                        _ = _litPathSet.Add(ids[index]);
                    }
                }

                // Path opacity is baked into the recorded picture, so a new highlight set requires
                // a re-record.
                _staticContent.Invalidate();
                return true;
            case TreeNodeLabelLinkHoverMsg hover:
                // No invalidation here: the label-link underline is drawn live each frame from
                // these two ordinals.
                _hoveredLabelLinkNodeOrdinal = hover.NodeOrdinal;
                _hoveredLabelLinkOrdinal = hover.LinkOrdinal;
                return true;
            case ResetMsg:
                ClearCache();
                return true;
            default:
                return false;
        }
    }

    /// <summary>
    /// Returns the panel to its pre-batch state: it drops nodes, headers, edges, highlight and
    /// hover state and the layout stepper, and clears _hasBatch so rendering stops until the next
    /// batch.
    /// </summary>
    private void ClearCache()
    {
        _nodes.Clear();
        _headers = [];
        // Edges own native paths and shaders, so they are disposed before the list is cleared.
        foreach (var edge in _edges)
        {
            edge.Dispose();
        }

        _edges.Clear();
        _worldContentRect = default;
        _litPathIds = null;
        _litPathSet.Clear();
        _hoveredLabelLinkNodeOrdinal = -1;
        _hoveredLabelLinkOrdinal = -1;
        Stepper = null;
        _hasBatch = false;
        _staticContent.Invalidate();
    }

    /// <summary>
    /// Replaces all cached geometry from a batch. Explicit positions win when their count matches
    /// the node count; otherwise the nodes and edges are fed to a layered layout and the resulting
    /// positions and routes are used.
    /// </summary>
    private void Rebuild(TreeBatchMsg batch)
    {
        _headers = batch.Headers ?? [];
        var explicitPositions = batch.NodePositions;
        // A count mismatch does not throw; for example, 5 positions for 6 nodes makes the explicit
        // positions be ignored and the layered layout run instead.
        if (explicitPositions is not null && explicitPositions.Count == batch.Nodes.Count)
        {
            RebuildExplicit(batch, explicitPositions);
            return;
        }

        var options = new LayeredLayoutOptions
        {
            LayerSpacing = batch.LayerSpacing,
            NodeSpacing = batch.NodeSpacing,
            PadX = batch.PadX,
            PadY = batch.PadY,
            PreserveInputOrder = batch.PreserveInputOrder,
        };

        var nodes = new LayeredNode<Guid>[batch.Nodes.Count];
        for (var index = 0; index < batch.Nodes.Count; index++)
        {
            nodes[index] = new LayeredNode<Guid>(
                batch.Nodes[index].Id,
                batch.Nodes[index].Width,
                batch.Nodes[index].Height,
                false);
        }

        var edges = new LayeredEdge<Guid>[batch.Edges.Count];
        for (var index = 0; index < batch.Edges.Count; index++)
        {
            edges[index] = new LayeredEdge<Guid>(batch.Edges[index].FromId, batch.Edges[index].ToId);
        }

        // The stepper is stored on the base class before TryGetNodePositions is read; the layout's
        // Nodes and Edges are also used below for edge endpoints and routes.
        var stepper = new StaticLayoutStepper<Guid>(nodes, edges, options);
        Stepper = stepper;
        var layout = stepper.Layout;

        // The return value is discarded, and positions is then indexed with the same index as
        // batch.Nodes.
        _ = TryGetNodePositions(out var positions);
        _nodes.Clear();
        for (var index = 0; index < batch.Nodes.Count; index++)
        {
            var spec = batch.Nodes[index];
            // Defaults are 14 horizontal and 9 vertical padding; a LabelPaddingOverridePx value
            // replaces both.
            var paddingOverride = spec.LabelPaddingOverridePx ?? 14;
            var paddingV = spec.LabelPaddingOverridePx ?? 9;
            var worldRect = ToCoreRect(RectD.FromCenter(positions![index], spec.Width, spec.Height));
            // Connector chips use an 11-point label font and all other presentations use 13; the
            // label is laid out with the same size that DrawNodeLabel later renders with.
            var fontSize = spec.Presentation == TreeNodePresentation.ConnectorChip ? 11d : 13d;
            var lineHeight = spec.Presentation == TreeNodePresentation.ConnectorChip ? 1.18 : 1.18;
            var labelLayout = TimelineTreeGeometry.LayOutNodeLabel(spec, GetFont((float)fontSize, false));
            var lines = labelLayout.Lines;

            // NodeKey receives the batch index, which keeps the key index equal to the list
            // position.
            _nodes.Add(new CachedNode(
                NodeKey(index),
                worldRect,
                lines,
                ChartFrameModelBase.ToSkColor(spec.Fill),
                ChartFrameModelBase.ToSkColor(spec.TextColor),
                paddingOverride,
                paddingV,
                spec.Marker,
                ChartFrameModelBase.ToSkColor(spec.MarkerColor),
                ChartFrameModelBase.ToSkColor(spec.BorderColor),
                labelLayout.LeftInset,
                labelLayout.RightInset,
                spec.RelationshipAccentColor is { } relationshipAccentColor
                    ? ChartFrameModelBase.ToSkColor(relationshipAccentColor)
                    : null,
                spec.ValenceGlyph,
                BuildOutcomeBadge(spec.OutcomeBadge),
                spec.SemanticGlyph,
                spec.TerminalGlyph,
                spec.LabelLinkRects,
                spec.Presentation,
                fontSize,
                lineHeight));
        }

        // Old edges are disposed before new ones are built, because each holds native path and
        // shader objects.
        foreach (var edge in _edges)
        {
            edge.Dispose();
        }

        _edges.Clear();
        // Advances only for edges that pass the filter, so the n-th kept edge takes layout route
        // n; the loop stops early if the layout produced fewer routes than there are kept edges.
        var routeIndex = 0;
        for (var index = 0; index < batch.Edges.Count; index++)
        {
            var spec = batch.Edges[index];
            // Edges with an endpoint id that is missing from the layout, or with equal endpoints,
            // are skipped without consuming a route.
            if (!layout.Nodes.TryGetValue(spec.FromId, out var src) || !layout.Nodes.TryGetValue(spec.ToId, out var dst) || spec.FromId == spec.ToId)
            {
                continue;
            }

            if (routeIndex >= layout.Edges.Count)
            {
                break;
            }

            var route = layout.Edges[routeIndex++];
            // A spec route with at least two points overrides the layout route; a single-point
            // spec route falls back to the layout one.
            var routePoints = spec.RoutePoints is { Count: >= 2 } ? spec.RoutePoints : route.Points;

            _edges.Add(BuildCachedEdge(index, spec, routePoints, src, dst));
        }

        // Starts from the layout's content bounds, then grows to cover each edge's curve, arrow,
        // label and badge, and finally the headers.
        var unionRect = ToCoreRect(layout.ContentBounds);
        foreach (var edge in _edges)
        {
            unionRect = unionRect.Union(edge.WorldBounds);
        }

        _worldContentRect = IncludeHeaderBounds(unionRect);
        _hasBatch = true;
        _staticContent.Invalidate();
    }

    /// <summary>
    /// Builds nodes at the given centres without running a layout, and connects edges by id through
    /// a placement map. Index i of positions is the centre of batch node i.
    /// </summary>
    private void RebuildExplicit(TreeBatchMsg batch, IReadOnlyList<PointD> positions)
    {
        // No layout runs in this mode, so the stepper from an earlier layered batch is dropped.
        Stepper = null;
        _nodes.Clear();
        // Keyed by node id; when two nodes share an id, the later one overwrites the earlier, so
        // edges attach to the later node.
        var placements = new Dictionary<Guid, NodePlacement>(batch.Nodes.Count);
        for (var index = 0; index < batch.Nodes.Count; index++)
        {
            var spec = batch.Nodes[index];
            var position = positions[index];
            placements[spec.Id] = new NodePlacement(position, spec.Width, spec.Height, index);

            var paddingOverride = spec.LabelPaddingOverridePx ?? 14;
            var paddingV = spec.LabelPaddingOverridePx ?? 9;
            var worldRect = ToCoreRect(RectD.FromCenter(position, spec.Width, spec.Height));
            var fontSize = spec.Presentation == TreeNodePresentation.ConnectorChip ? 11d : 13d;
            var lineHeight = spec.Presentation == TreeNodePresentation.ConnectorChip ? 1.18 : 1.18;
            var labelLayout = TimelineTreeGeometry.LayOutNodeLabel(spec, GetFont((float)fontSize, false));
            var lines = labelLayout.Lines;
            _nodes.Add(new CachedNode(
                NodeKey(index),
                worldRect,
                lines,
                ChartFrameModelBase.ToSkColor(spec.Fill),
                ChartFrameModelBase.ToSkColor(spec.TextColor),
                paddingOverride,
                paddingV,
                spec.Marker,
                ChartFrameModelBase.ToSkColor(spec.MarkerColor),
                ChartFrameModelBase.ToSkColor(spec.BorderColor),
                labelLayout.LeftInset,
                labelLayout.RightInset,
                spec.RelationshipAccentColor is { } relationshipAccentColor
                    ? ChartFrameModelBase.ToSkColor(relationshipAccentColor)
                    : null,
                spec.ValenceGlyph,
                BuildOutcomeBadge(spec.OutcomeBadge),
                spec.SemanticGlyph,
                spec.TerminalGlyph,
                spec.LabelLinkRects,
                spec.Presentation,
                fontSize,
                lineHeight));
        }

        foreach (var edge in _edges)
        {
            edge.Dispose();
        }

        _edges.Clear();
        for (var index = 0; index < batch.Edges.Count; index++)
        {
            var spec = batch.Edges[index];
            if (!placements.TryGetValue(spec.FromId, out var src)
                || !placements.TryGetValue(spec.ToId, out var dst)
                || spec.FromId == spec.ToId)
            {
                continue;
            }

            // Without a usable spec route, the edge becomes a two-point path from the source
            // centre to the target centre.
            IReadOnlyList<PointD> route =
                spec.RoutePoints is { Count: >= 2 } ? spec.RoutePoints : [src.Center, dst.Center];
            _edges.Add(BuildCachedEdge(index, spec, route, src, dst));
        }

        // Null until the first node is seen, so that the union starts from a real rectangle rather
        // than from the origin.
        RectD? contentWorldRect = null;
        for (var index = 0; index < batch.Nodes.Count; index++)
        {
            var position = positions[index];
            var rect = RectD.FromCenter(position, batch.Nodes[index].Width, batch.Nodes[index].Height);
            contentWorldRect = contentWorldRect is { } current ? current.Union(rect) : rect;
        }

        // With zero nodes, the content starts as an empty rectangle at the origin, and then grows
        // only by edges and headers.
        var unionRect = ToCoreRect(contentWorldRect ?? new RectD(0, 0, 0, 0));
        foreach (var edge in _edges)
        {
            unionRect = unionRect.Union(edge.WorldBounds);
        }

        _worldContentRect = IncludeHeaderBounds(unionRect);
        _hasBatch = true;
        _staticContent.Invalidate();
    }

    /// <summary>
    /// Grows bounds so each header's text box fits, measured with the 14-point font that
    /// DrawHeaders uses. Example: baseline (10.4, 50.6) and text width 40.2 give the box (10, 36,
    /// 51, 51) after floor and ceiling.
    /// </summary>
    private Rect IncludeHeaderBounds(Rect bounds)
    {
        if (_headers.Count == 0)
        {
            return bounds;
        }

        const float headerFontSize = 14f;
        var font = GetFont(headerFontSize, false);
        for (var index = 0; index < _headers.Count; index++)
        {
            var header = _headers[index];
            var width = font.MeasureText(header.Label, null);
            bounds = bounds.Union(new Rect(
                (int)Math.Floor(header.WorldBaseline.X),
                (int)Math.Floor(header.WorldBaseline.Y - headerFontSize),
                (int)Math.Ceiling(header.WorldBaseline.X + width),
                (int)Math.Ceiling(header.WorldBaseline.Y)));
        }

        return bounds;
    }

    /// <summary>
    /// Converts one edge spec into owned Skia geometry: a curve path, a gradient shader, an
    /// arrowhead path and cached label lines. The caller must dispose the returned edge.
    /// </summary>
    private CachedEdge BuildCachedEdge(
        int ordinal,
        TreeEdgeSpec spec,
        IReadOnlyList<PointD> route,
        NodePlacement src,
        NodePlacement dst)
    {
        var attachmentPolyline = TimelineTreeGeometry.AttachmentPolyline(route, src, dst, spec.Style);
        var path = new SKPath();
        SKPoint finalControl;
        // Right-sibling and loopback edges with exactly four attachment points become a single
        // cubic, with points 1 and 2 as control points; any other shape goes through TraceRoute.
        if ((spec.Style == TreeEdgeStyle.RightSibling || spec.Style == TreeEdgeStyle.Loopback) && attachmentPolyline.Count == 4)
        {
            path.MoveTo(ToSkPoint(attachmentPolyline[0]));
            finalControl = ToSkPoint(attachmentPolyline[2]);
            path.CubicTo(ToSkPoint(attachmentPolyline[1]), finalControl, ToSkPoint(attachmentPolyline[3]));
        }
        else
        {
            // TraceRoute writes the curve into path and returns the last control point, which then
            // sets the arrowhead direction.
            finalControl = TimelineTreeGeometry.TraceRoute(path, attachmentPolyline, 0.45);
        }

        var first = ToSkPoint(attachmentPolyline[0]);
        var last = ToSkPoint(attachmentPolyline[^1]);
        // Both endpoint colours are scaled to 72% brightness; for example, a red channel of 200
        // becomes 144, while alpha is kept.
        var fromColor = Darken(ChartFrameModelBase.ToSkColor(spec.FromColor), 0.72);
        var toColor = Darken(ChartFrameModelBase.ToSkColor(spec.ToColor), 0.72);
        // The gradient runs from the first attachment point to the last and clamps beyond them, so
        // colour follows the straight chord rather than the curve.
        var gradient = SKShader.CreateLinearGradient(first, last, new[] { fromColor, toColor }, null, SKShaderTileMode.Clamp);
        // The label border and leader line take the gradient colour at the label anchor, so they
        // match the stroke where the label sits.
        var border = SampleGradientColor(fromColor, toColor, first, last, new SKPoint((float)spec.LabelAnchorX, (float)spec.LabelAnchorY));
        // The arrow direction comes from the final control point, or from an earlier distinct
        // point when the control point coincides with the tip.
        var finalApproach = ResolveArrowApproach(
            attachmentPolyline,
            last,
            finalControl);
        var arrowPath = BuildArrowPath(last, finalApproach);
        // Bounds cover the curve, the arrowhead, the label box and the badge, so culling never
        // clips any of them.
        var worldBounds = ToCoreRect(SKRect.Union(path.Bounds, arrowPath.Bounds));
        if (spec.LabelWorldRect is { } labelWorldRect)
        {
            worldBounds = worldBounds.Union(labelWorldRect);
        }

        if (spec.OutcomeBadge is { } badge)
        {
            worldBounds = worldBounds.Union(badge.WorldRect);
        }

        // The label wraps to the label box width minus 16 (8 on each side, matching
        // DrawEdgeLabel's left offset); for example, 120 becomes 104. Without a label box, the
        // width is 1, and DrawEdgeLabel never draws those lines.
        var labelWrapWidth = spec.LabelWorldRect is { } wrapRect ? Math.Max(1, wrapRect.Width - 16d) : 1d;
        var labelLines = TimelineTreeGeometry.WrapLabel(
            GetFont(11f, false),
            spec.Label ?? string.Empty,
            labelWrapWidth,
            2);
        return new CachedEdge
        {
            Key = EdgeKey(ordinal),
            FromWorldRect = ToCoreRect(RectD.FromCenter(src.Center, src.Width, src.Height)),
            ToWorldRect = ToCoreRect(RectD.FromCenter(dst.Center, dst.Width, dst.Height)),
            WorldBounds = worldBounds,
            Path = path,
            Gradient = gradient,
            ArrowPath = arrowPath,
            ToColor = toColor,
            BorderColor = border,
            Style = spec.Style,
            Label = spec.Label,
            LabelLines = labelLines,
            LabelWorldRect = spec.LabelWorldRect,
            LabelAnchorX = spec.LabelAnchorX,
            LabelAnchorY = spec.LabelAnchorY,
            OutcomeBadge = BuildOutcomeBadge(spec.OutcomeBadge),
        };
    }

    /// <summary>
    /// Returns null for a missing badge or a count of zero or below. A count of 1 shows the
    /// check-circle glyph, or a plain check mark when the glyph is missing; higher counts show the
    /// number, so 5 becomes "5".
    /// </summary>
    private static CachedOutcomeBadge? BuildOutcomeBadge(TreeOutcomeBadgeSpec? spec)
    {
        if (spec is not { Count: > 0 } outcome)
        {
            return null;
        }

        var checkGlyph = PhosphorGlyphs.Glyph("check-circle");
        return new CachedOutcomeBadge(
            outcome.WorldRect,
            ChartFrameModelBase.ToSkColor(outcome.Color),
            outcome.Count == 1 ? checkGlyph ?? "✓" : outcome.Count.ToString(System.Globalization.CultureInfo.InvariantCulture),
            outcome.Count == 1 && checkGlyph is not null);
    }

    /// <summary>
    /// Picks the point the arrowhead points away from. If finalControl lies on the tip, the
    /// direction would be undefined, so the polyline is walked backwards to the first point that
    /// differs; if none differs, finalControl is returned unchanged.
    /// </summary>
    private static SKPoint ResolveArrowApproach(
        IReadOnlyList<PointD> attachmentPoints,
        SKPoint nodeEdge,
        SKPoint finalControl)
    {
        if (SquaredDistance(finalControl, nodeEdge) > float.Epsilon)
        {
            return finalControl;
        }

        for (var index = attachmentPoints.Count - 2; index >= 0; index--)
        {
            var candidate = ToSkPoint(attachmentPoints[index]);
            if (SquaredDistance(candidate, nodeEdge) > float.Epsilon)
            {
                return candidate;
            }
        }

        return finalControl;
    }

    /// <summary>
    /// Squared distance is enough for the comparisons against float.Epsilon here, so no square root
    /// is needed.
    /// </summary>
    private static float SquaredDistance(SKPoint first, SKPoint second)
    {
        var dx = first.X - second.X;
        var dy = first.Y - second.Y;
        return (dx * dx) + (dy * dy);
    }

    /// <summary>
    /// Builds a filled triangle whose tip is nodeEdge, with sides 13 units long spread π/7 either
    /// side of the approach line. Example: from (100,150) to a tip at (100,200) gives base corners
    /// of about (94.4,188.3) and (105.6,188.3).
    /// </summary>
    private static SKPath BuildArrowPath(SKPoint nodeEdge, SKPoint from)
    {
        var angle = Math.Atan2(nodeEdge.Y - from.Y, nodeEdge.X - from.X);
        var tip = nodeEdge;
        const double len = 13d;
        const double spread = Math.PI / 7d;
        var left = new SKPoint(tip.X - (float)(Math.Cos(angle - spread) * len), tip.Y - (float)(Math.Sin(angle - spread) * len));
        var right = new SKPoint(tip.X - (float)(Math.Cos(angle + spread) * len), tip.Y - (float)(Math.Sin(angle + spread) * len));
        var arrowPath = new SKPath();
        arrowPath.MoveTo(tip);
        arrowPath.LineTo(left);
        arrowPath.LineTo(right);
        arrowPath.Close();
        return arrowPath;
    }

    /// <summary>
    /// The per-frame draw. Effects drawn below nodes and enlarged strokes for selected or hovered
    /// edges go under the cached picture, while effects drawn above and the label-link underline go
    /// over it.
    /// </summary>
    protected override void RenderContent(SKCanvas canvas)
    {
        if (!_hasBatch)
        {
            return;
        }

        // Runs before the visibility check, so the stepper is advanced even while the content is
        // off screen.
        StepGraph(RenderClock.NowTicks);
        if (!IsVisible(_worldContentRect))
        {
            return;
        }

        // The theme check runs before the picture is drawn, so a theme change re-records in the
        // same frame.
        EnsureRecordedThemeIsCurrent();
        // DrawHeaders leaves a header colour in the shared label text paint, so the themed colours
        // are restored here each frame.
        ApplyThemePaints();

        Effects!.IdsOn("selection", _selectedIdsBuffer);
        Effects.IdsOn("hover", _hoveredIdsBuffer);
        DrawNodeEffects(canvas, true);
        // These wider strokes are drawn before the picture, so the recorded 2-unit curve sits on
        // top of the 3.2-unit stroke.
        DrawEdgeEffectOverlays(canvas);
        _staticContent.Draw(canvas, _worldContentRect, Camera.OffsetX, Camera.OffsetY, Camera.Scale, _recordStaticContent);
        DrawNodeEffects(canvas, false);
        DrawHoveredLabelLinkOverlay(canvas);
    }

    private void EnsureRecordedThemeIsCurrent()
    {
        var contentSurfaceColor = ThemedContentSurfaceColor;
        var labelColor = ThemedLabelColor;
        if (_recordedThemeInitialized && _recordedContentSurfaceColor == contentSurfaceColor && _recordedLabelColor == labelColor)
        {
            return;
        }

        _recordedContentSurfaceColor = contentSurfaceColor;
        _recordedLabelColor = labelColor;
        _recordedThemeInitialized = true;
        _staticContent.Invalidate();
    }

    private void ApplyThemePaints()
    {
        _edgeLabelBgPaint.Color = ThemedContentSurfaceColor;
        _edgeLabelTextPaint.Color = WithAlpha(ThemedLabelColor, 235);
    }

    /// <summary>
    /// The call order sets the stacking order in the picture: curves, arrowheads, labels, headers,
    /// nodes, then badges on top. The finally block clears the flag even if a draw throws, so later
    /// live drawing is projected again.
    /// </summary>
    private void RecordStaticContent(SKCanvas canvas)
    {
        _recordingStaticContent = true;
        try
        {
            DrawEdgeCurves(canvas);
            DrawArrowheads(canvas);
            DrawEdgeLabels(canvas);
            DrawHeaders(canvas);
            DrawNodes(canvas);
            DrawOutcomeBadges(canvas);
        }
        finally
        {
            _recordingStaticContent = false;
        }
    }

    private void DrawEdgeCurves(SKCanvas canvas)
    {
        for (var index = 0; index < _edges.Count; index++)
        {
            var edge = _edges[index];
            // Off-path edges fade to 8% opacity and off-path nodes to 12%; with no highlight, both
            // stay at 100%.
            var pathOpacity = PathOpacity(edge.Key, 0.08f);
            DrawEdgeCurve(canvas, edge, false, pathOpacity);
        }
    }

    private void DrawEdgeLabels(SKCanvas canvas)
    {
        for (var index = 0; index < _edges.Count; index++)
        {
            var edge = _edges[index];
            DrawEdgeLabel(canvas, edge, PathOpacity(edge.Key, 0.08f));
        }
    }

    /// <summary>
    /// Headers are drawn in world coordinates at their baseline with a left-aligned 14-point font,
    /// matching the box that IncludeHeaderBounds measured.
    /// </summary>
    private void DrawHeaders(SKCanvas canvas)
    {
        if (_headers.Count == 0)
        {
            return;
        }

        for (var index = 0; index < _headers.Count; index++)
        {
            var header = _headers[index];
            // This overwrites the shared text paint; ApplyThemePaints restores it on the next
            // frame.
            _edgeLabelTextPaint.Color = ChartFrameModelBase.ToSkColor(header.Color);
            DrawLabel(
                canvas,
                header.Label,
                (float)header.WorldBaseline.X,
                (float)header.WorldBaseline.Y,
                14f,
                _edgeLabelTextPaint,
                SKTextAlign.Left);
        }
    }

    /// <summary>
    /// Selected keys are drawn first, then hovered keys that are not also selected, so no edge gets
    /// two overlays.
    /// </summary>
    private void DrawEdgeEffectOverlays(SKCanvas canvas)
    {
        for (var index = 0; index < _selectedIdsBuffer.Count; index++)
        {
            DrawEdgeEffectOverlay(canvas, _selectedIdsBuffer[index]);
        }

        for (var index = 0; index < _hoveredIdsBuffer.Count; index++)
        {
            var key = _hoveredIdsBuffer[index];
            if (!Contains(_selectedIdsBuffer, key))
            {
                DrawEdgeEffectOverlay(canvas, key);
            }
        }
    }

    private void DrawEdgeEffectOverlay(SKCanvas canvas, ChartDatumKey key)
    {
        // Only series 1 keys are edges. Edge keys carry the batch index, so the cached edge is
        // found by its key rather than by its position in the list.
        if (key.Series != 1)
        {
            return;
        }

        // A linear search, because skipped edges leave gaps in the batch indices that the keys
        // carry.
        CachedEdge? edge = null;
        for (var index = 0; index < _edges.Count; index++)
        {
            if (_edges[index].Key.Equals(key))
            {
                edge = _edges[index];
                break;
            }
        }

        // Keys with no matching edge, or edges outside the view, draw nothing.
        if (edge is null || !IsVisible(edge.WorldBounds))
        {
            return;
        }

        DrawEdgeCurve(canvas, edge, true, PathOpacity(key, 0.08f));
    }

    /// <summary>
    /// Strokes one edge with its gradient. isSelected widens the stroke from 2 to 3.2. Loopback
    /// edges use the shared dash pattern. Afterwards the shader, colour and path effect are reset,
    /// so the next use of the paint starts clean.
    /// </summary>
    private void DrawEdgeCurve(SKCanvas canvas, CachedEdge edge, bool isSelected, float pathOpacity)
    {
        _edgeStrokePaint.Shader = edge.Gradient;
        // Skia multiplies the shader by the paint's alpha, so a white mask carries opacity alone;
        // for example, 0.08 gives alpha 20 after truncation.
        _edgeStrokePaint.Color = OpacityMask(pathOpacity);
        _edgeStrokePaint.StrokeWidth = isSelected ? 3.2f : 2f;
        _edgeStrokePaint.PathEffect = edge.Style == TreeEdgeStyle.Loopback ? BackEdgeDashEffect : null;
        // During recording this only saves; during live drawing it also applies the camera, so the
        // world-space path lands on screen.
        var count = BeginWorldDraw(canvas);
        canvas.DrawPath(edge.Path, _edgeStrokePaint);
        canvas.RestoreToCount(count);
        _edgeStrokePaint.Shader = null;
        _edgeStrokePaint.Color = SKColors.White;
        _edgeStrokePaint.PathEffect = null;
    }

    /// <summary>
    /// One save and camera transform covers all arrowheads; each arrow is filled with the darkened
    /// target colour at its path opacity.
    /// </summary>
    private void DrawArrowheads(SKCanvas canvas)
    {
        var count = BeginWorldDraw(canvas);
        for (var index = 0; index < _edges.Count; index++)
        {
            var edge = _edges[index];
            _edgeArrowPaint.Color = WithOpacity(edge.ToColor, PathOpacity(edge.Key, 0.08f));
            canvas.DrawPath(edge.ArrowPath, _edgeArrowPaint);
        }

        canvas.RestoreToCount(count);
    }

    /// <summary>
    /// Draws the leader line, the rounded box and up to LabelLines.Count text lines for an edge
    /// with a label box. Edges without a label box draw nothing.
    /// </summary>
    private void DrawEdgeLabel(SKCanvas canvas, CachedEdge edge, float pathOpacity)
    {
        if (edge.LabelWorldRect is not { } worldRect)
        {
            return;
        }

        var rect = Project(worldRect);
        var center = new SKPoint((rect.Left + rect.Right) / 2f, (rect.Top + rect.Bottom) / 2f);
        var anchor = Project(new PointD(edge.LabelAnchorX, edge.LabelAnchorY));
        var dx = center.X - anchor.X;
        var dy = center.Y - anchor.Y;
        // The leader line is drawn only when the box centre and the anchor are more than 1 unit
        // apart (squared distance above 1); for example, an offset of (0.6, 0.6) gives 0.72, and
        // no line is drawn.
        if ((dx * dx) + (dy * dy) > 1f)
        {
            _edgeLeaderPaint.Color = WithOpacity(edge.BorderColor, pathOpacity);
            canvas.DrawLine(anchor, center, _edgeLeaderPaint);
        }

        // Corner radius 6 in world units, scaled by the camera when drawing live.
        var radius = ScaledLength(6);

        _edgeLabelBgPaint.Color = WithOpacity(ThemedContentSurfaceColor, pathOpacity);
        canvas.DrawRoundRect(rect, radius, radius, _edgeLabelBgPaint);
        _edgeLabelBorderPaint.Color = WithOpacity(edge.BorderColor, pathOpacity);
        canvas.DrawRoundRect(rect, radius, radius, _edgeLabelBorderPaint);

        _edgeLabelTextPaint.Color = WithOpacity(WithAlpha(ThemedLabelColor, 235), pathOpacity);
        var clipCount = BeginWorldDraw(canvas);
        var labelRect = new SKRect(
            (float)worldRect.Left,
            (float)worldRect.Top,
            (float)worldRect.Right,
            (float)worldRect.Bottom);
        // The text clip is inset 4 units from the top and bottom, at most half the height; for
        // example, a box 6 units tall is inset by 3 on each side.
        canvas.ClipRect(Inset(labelRect, 0, 4), SKClipOperation.Intersect, true);
        var yWorld = worldRect.Top + 4d + 11d;
        const double lineHeight = 11 * 1.18;
        for (var index = 0; index < edge.LabelLines.Count; index++)
        {
            DrawLabel(
                canvas,
                edge.LabelLines[index],
                (float)(worldRect.Left + 8),
                (float)(yWorld + (index * lineHeight)),
                11f,
                _edgeLabelTextPaint,
                SKTextAlign.Left,
                true);
        }

        canvas.RestoreToCount(clipCount);
    }

    /// <summary>
    /// Only reached while recording, so Project and ScaledLength yield world units here. Connector
    /// chips use a 6-unit radius, a surface-coloured fill and a darkened-fill border; other nodes
    /// use a 10-unit radius and their own fill.
    /// </summary>
    private void DrawNodes(SKCanvas canvas)
    {
        for (var index = 0; index < _nodes.Count; index++)
        {
            var node = _nodes[index];
            var drawWorldRect = node.WorldRect;
            var rect = Project(drawWorldRect);
            var pathOpacity = PathOpacity(node.Key, 0.12f);
            var connectorChip = node.Presentation == TreeNodePresentation.ConnectorChip;
            var radius = ScaledLength(connectorChip ? 6 : 10);

            _nodeFillPaint.Color = WithOpacity(connectorChip ? ThemedContentSurfaceColor : node.Fill, pathOpacity);
            canvas.DrawRoundRect(rect, radius, radius, _nodeFillPaint);

            // For other nodes, a fully transparent border colour falls back to a colour derived
            // from the fill through ThemedContrastingLabelColor with 72 as its second argument.
            var border = connectorChip
                ? Darken(node.Fill, 0.72)
                : node.BorderColor.Alpha == 0
                    ? ThemedContrastingLabelColor(node.Fill, 72)
                    : node.BorderColor;
            _nodeBorderPaint.Color = WithOpacity(border, pathOpacity);
            canvas.DrawRoundRect(rect, radius, radius, _nodeBorderPaint);

            // The clip keeps labels, glyphs and markers from spilling outside the node's rounded
            // box.
            var clipCount = canvas.Save();
            canvas.ClipRect(rect, SKClipOperation.Intersect, true);
            DrawNodeLabel(canvas, node, drawWorldRect, pathOpacity);
            canvas.RestoreToCount(clipCount);
        }
    }

    /// <summary>
    /// drawBelow selects between the effects' below and above layers, so the same keys are walked
    /// twice per frame. A key both selected and hovered is drawn once.
    /// </summary>
    private void DrawNodeEffects(SKCanvas canvas, bool drawBelow)
    {
        var nowTicks = RenderClock.NowTicks;
        for (var index = 0; index < _selectedIdsBuffer.Count; index++)
        {
            DrawNodeEffect(canvas, _selectedIdsBuffer[index], nowTicks, drawBelow);
        }

        for (var index = 0; index < _hoveredIdsBuffer.Count; index++)
        {
            var key = _hoveredIdsBuffer[index];
            if (!Contains(_selectedIdsBuffer, key))
            {
                DrawNodeEffect(canvas, key, nowTicks, drawBelow);
            }
        }
    }

    private void DrawNodeEffect(SKCanvas canvas, ChartDatumKey key, long nowTicks, bool drawBelow)
    {
        // Only series 0 keys are nodes; the uint cast rejects negative and too-large indices in
        // one test.
        if (key.Series != 0 || (uint)key.Index >= (uint)_nodes.Count)
        {
            return;
        }

        var node = _nodes[key.Index];
        if (!IsVisible(node.WorldRect))
        {
            return;
        }

        // Effects work in screen space, so the world rectangle is projected with the current
        // camera.
        var screenRect = WorldToScreen(node.WorldRect);
        if (drawBelow)
        {
            Effects!.DrawBelow(canvas, key, screenRect, nowTicks);
            return;
        }

        Effects!.DrawAbove(canvas, key, screenRect, nowTicks);
    }

    /// <summary>
    /// Draws a live underline one unit above the bottom of the hovered link rectangle. Out-of-range
    /// ordinals, including -1, or a node without link rectangles draw nothing.
    /// </summary>
    private void DrawHoveredLabelLinkOverlay(SKCanvas canvas)
    {
        if ((uint)_hoveredLabelLinkNodeOrdinal >= (uint)_nodes.Count)
        {
            return;
        }

        var node = _nodes[_hoveredLabelLinkNodeOrdinal];
        var labelLinkRects = node.LabelLinkRects;
        if (labelLinkRects is null || (uint)_hoveredLabelLinkOrdinal >= (uint)labelLinkRects.Count)
        {
            return;
        }

        var pathOpacity = PathOpacity(node.Key, 0.12f);
        // The underline uses the same colour rule as the node label text, so it matches the text
        // it sits under.
        _nodeLabelLinkUnderlinePaint.Color = WithOpacity(
            node.Presentation == TreeNodePresentation.ConnectorChip
                ? WithAlpha(ThemedLabelColor, 235)
                : ThemedContrastingLabelColor(node.Fill, node.TextColor.Alpha),
            pathOpacity);
        var labelLinkRect = labelLinkRects[_hoveredLabelLinkOrdinal];
        var y = labelLinkRect.Bottom - 1d;
        var start = WorldToScreen(new PointD(labelLinkRect.Left, y));
        var end = WorldToScreen(new PointD(labelLinkRect.Right, y));
        canvas.DrawLine(start, end, _nodeLabelLinkUnderlinePaint);
    }

    /// <summary>
    /// Edge badges are drawn before node badges, so a node badge covers an overlapping edge badge.
    /// </summary>
    private void DrawOutcomeBadges(SKCanvas canvas)
    {
        for (var index = 0; index < _edges.Count; index++)
        {
            var edge = _edges[index];
            if (edge.OutcomeBadge is { } edgeBadge)
            {
                DrawOutcomeBadge(canvas, edgeBadge, PathOpacity(edge.Key, 0.08f));
            }
        }

        for (var index = 0; index < _nodes.Count; index++)
        {
            var node = _nodes[index];
            if (node.OutcomeBadge is { } nodeBadge)
            {
                DrawOutcomeBadge(canvas, nodeBadge, PathOpacity(node.Key, 0.12f));
            }
        }
    }

    /// <summary>
    /// Draws a filled circle with a surface-coloured ring, then centres the label on it using its
    /// measured bounds rather than its baseline.
    /// </summary>
    private void DrawOutcomeBadge(SKCanvas canvas, CachedOutcomeBadge badge, float pathOpacity)
    {
        var rect = Project(badge.WorldRect);
        var cx = (rect.Left + rect.Right) / 2f;
        var cy = (rect.Top + rect.Bottom) / 2f;
        // The radius is half the shorter side, so a non-square badge rectangle still gives a
        // circle inside it.
        var r = Math.Min(rect.Width, rect.Height) / 2f;

        _outcomeBadgeFillPaint.Color = WithOpacity(badge.Color, pathOpacity);
        canvas.DrawCircle(cx, cy, r, _outcomeBadgeFillPaint);
        _outcomeBadgeBorderPaint.Color = WithOpacity(ThemedContentSurfaceColor, pathOpacity);
        canvas.DrawCircle(cx, cy, r, _outcomeBadgeBorderPaint);

        var fontSize = ScaledLength(12);
        var font = badge.UsesOutcomeGlyph
            ? GetFont(PhosphorGlyphs.SkiaTypeface(PhosphorWeight.Bold), fontSize)
            : GetFont(fontSize, false);
        _outcomeBadgeTextPaint.Color = WithOpacity(ThemedContrastingLabelColor(badge.Color, 255), pathOpacity);
        // Subtracting the middle of the measured ink bounds centres the glyph on both axes,
        // whatever the font's ascent or side bearings.
        _ = font.MeasureText(badge.Label, out var bounds);
        canvas.DrawText(
            badge.Label,
            cx - ((bounds.Left + bounds.Right) / 2f),
            cy - ((bounds.Top + bounds.Bottom) / 2f),
            font,
            _outcomeBadgeTextPaint);
    }

    /// <summary>
    /// Returns 1 when no highlight is active or the key is on the lit path, and offPathOpacity
    /// otherwise.
    /// </summary>
    private float PathOpacity(ChartDatumKey key, float offPathOpacity)
    {
        return _litPathIds is null || _litPathSet.Contains(key) ? 1f : offPathOpacity;
    }

    /// <summary>
    /// Always saves, so callers restore with the returned count; the camera transform is added only
    /// for live drawing, because the recorded picture stays in world units.
    /// </summary>
    private int BeginWorldDraw(SKCanvas canvas)
    {
        var count = canvas.Save();
        if (_recordingStaticContent)
        {
            return count;
        }

        canvas.Translate((float)Camera.OffsetX, (float)Camera.OffsetY);
        canvas.Scale((float)Camera.Scale);
        return count;
    }

    /// <summary>
    /// While recording, this passes world coordinates through; otherwise it converts to screen
    /// coordinates with the base class projection.
    /// </summary>
    private SKRect Project(Rect rectangle)
    {
        return _recordingStaticContent
            ? new SKRect(rectangle.Left, rectangle.Top, rectangle.Right, rectangle.Bottom)
            : WorldToScreen(rectangle);
    }

    private SKPoint Project(PointD point)
    {
        return _recordingStaticContent
            ? new SKPoint((float)point.X, (float)point.Y)
            : WorldToScreen(point);
    }

    /// <summary>
    /// Returns world lengths unchanged while recording, and camera-scaled lengths otherwise; for
    /// example, 6 at scale 1.5 gives 9.
    /// </summary>
    private float ScaledLength(double worldLength)
    {
        return (float)(_recordingStaticContent ? worldLength : worldLength * Camera.Scale);
    }

    /// <summary>
    /// A linear scan over a small per-frame buffer, used to skip hovered keys that are already
    /// selected.
    /// </summary>
    private static bool Contains(IReadOnlyList<ChartDatumKey> ids, ChartDatumKey key)
    {
        for (var index = 0; index < ids.Count; index++)
        {
            if (ids[index].Equals(key))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Rounds each edge with Math.Round's default round-half-to-even; for example, a 81×30 node
    /// centred at (100,50) spans X 59.5 to 140.5 and becomes 60 to 140.
    /// </summary>
    private static Rect ToCoreRect(RectD r)
    {
        return new Rect(
            (int)Math.Round(r.X),
            (int)Math.Round(r.Y),
            (int)Math.Round(r.Right),
            (int)Math.Round(r.Bottom));
    }

    /// <summary>
    /// Converts edge coordinates back to position and size, for the geometry helpers that take a
    /// RectD.
    /// </summary>
    private static RectD ToRectD(Rect r)
    {
        return new RectD(r.Left, r.Top, r.Right - r.Left, r.Bottom - r.Top);
    }

    /// <summary>
    /// Floors the left and top and ceils the right and bottom, so the integer rectangle always
    /// contains the float one; for example, Left 3.2 and Right 7.1 become 3 and 8.
    /// </summary>
    private static Rect ToCoreRect(SKRect r)
    {
        return new Rect(
            (int)Math.Floor(r.Left),
            (int)Math.Floor(r.Top),
            (int)Math.Ceiling(r.Right),
            (int)Math.Ceiling(r.Bottom));
    }

    private static SKPoint ToSkPoint(PointD p)
    {
        return new SKPoint((float)p.X, (float)p.Y);
    }

    /// <summary>
    /// Scales RGB by the clamped factor and keeps alpha; for example, 0.72 turns (200,100,50) into
    /// (144,72,36).
    /// </summary>
    private static SKColor Darken(SKColor color, double factor)
    {
        factor = Math.Clamp(factor, 0, 1);
        return new SKColor((byte)(color.Red * factor), (byte)(color.Green * factor), (byte)(color.Blue * factor), color.Alpha);
    }

    /// <summary>
    /// Projects the sample onto the start→end segment and linearly blends all four channels at that
    /// position. Example: start (0,0), end (100,0) and sample (25,40) give t 0.25, so red 200→100
    /// becomes 175.
    /// </summary>
    private static SKColor SampleGradientColor(SKColor from, SKColor to, SKPoint start, SKPoint end, SKPoint sample)
    {
        var dx = end.X - start.X;
        var dy = end.Y - start.Y;
        var lengthSq = (dx * dx) + (dy * dy);
        // A zero-length segment has no direction, so the start colour is returned.
        if (lengthSq <= float.Epsilon)
        {
            return from;
        }

        // t is clamped to 0..1, so samples beyond either end take that end's colour.
        var t = ((sample.X - start.X) * dx + (sample.Y - start.Y) * dy) / lengthSq;
        t = Math.Clamp(t, 0, 1);
        return new SKColor(
            (byte)(from.Red + ((to.Red - from.Red) * t)),
            (byte)(from.Green + ((to.Green - from.Green) * t)),
            (byte)(from.Blue + ((to.Blue - from.Blue) * t)),
            (byte)(from.Alpha + ((to.Alpha - from.Alpha) * t)));
    }

    private static SKColor WithAlpha(SKColor color, byte alpha)
    {
        return new SKColor(color.Red, color.Green, color.Blue, alpha);
    }

    /// <summary>
    /// Multiplies the existing alpha rather than replacing it; for example, alpha 200 at 0.08
    /// becomes 16.
    /// </summary>
    private static SKColor WithOpacity(SKColor color, float opacity)
    {
        return new SKColor(color.Red, color.Green, color.Blue, (byte)Math.Clamp(color.Alpha * opacity, 0f, 255f));
    }

    /// <summary>
    /// Returns white with the given opacity, for use as the paint colour under a shader; for
    /// example, 0.12 gives alpha 30.
    /// </summary>
    private static SKColor OpacityMask(float opacity)
    {
        return new SKColor(255, 255, 255, (byte)Math.Clamp(255f * opacity, 0f, 255f));
    }

    /// <summary>
    /// Each cut is limited to half the size on its axis, so the result can shrink to zero but never
    /// turns inside out.
    /// </summary>
    private static SKRect Inset(SKRect rect, float horizontal, float vertical)
    {
        var cutX = Math.Min(horizontal, rect.Width / 2);
        var cutY = Math.Min(vertical, rect.Height / 2);
        return new SKRect(rect.Left + cutX, rect.Top + cutY, rect.Right - cutX, rect.Bottom - cutY);
    }

    /// <summary>
    /// Draws everything inside a node in order: marker divider, semantic and terminal glyphs, the
    /// centred text block, the marker, its relationship ring and the valence glyph. It returns
    /// early when there is no text, marker or semantic or terminal glyph.
    /// </summary>
    private void DrawNodeLabel(SKCanvas canvas, CachedNode node, Rect drawWorldRect, float pathOpacity)
    {
        if (node.LabelLines.Count == 0
            && node.Marker == TreeNodeMarker.None
            && node.SemanticGlyph is null
            && node.TerminalGlyph is null)
        {
            return;
        }

        // Connector chips use the themed label colour at alpha 235; other nodes use a colour that
        // contrasts with their fill, keeping the node text alpha.
        var textColor = WithOpacity(
            node.Presentation == TreeNodePresentation.ConnectorChip
                ? WithAlpha(ThemedLabelColor, 235)
                : ThemedContrastingLabelColor(node.Fill, node.TextColor.Alpha),
            pathOpacity);
        _nodeLabelPaint.Color = textColor;
        // The text is centred between the label insets rather than in the full node, which leaves
        // room for marker and glyph columns.
        var textLeft = drawWorldRect.Left + node.LabelLeftInsetPx;
        var textRight = drawWorldRect.Right - node.LabelRightInsetPx;
        var textCenterX = (textLeft + textRight) / 2.0;
        var centerY = (drawWorldRect.Top + drawWorldRect.Bottom) / 2.0;
        var lineHeight = node.LabelFontSize * node.LabelLineHeightMultiplier;
        var blockHeight = lineHeight * (node.LabelLines.Count - 1);
        // Centres the block vertically, with 0.35 of the font size as a baseline offset. Example:
        // 13-point, 3 lines, centre y 100 give a line height of 15.34, a block of 30.68 and a
        // first baseline of 89.21.
        var firstBaseline = centerY - (blockHeight / 2.0) + (node.LabelFontSize * 0.35);

        if (node.Marker != TreeNodeMarker.None)
        {
            DrawNodeMarkerWell(canvas, drawWorldRect, node.PaddingHPx, textColor);
        }

        if (node.SemanticGlyph is { } semanticGlyph)
        {
            DrawNodeSemanticGlyph(canvas, semanticGlyph, drawWorldRect, node.PaddingHPx, WithOpacity(textColor, 0.82f));
        }

        if (node.TerminalGlyph is { } terminalGlyph)
        {
            DrawNodeTerminalGlyph(canvas, terminalGlyph, drawWorldRect, node.PaddingHPx, WithOpacity(textColor, 0.9f));
        }

        // While recording, this adds no transform, so the world-space baselines computed above are
        // used directly.
        var clipCount = BeginWorldDraw(canvas);

        for (var index = 0; index < node.LabelLines.Count; index++)
        {
            DrawLabel(
                canvas,
                node.LabelLines[index],
                (float)textCenterX,
                (float)(firstBaseline + (index * lineHeight)),
                (float)node.LabelFontSize,
                _nodeLabelPaint,
                SKTextAlign.Center,
                true);
        }

        canvas.RestoreToCount(clipCount);

        // A transparent marker colour falls back to the text colour, which already carries path
        // opacity; otherwise path opacity is applied here.
        var markerColor = node.MarkerColor.Alpha == 0 ? textColor : WithOpacity(node.MarkerColor, pathOpacity);
        DrawNodeMarker(canvas, node.Marker, drawWorldRect, node.PaddingHPx, markerColor);
        if (node.RelationshipAccentColor is { } relationshipAccentColor)
        {
            DrawNodeMarkerRelationshipRing(canvas, drawWorldRect, node.PaddingHPx, WithOpacity(relationshipAccentColor, pathOpacity));
        }

        if (node.ValenceGlyph is { } valenceGlyph)
        {
            DrawNodeValenceGlyph(canvas, valenceGlyph, drawWorldRect, node.PaddingHPx, textColor);
        }
    }

    /// <summary>
    /// Draws the named icon glyph in the top-right corner, inset by the padding plus 4 units, at
    /// 12-point size; for example, a padded corner at (200,40) centres it near (190,50). Unknown
    /// glyph names draw nothing.
    /// </summary>
    private void DrawNodeValenceGlyph(
        SKCanvas canvas,
        string valenceGlyph,
        Rect drawWorldRect,
        double horizontalPadding,
        SKColor color)
    {
        var glyph = PhosphorGlyphs.Glyph(valenceGlyph);
        if (glyph is null)
        {
            return;
        }

        var fontSize = ScaledLength(12);
        var scaledPadding = ScaledLength(4);
        var cornerScreen = Project(new PointD(drawWorldRect.Right - horizontalPadding, drawWorldRect.Top));
        var centerX = cornerScreen.X - scaledPadding - (fontSize / 2f);
        var centerY = cornerScreen.Y + scaledPadding + (fontSize / 2f);
        var font = GetFont(PhosphorGlyphs.SkiaTypeface(PhosphorWeight.Bold), fontSize);
        _valenceGlyphPaint.Color = color;
        _ = font.MeasureText(glyph, out var bounds);
        canvas.DrawText(
            glyph,
            centerX - ((bounds.Left + bounds.Right) / 2f),
            centerY - ((bounds.Top + bounds.Bottom) / 2f),
            font,
            _valenceGlyphPaint);
    }

    /// <summary>
    /// Draws the semantic glyph centred in the cell from TimelineTreeGeometry, with the font size
    /// equal to the cell width.
    /// </summary>
    private void DrawNodeSemanticGlyph(
        SKCanvas canvas,
        string semanticGlyph,
        Rect drawWorldRect,
        double horizontalPadding,
        SKColor color)
    {
        var cell = TimelineTreeGeometry.NodeSemanticGlyphCell(ToRectD(drawWorldRect), horizontalPadding);
        var fontSize = ScaledLength(cell.Width);
        var center = Project(new PointD(cell.CenterX, cell.CenterY));
        var font = GetFont(PhosphorGlyphs.SkiaTypeface(PhosphorWeight.Bold), fontSize);
        _valenceGlyphPaint.Color = color;
        _ = font.MeasureText(semanticGlyph, out var bounds);
        canvas.DrawText(
            semanticGlyph,
            center.X - ((bounds.Left + bounds.Right) / 2f),
            center.Y - ((bounds.Top + bounds.Bottom) / 2f),
            font,
            _valenceGlyphPaint);
    }

    /// <summary>
    /// Same as the semantic glyph, but placed in the terminal glyph cell.
    /// </summary>
    private void DrawNodeTerminalGlyph(
        SKCanvas canvas,
        string terminalGlyph,
        Rect drawWorldRect,
        double horizontalPadding,
        SKColor color)
    {
        var cell = TimelineTreeGeometry.NodeTerminalGlyphCell(ToRectD(drawWorldRect), horizontalPadding);
        var fontSize = ScaledLength(cell.Width);
        var center = Project(new PointD(cell.CenterX, cell.CenterY));
        var centerX = center.X;
        var centerY = center.Y;
        var font = GetFont(PhosphorGlyphs.SkiaTypeface(PhosphorWeight.Bold), fontSize);
        _valenceGlyphPaint.Color = color;
        _ = font.MeasureText(terminalGlyph, out var bounds);
        canvas.DrawText(
            terminalGlyph,
            centerX - ((bounds.Left + bounds.Right) / 2f),
            centerY - ((bounds.Top + bounds.Bottom) / 2f),
            font,
            _valenceGlyphPaint);
    }

    /// <summary>
    /// A faint vertical line (alpha about 48 out of 255 of the label colour) 20.5 units past the
    /// padding, 5 units short of the top and bottom; with padding 14 at left 0, it sits at x 34.5.
    /// </summary>
    private void DrawNodeMarkerWell(
        SKCanvas canvas,
        Rect drawWorldRect,
        double horizontalPadding,
        SKColor labelColor)
    {
        var dividerX = drawWorldRect.Left + horizontalPadding + 20.5;
        var dividerTop = Project(new PointD(dividerX, drawWorldRect.Top + 5));
        var dividerBottom = Project(new PointD(dividerX, drawWorldRect.Bottom - 5));
        // The marker paint is shared, so style, colour and width are all set here before drawing.
        _nodeMarkerPaint.Style = SKPaintStyle.Stroke;
        _nodeMarkerPaint.Color = WithOpacity(labelColor, 48f / 255f);
        _nodeMarkerPaint.StrokeWidth = 1;
        canvas.DrawLine(dividerTop, dividerBottom, _nodeMarkerPaint);
    }

    /// <summary>
    /// Draws a 16-unit marker at MarkerCenterWorld, with radius 6.08 (0.38) for lines and 4.96
    /// (0.31) for the small shapes; each case sets the fill or stroke style it needs on the shared
    /// paint.
    /// </summary>
    private void DrawNodeMarker(
        SKCanvas canvas,
        TreeNodeMarker marker,
        Rect drawWorldRect,
        double horizontalPadding,
        SKColor color)
    {
        if (marker == TreeNodeMarker.None)
        {
            return;
        }

        var center = Project(MarkerCenterWorld(drawWorldRect, horizontalPadding));
        var size = ScaledLength(16);
        var radius = size * 0.38f;
        var smallRadius = size * 0.31f;
        _nodeMarkerPaint.Color = color;
        _nodeMarkerPaint.StrokeWidth = ScaledLength(1.8);
        switch (marker)
        {
            case TreeNodeMarker.Manuscript:
                _nodeMarkerPaint.Style = SKPaintStyle.Stroke;
                canvas.DrawLine(center.X - radius, center.Y + radius, center.X + radius, center.Y - radius, _nodeMarkerPaint);
                canvas.DrawLine(center.X - radius, center.Y + radius, center.X - (radius / 2), center.Y + radius, _nodeMarkerPaint);
                canvas.DrawLine(center.X + (radius / 2), center.Y - radius, center.X + radius, center.Y - radius, _nodeMarkerPaint);
                break;

            case TreeNodeMarker.PlanShift:
                _nodeMarkerPaint.Style = SKPaintStyle.Fill;
                DrawDiamond(canvas, center, smallRadius);
                break;

            case TreeNodeMarker.PlanBeat:
                _nodeMarkerPaint.Style = SKPaintStyle.Stroke;
                DrawDiamond(canvas, center, smallRadius);
                break;

            case TreeNodeMarker.SceneConsequence:
                _nodeMarkerPaint.Style = SKPaintStyle.Fill;
                canvas.DrawCircle(center, smallRadius, _nodeMarkerPaint);
                break;

            case TreeNodeMarker.ChoiceConsequence:
                _nodeMarkerPaint.Style = SKPaintStyle.Stroke;
                canvas.DrawLine(center.X, center.Y + radius, center.X, center.Y, _nodeMarkerPaint);
                canvas.DrawLine(center.X, center.Y, center.X - radius, center.Y - radius, _nodeMarkerPaint);
                canvas.DrawLine(center.X, center.Y, center.X + radius, center.Y - radius, _nodeMarkerPaint);
                _nodeMarkerPaint.Style = SKPaintStyle.Fill;
                canvas.DrawCircle(center.X - radius, center.Y - radius, ScaledLength(1.8), _nodeMarkerPaint);
                canvas.DrawCircle(center.X + radius, center.Y - radius, ScaledLength(1.8), _nodeMarkerPaint);
                break;

            // None returns earlier, so only unlisted marker values reach this throw.
            default:
                throw new ArgumentOutOfRangeException(nameof(marker), marker, null);
        }
    }

    /// <summary>
    /// Draws a square rotated 45° about the centre; radius is half the side, so the corners sit
    /// radius × √2 away, about 7.0 for 4.96.
    /// </summary>
    private void DrawDiamond(SKCanvas canvas, SKPoint center, float radius)
    {
        var count = canvas.Save();
        canvas.Translate(center);
        canvas.RotateDegrees(45);
        canvas.DrawRect(-radius, -radius, radius, radius, _nodeMarkerPaint);
        canvas.RestoreToCount(count);
    }

    /// <summary>
    /// Outlines a ring of radius 7.36 (0.46 of 16) around the marker centre, so it clears the
    /// 6.08-radius marker strokes.
    /// </summary>
    private void DrawNodeMarkerRelationshipRing(
        SKCanvas canvas,
        Rect drawWorldRect,
        double horizontalPadding,
        SKColor color)
    {
        var center = Project(MarkerCenterWorld(drawWorldRect, horizontalPadding));
        var radius = ScaledLength(16) * 0.46f;
        _nodeMarkerPaint.Color = color;
        _nodeMarkerPaint.Style = SKPaintStyle.Stroke;
        _nodeMarkerPaint.StrokeWidth = ScaledLength(1.4);
        canvas.DrawCircle(center, radius, _nodeMarkerPaint);
    }

    /// <summary>
    /// Horizontally, the marker sits 12.5 units past the padding, 8 units left of the divider at
    /// 20.5.
    /// </summary>
    private static PointD MarkerCenterWorld(Rect drawWorldRect, double horizontalPadding)
    {
        // The glyph column stays vertically centred on the node.
        return new PointD(drawWorldRect.Left + horizontalPadding + 12.5, (drawWorldRect.Top + drawWorldRect.Bottom) / 2d);
    }

    /// <summary>
    /// Disposes each edge's native objects and every instance paint. The dash effect is static and
    /// shared by all panels, so it is left alone.
    /// </summary>
    protected override void DisposeLeafResources()
    {
        foreach (var edge in _edges)
        {
            edge.Dispose();
        }

        _edges.Clear();
        _staticContent.Invalidate();
        _edgeArrowPaint.Dispose();
        _edgeLabelBgPaint.Dispose();
        _edgeLabelBorderPaint.Dispose();
        _edgeLabelTextPaint.Dispose();
        _edgeLeaderPaint.Dispose();
        _edgeStrokePaint.Dispose();
        _nodeFillPaint.Dispose();
        _nodeBorderPaint.Dispose();
        _nodeMarkerPaint.Dispose();
        _nodeLabelPaint.Dispose();
        _nodeLabelLinkUnderlinePaint.Dispose();
        _outcomeBadgeBorderPaint.Dispose();
        _outcomeBadgeFillPaint.Dispose();
        _outcomeBadgeTextPaint.Dispose();
        _valenceGlyphPaint.Dispose();
    }

    /// <summary>
    /// The build-time snapshot of one node; colours are already converted to SKColor, and the label
    /// lines and insets are fixed for the current font size.
    /// </summary>
    private readonly record struct CachedNode(
        ChartDatumKey Key,
        Rect WorldRect,
        IReadOnlyList<string> LabelLines,
        SKColor Fill,
        SKColor TextColor,
        double PaddingHPx,
        double PaddingVPx,
        TreeNodeMarker Marker,
        SKColor MarkerColor,
        SKColor BorderColor,
        double LabelLeftInsetPx,
        double LabelRightInsetPx,
        SKColor? RelationshipAccentColor = null,
        string? ValenceGlyph = null,
        CachedOutcomeBadge? OutcomeBadge = null,
        string? SemanticGlyph = null,
        string? TerminalGlyph = null,
        IReadOnlyList<Rect>? LabelLinkRects = null,
        TreeNodePresentation Presentation = TreeNodePresentation.FocusCard,
        double LabelFontSize = 13,
        double LabelLineHeightMultiplier = 1.18);

    /// <summary>
    /// Label holds either the check glyph or the count text; UsesOutcomeGlyph selects the icon
    /// typeface when drawing.
    /// </summary>
    private readonly record struct CachedOutcomeBadge(
        Rect WorldRect,
        SKColor Color,
        string Label,
        bool UsesOutcomeGlyph);

    /// <summary>
    /// A mutable record that owns three native Skia objects: Path, Gradient and ArrowPath. The
    /// null-forgiving fields are all assigned by BuildCachedEdge's initializer.
    /// </summary>
    private sealed class CachedEdge
    {
        public SKPath ArrowPath = null!;
        public SKColor BorderColor;
        public Rect FromWorldRect;
        public SKShader Gradient = null!;
        public TreeEdgeStyle Style;
        public ChartDatumKey Key;
        public string? Label;
        public IReadOnlyList<string> LabelLines = [];
        public double LabelAnchorX;
        public double LabelAnchorY;
        public Rect? LabelWorldRect;
        public CachedOutcomeBadge? OutcomeBadge;
        public SKPath Path = null!;
        public SKColor ToColor;
        public Rect ToWorldRect;
        public Rect WorldBounds;

        /// <summary>
        /// Releases the curve, the shader and the arrowhead; the entry must not be drawn
        /// afterwards.
        /// </summary>
        public void Dispose()
        {
            Path.Dispose();
            Gradient.Dispose();
            ArrowPath.Dispose();
        }
    }
}
