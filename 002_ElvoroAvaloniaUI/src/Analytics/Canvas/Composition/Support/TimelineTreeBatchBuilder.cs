/*
 * Turns a timeline tree model into a render batch and world-space hit placements. Nodes are
 * measured first, and edges are kept only if their two ends are distinct known nodes. A layered
 * layout then places the nodes using only the non-loopback edges, and loopback edges are routed
 * afterwards as arcs. Edge midpoints anchor optional outcome badges and labels, and labels are
 * moved vertically so they stay clear of nodes and badges. Many arrays share the edge index taken
 * from the filtered edge list, and contentBounds grows as arcs, badges and labels are added. An
 * optional callback brackets the layout and declutter phases.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SkiaSharp;
using Elvoro.AvaloniaUI.Analytics.Canvas.Composition.Messages;
using Elvoro.VisualCore.Color;
using Elvoro.VisualCore.Analytics.Timelines;
using Elvoro.VisualCore.Geometry;
using Elvoro.VisualCore.Graph;
using Elvoro.Rendering.Canvas.Composition.Support;
using Elvoro.Rendering.Media.Phosphor;

namespace Elvoro.AvaloniaUI.Analytics.Canvas.Composition.Support;

internal static class TimelineTreeBatchBuilder
{
	/// <summary>
	/// Iteration cap handed to the vertical declutter; it also sets the worst-case comparison
	/// estimate that is reported.
	/// </summary>
	private const int LabelDeclutterIterations = 24;
	/// <summary>
	/// Node bounds and edge badges are inflated by this amount before they become label obstacles,
	/// so resolved labels keep a margin from them.
	/// </summary>
	private const double NodeObstacleInflationWorldPixels = 6;
	/// <summary>
	/// Label text used when an edge's reason is null, empty or whitespace.
	/// </summary>
	private const string UnspecifiedConnectorReason = "Continues";

	/// <summary>
	/// Passes a null callback, so every reportProfilePhase?.Invoke in BuildCore is skipped.
	/// </summary>
	internal static TimelineTreeBatchBuild Build(
		TimelineTreeData model,
		RgbaColor graphNodeFallback,
		RgbaColor labelColor,
		string fontFamily) =>
		BuildCore(model, graphNodeFallback, labelColor, fontFamily, reportProfilePhase: null);

	/// <summary>
	/// The callback gets a phase name, true at the start and false at the end, and a
	/// space-separated key=value detail string.
	/// </summary>
	internal static TimelineTreeBatchBuild Build(
		TimelineTreeData model,
		RgbaColor graphNodeFallback,
		RgbaColor labelColor,
		string fontFamily,
		Action<string, bool, string> reportProfilePhase)
	{
		ArgumentNullException.ThrowIfNull(reportProfilePhase);
		return BuildCore(
			model,
			graphNodeFallback,
			labelColor,
			fontFamily,
			reportProfilePhase);
	}

	private static TimelineTreeBatchBuild BuildCore(
		TimelineTreeData model,
		RgbaColor graphNodeFallback,
		RgbaColor labelColor,
		string fontFamily,
		Action<string, bool, string> reportProfilePhase)
	{
		ArgumentNullException.ThrowIfNull(model);
		ArgumentNullException.ThrowIfNull(fontFamily);

		// One quantized 11-point font measures both node concept text and edge labels; the cache
		// is disposed when the build returns.
		using var fontCache = new SkiaFontCache(128);
		var edgeFont = fontCache.GetFont(
			fontFamily,
			ChartFrameModelBase.QuantizeFontSize(11d),
			false);

		// ToDictionary throws on duplicate node ids, so ids must be unique.
		var nodeById = model.Nodes.ToDictionary(node => node.Id);
		// Both arrays run parallel to model.Nodes, and that same index is reused as the placement
		// index later.
		var semanticNodes = new LayeredNode<Guid>[model.Nodes.Length];
		var nodeSpecs = new TreeNodeSpec[model.Nodes.Length];
		for (var index = 0; index < model.Nodes.Length; index++)
		{
			var node = model.Nodes[index];
			var measured = MeasureNode(model.NodePresentation, edgeFont, node);
			semanticNodes[index] = new LayeredNode<Guid>(
				node.Id,
				measured.Width,
				measured.Height,
				node.IsTerminal);
		}

		// Self-edges and edges with an unknown endpoint are dropped here; the order of what
		// remains fixes the edge index used by every later per-edge array.
		var semanticEdges = model.Edges
			.Where(edge => edge.From != edge.To
				&& nodeById.ContainsKey(edge.From)
				&& nodeById.ContainsKey(edge.To))
			.ToArray();
		// Loopbacks are left out of the layout so it only sees forward edges; layout.Edges is then
		// consumed in this same order.
		var acyclicEdges = semanticEdges
			.Where(edge => !edge.IsLoopback)
			.Select(edge => new LayeredEdge<Guid>(edge.From, edge.To))
			.ToArray();

		// When edge labels are shown, the layers and nodes are spaced wider to leave room for
		// labels, and the input order is preserved.
		var layoutOptions = new LayeredLayoutOptions
		{
			LayerSpacing = model.ShowEdgeLabels ? 420 : 280,
			NodeSpacing = model.ShowEdgeLabels ? 120 : 72,
			PadX = 80,
			PadY = 96,
			PreserveInputOrder = model.ShowEdgeLabels,
			AlignTerminalNodesToLastLayer = model.AlignTerminalNodes,
		};

		reportProfilePhase?.Invoke(
			"layered-layout",
			true,
			$"semantic_nodes={semanticNodes.Length} " +
			$"semantic_edges={acyclicEdges.Length}");

		var layout = LayeredGraphLayout.Compute(
			semanticNodes,
			acyclicEdges,
			layoutOptions);
		// Used only in the profiling details.
		var layoutedRoutePointCount = layout.Edges.Sum(
			edge => edge.Points.Count);

		reportProfilePhase?.Invoke(
			"layered-layout",
			false,
			$"layout_nodes={layout.Nodes.Count} " +
			$"layout_edges={layout.Edges.Count} " +
			$"route_points={layoutedRoutePointCount}");

		// Starts from the layout's bounds and is unioned with each loopback arc, badge and
		// resolved label below.
		var contentBounds = layout.ContentBounds;
		var nodePlacements = new TimelineTreeNodePlacement[semanticNodes.Length];
		var nodeCentres = new PointD[semanticNodes.Length];
		var labelObstacles = new List<RectD>(semanticNodes.Length);
		var outcomePlacements = new List<TimelineTreeOutcomePlacement>();
		for (var index = 0; index < semanticNodes.Length; index++)
		{
			var node = model.Nodes[index];
			// The layout is keyed by node id, so placements are looked up by the semantic node's
			// key.
			var placement = layout.Nodes[semanticNodes[index].Key];
			var bounds = RectD.FromCenter(
				placement.Center,
				placement.Width,
				placement.Height);
			labelObstacles.Add(bounds.Inflate(NodeObstacleInflationWorldPixels));
			nodeCentres[index] = placement.Center;
			nodePlacements[index] = new TimelineTreeNodePlacement(
				index,
				semanticNodes[index].Key,
				ToCoreRect(bounds));

			TreeOutcomeBadgeSpec? nodeOutcome = null;
			if (!node.Outcomes.IsDefaultOrEmpty)
			{
				// Node badges sit inside the node's top-right corner, so they are not added to the
				// obstacles or content bounds separately.
				var outcomeRect = NodeOutcomeBadgeRect(bounds);
				nodeOutcome = new TreeOutcomeBadgeSpec(
					ToCoreRect(outcomeRect),
					node.Outcomes.Length,
					RgbaColor.ParseOr(node.Outcomes[0].ColorHex, graphNodeFallback));
				outcomePlacements.Add(new TimelineTreeOutcomePlacement(
					nodeOutcome.Value.WorldRect,
					node.Outcomes,
					false));
			}

			// Only the connector-chip presentation draws the chip style: an 8 corner value, no leading
			// glyph and no terminal flag; all other presentations get a branch or user glyph and a
			// flag on terminal nodes.
			var presentationSkill = model.NodePresentation == TimelineTreeNodePresentation.ConnectorChip;
			nodeSpecs[index] = new TreeNodeSpec(
				node.Id,
				node.Concept,
				placement.Width,
				placement.Height,
				RgbaColor.ParseOr(node.ColorHex, graphNodeFallback),
				labelColor,
				presentationSkill ? 8 : null,
				presentationSkill ? 2 : 2,
				TreeNodeMarker.None,
				default,
				default,
				null,
				null,
				nodeOutcome,
				presentationSkill ? null : PhosphorGlyphs.Glyph(node.IsChoice ? "git-branch" : "user"),
				!presentationSkill && node.IsTerminal ? PhosphorGlyphs.Glyph("flag-checkered") : null,
				null,
				presentationSkill ? TreeNodePresentation.ConnectorChip : TreeNodePresentation.FocusCard);
		}

		var semanticPolylines = new IReadOnlyList<PointD>[semanticEdges.Length];
		var edgeStyles = new TreeEdgeStyle[semanticEdges.Length];
		// Only advances on forward edges, so it walks layout.Edges in step with acyclicEdges; this
		// relies on the layout returning edges in input order.
		var acyclicIndex = 0;
		for (var index = 0; index < semanticEdges.Length; index++)
		{
			var edge = semanticEdges[index];
			if (edge.IsLoopback)
			{
				edgeStyles[index] = TreeEdgeStyle.Loopback;
				// The arc is built from the endpoint placements and the layout's own bounds, not
				// from the growing contentBounds.
				semanticPolylines[index] = TimelineTreeGeometry.LoopbackArc(
					layout.Nodes[edge.From],
					layout.Nodes[edge.To],
					layout.ContentBounds);
				contentBounds = contentBounds.Union(TimelineTreeGeometry.RouteBounds(semanticPolylines[index]));
				continue;
			}

			edgeStyles[index] = TreeEdgeStyle.Forward;
			semanticPolylines[index] = layout.Edges[acyclicIndex++].Points;
		}

		var edgeLabelCentres = new PointD[semanticEdges.Length];
		var edgeOutcomeSpecs = new TreeOutcomeBadgeSpec?[semanticEdges.Length];
		for (var index = 0; index < semanticEdges.Length; index++)
		{
			var edge = semanticEdges[index];
			var attachments = TimelineTreeGeometry.AttachmentPolyline(
				semanticPolylines[index],
				layout.Nodes[edge.From],
				layout.Nodes[edge.To],
				edgeStyles[index]);
			// Loopback attachments are read as four cubic control points and evaluated at t = 0.5;
			// forward edges use the polyline midpoint instead.
			var centre = edgeStyles[index] == TreeEdgeStyle.Loopback
				? TimelineTreeGeometry.CubicPointAt(
					attachments[0], attachments[1], attachments[2], attachments[3], 0.5)
				: Polyline.Midpoint(attachments);
			edgeLabelCentres[index] = centre;
			if (!edge.Outcomes.IsDefaultOrEmpty)
			{
				// A 22×22 badge is centred on the edge midpoint and becomes an obstacle, so the
				// declutter pushes labels away from it.
				var outcomeRect = RectD.FromCenter(
					centre,
					22,
					22);
				var outcome = new TreeOutcomeBadgeSpec(
					ToCoreRect(outcomeRect),
					edge.Outcomes.Length,
					RgbaColor.ParseOr(edge.Outcomes[0].ColorHex, graphNodeFallback));
				edgeOutcomeSpecs[index] = outcome;
				contentBounds = contentBounds.Union(outcomeRect);
				labelObstacles.Add(outcomeRect.Inflate(NodeObstacleInflationWorldPixels));
				outcomePlacements.Add(new TimelineTreeOutcomePlacement(
					outcome.WorldRect,
					edge.Outcomes,
					true));
			}
		}

		// These lists are indexed by label, and labelEdgeIndices maps each label back to its edge;
		// when labels are hidden they stay empty.
		var labelRects = new List<RectD>();
		var labelSizes = new List<(double Width, double Height)>();
		var labelCentres = new List<PointD>();
		var labelEdgeIndices = new List<int>();
		var placedLabelByEdge = new Dictionary<int, (Rect Rect, PointD Centre)>(semanticEdges.Length);
		if (model.ShowEdgeLabels)
		{
			for (var index = 0; index < semanticEdges.Length; index++)
			{
				var edge = semanticEdges[index];
				var label = string.IsNullOrWhiteSpace(edge.Reason)
					? UnspecifiedConnectorReason
					: edge.Reason.Trim();
				var centre = edgeLabelCentres[index];
				var measurement = MeasureEdgeLabel(edgeFont, label);
				labelCentres.Add(centre);
				labelSizes.Add(measurement);
				labelEdgeIndices.Add(index);
				labelRects.Add(RectD.FromCenter(
					centre,
					measurement.Width,
					measurement.Height));
			}
		}

		// Estimate only, for profiling. With 10 labels and 20 obstacles: 45 pairs plus 200
		// label–obstacle checks is 245 per iteration, times 24 gives 5880. The long casts stop the
		// products from overflowing int.
		var labelEdgeCount = labelRects.Count;
		var labelObstacleCount = labelObstacles.Count;
		var labelPairSweepsPerIteration = (long)labelEdgeCount
			* (labelEdgeCount - 1) / 2;
		var labelObstacleSweepsPerIteration = (long)labelEdgeCount
			* labelObstacleCount;
		var worstCaseLabelMovementComparisons = (long)LabelDeclutterIterations
			* (labelPairSweepsPerIteration + labelObstacleSweepsPerIteration);

		reportProfilePhase?.Invoke(
			"label-declutter",
			true,
			$"label_count={labelEdgeCount} " +
			$"obstacle_count={labelObstacleCount} " +
			$"iterations={LabelDeclutterIterations} " +
			$"worst_case_comparisons={worstCaseLabelMovementComparisons}");

		// The returned centres are indexed like labelRects; each rect keeps its size and only its
		// centre moves.
		var resolvedLabelCentres = RectDeclutter.ResolveVertical(
			labelRects,
			labelObstacles,
			12,
			LabelDeclutterIterations,
			0.05);

		reportProfilePhase?.Invoke(
			"label-declutter",
			false,
			$"resolved_labels={resolvedLabelCentres.Length}");

		// The rect is rebuilt around the resolved centre, while the stored centre stays the edge's
		// original midpoint.
		for (var labelIndex = 0; labelIndex < labelEdgeIndices.Count; labelIndex++)
		{
			var edgeIndex = labelEdgeIndices[labelIndex];
			var measurement = labelSizes[labelIndex];
			var resolvedRect = RectD.FromCenter(
				resolvedLabelCentres[labelIndex],
				measurement.Width,
				measurement.Height);
			placedLabelByEdge[edgeIndex] = (
				ToCoreRect(resolvedRect),
				labelCentres[labelIndex]);
			contentBounds = contentBounds.Union(resolvedRect);
		}

		var edgeSpecs = new TreeEdgeSpec[semanticEdges.Length];
		var edgePlacements = new TimelineTreeEdgePlacement[semanticEdges.Length];
		for (var index = 0; index < semanticEdges.Length; index++)
		{
			var edge = semanticEdges[index];
			// Produces the same text as the label pass, so edges without a placed label still
			// carry a name in their placement.
			var label = string.IsNullOrWhiteSpace(edge.Reason)
				? UnspecifiedConnectorReason
				: edge.Reason.Trim();
			var parent = nodeById[edge.From];
			var child = nodeById[edge.To];
			var parentColor = RgbaColor.ParseOr(parent.ColorHex, graphNodeFallback);
			var childColor = RgbaColor.ParseOr(child.ColorHex, graphNodeFallback);
			// A rect exists only for edges that went through the label pass, which means only when
			// ShowEdgeLabels is set.
			var placedLabel = placedLabelByEdge.TryGetValue(index, out var labelPlacement)
				? labelPlacement.Rect
				: (Rect?)null;
			edgePlacements[index] = new TimelineTreeEdgePlacement(
				index,
				edge.Id,
				edge.From,
				edge.To,
				label,
				placedLabel);

			// Edges without a placed label get no text, no rect and zero label coordinates; both
			// branches share the polyline, badge and style.
			edgeSpecs[index] = placedLabel is null
				? new TreeEdgeSpec(
					edge.Id,
					edge.From,
					edge.To,
					parentColor,
					childColor,
					null,
					null,
					0,
					0,
					semanticPolylines[index],
					edgeOutcomeSpecs[index],
					edgeStyles[index])
				: new TreeEdgeSpec(
					edge.Id,
					edge.From,
					edge.To,
					parentColor,
					childColor,
					label,
					placedLabel,
					labelPlacement.Centre.X,
					labelPlacement.Centre.Y,
					semanticPolylines[index],
					edgeOutcomeSpecs[index],
					edgeStyles[index]);
		}

		// The layout options travel with the batch so its consumer sees the same spacing and
		// ordering that was used here.
		var coreMessage = new TreeBatchMsg(
			nodeSpecs,
			edgeSpecs,
			layoutOptions.LayerSpacing,
			layoutOptions.NodeSpacing,
			layoutOptions.PadX,
			layoutOptions.PadY,
			nodeCentres,
			layoutOptions.PreserveInputOrder,
			null);

		return new TimelineTreeBatchBuild(
			coreMessage,
			ToCoreRect(contentBounds),
			nodePlacements,
			edgePlacements,
			outcomePlacements);
	}

	/// <summary>
	/// Example: a node with Right = 200 and Y = 10 gets its badge at (174, 14), 22 wide and 22
	/// high, inset 4 from the top and right edges.
	/// </summary>
	private static RectD NodeOutcomeBadgeRect(RectD nodeRectangle)
	{
		const double diameter = 22;
		const double inset = 4;
		return new RectD(
			nodeRectangle.Right - diameter - inset,
			nodeRectangle.Y + inset,
			diameter,
			diameter);
	}

	private static (double Width, double Height) MeasureNode(
		TimelineTreeNodePresentation presentation,
		SKFont edgeFont,
		TimelineTreeNode node)
	{
		// Nodes other than connector chips have a fixed 184×48 size no matter what their text is.
		if (presentation != TimelineTreeNodePresentation.ConnectorChip)
		{
			return (184, 48);
		}

		const double outcomeLaneWidth = 26;
		const double outcomeLaneHeight = 30;

		// Concept text is measured with the edge-label rules, so chips get the same 210 wrap
		// width, two-line cap and padding.
		var labelSize = MeasureEdgeLabel(edgeFont, node.Concept);
		var hasOutcome = !node.Outcomes.IsDefaultOrEmpty;

		var outcomeWidth = hasOutcome ? outcomeLaneWidth : 0;
		var outcomeHeight = hasOutcome ? outcomeLaneHeight : 0;

		// Connector chips size to their wrapped concept text and add a 26×30 lane when outcomes
		// exist; the height never drops below 44.
		var width = labelSize.Width + outcomeWidth;

		// Example: a one-line concept measures 19 high, so the chip height is raised to 44.
		var contentHeight = Math.Max(
			44,
			Math.Max(labelSize.Height, outcomeHeight));

		return (width, contentHeight);
	}

	/// <summary>
	/// Example: two wrapped lines, the widest 150, give a height of 11 + 11 × 1.18 = 23.98 plus 8,
	/// which is 31.98, and a width of 150 + 16 = 166.
	/// </summary>
	private static (double Width, double Height) MeasureEdgeLabel(
		SKFont font,
		string label)
	{
		const double maximumWidth = 210;
		const double fontSize = 11;
		const double horizontalPadding = 8;
		const double verticalPadding = 4;
		const double lineHeightMultiplier = 1.18;
		const int maximumLines = 2;

		var wrappedSize = MeasureWrapped(
			font,
			label,
			maximumWidth,
			fontSize,
			lineHeightMultiplier,
			maximumLines);

		// When wrapping yields no lines, the floors make the result 27 wide and 19 tall rather
		// than zero.
		return (
			Math.Max(wrappedSize.Width, 11) + horizontalPadding * 2,
			Math.Max(wrappedSize.Height, fontSize)
				+ verticalPadding * 2);
	}

	private static (double Width, double Height) MeasureWrapped(
		SKFont font,
		string label,
		double maximumWidth,
		double fontSize,
		double lineHeightMultiplier,
		int maximumLines)
	{
		// Text is wrapped to at most maximumLines lines no wider than maximumWidth, using the
		// given font.
		var lines = TimelineTreeGeometry.WrapLabel(
			font,
			label,
			maximumWidth,
			maximumLines);

		// Width is the widest wrapped line as measured by the font.
		var width = lines.Count == 0
			? 0
			: lines.Max(line => (double)font.MeasureText(line));

		// The first line counts one font size, and each further line adds fontSize ×
		// lineHeightMultiplier.
		var height = lines.Count == 0
			? 0
			: fontSize
				+ (lines.Count - 1) * fontSize * lineHeightMultiplier;

		return (width, height);
	}

	/// <summary>
	/// Each edge is rounded on its own, and Right and Bottom are passed rather than a size.
	/// Math.Round rounds midpoints to even, so 2.5 becomes 2.
	/// </summary>
	private static Rect ToCoreRect(RectD rectangle) => new(
		(int)Math.Round(rectangle.X),
		(int)Math.Round(rectangle.Y),
		(int)Math.Round(rectangle.Right),
		(int)Math.Round(rectangle.Bottom));
}
